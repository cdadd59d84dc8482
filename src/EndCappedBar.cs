/*
 * Draws a horizontal three-slice bar straight into a CanvasRenderer from a sprite. The two end
 * caps each take half of the sprite's width and sample its left and right halves, while the middle
 * slice stretches over the sprite's centre column; fillAmount scales only the width. Start fetches
 * components and allocates index arrays that never change. Update picks a per-texture material
 * from a static cache and rebuilds vertices and UVs only when the filled size changes. With
 * ExecuteInEditMode the same path also runs in the editor, so Update recreates the arrays if they
 * are missing.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

[ExecuteInEditMode]
public class EndCappedBar : MonoBehaviour
{
    void Start()
    {
        mesh = new Mesh();
        canvasRenderer = GetComponent<CanvasRenderer>();
        canvasRenderer.SetMaterial(Material, null);
        rt = transform as RectTransform;
        CreateArrays();
    }
    void CreateArrays()
    {
        // The three slices are left cap, middle and right cap, each a quad of 4 vertices and 6
        // indices.
        int slices = 3;
        verts = new Vector3[4 * slices];
        uvs = new Vector2[4 * slices];
        triangles = new int[6 * slices];
        for (int i = 0; i < slices; i++)
        {
            // Vertex 4i is bottom-left, 4i+1 top-left, 4i+2 bottom-right and 4i+3 top-right, so
            // each quad is split into triangles (0,1,2) and (2,1,3).
            triangles[i * 6] = 4 * i + 0;
            triangles[i * 6 + 1] = 4 * i + 1;
            triangles[i * 6 + 2] = 4 * i + 2;
            triangles[i * 6 + 3] = 4 * i + 2;
            triangles[i * 6 + 4] = 4 * i + 1;
            triangles[i * 6 + 5] = 4 * i + 3;
        }
    }
    /// <summary>
    /// Shared by every bar and keyed by texture alone, so the first base Material used with a
    /// texture decides the cached copy; entries are never removed.
    /// </summary>
    private static Dictionary<Texture, Material> materialInstances = new Dictionary<Texture, Material>();
    /// <summary>
    /// Returns a copy of Material with _MainTex set to the texture, made once per texture and
    /// reused after that.
    /// </summary>
    Material GetMaterial(Texture t) { 
        if (materialInstances.ContainsKey(t))
        {
            return materialInstances[t];
        }
        var newMat = Instantiate(Material);
        newMat.SetTexture("_MainTex", t);
        newMat.name = Material.name + " " + t.name;
        materialInstances[t] = newMat;
        return newMat;
    }
    void Update()
    {
        if (canvasRenderer && rt && sprite && Material)
        {
            var mat = GetMaterial(sprite.texture);
            canvasRenderer.SetMaterial(mat, null);

            // Update never indexes null arrays, even if Start has not filled them.
            if (triangles == null)
            {
                CreateArrays();
            }
            if (rt && sprite)
            {
                var size = new Vector2(rt.rect.width * fillAmount, rt.rect.height);
                // Rebuilding only on a size change means sprite or pivot edits alone do not
                // refresh the mesh.
                if (prevSize != size)
                {
                    prevSize = size;

                    mesh.Clear();

                    float w = rt.rect.width * fillAmount;
                    float h = rt.rect.height;
                    // Offsets by the pivot so the bar lies around the rect's pivot point, and by
                    // textureRectOffset to allow for transparent padding trimmed from the sprite.
                    float x = -rt.pivot.x * w + sprite.textureRectOffset.x;
                    float y = -rt.pivot.y * h + sprite.textureRectOffset.y;
                    // Removes that trimmed padding from the drawn size so only the sprite's
                    // visible pixels are stretched.
                    w -= sprite.rect.width - sprite.textureRect.width;
                    h -= sprite.rect.height - sprite.textureRect.height;

                    float endUv = 0.5f;
                    // With a 64-pixel-wide sprite and w = 200, endUv is 1.5625, clamped to 0.5, so
                    // the caps span x..x+32 and x+168..x+200. With w = 40, endUv is 0.3125 and the
                    // else branch meets both caps at x+20, leaving the middle slice zero wide.
                    float amt = (w / sprite.rect.width);
                    endUv = amt * 0.5f;
                    float x0 = x;
                    float x1 = x + sprite.rect.width * 0.5f;
                    float x2 = x + w - sprite.rect.width * 0.5f; ;

                    if (endUv > 0.5f)
                    {
                        endUv = 0.5f;
                    }
                    else
                    {
                        x1 = x + w * 0.5f;
                        x2 = x + w * 0.5f;
                    }

                    float x3 = x + w;
                    float y0 = y;
                    float y1 = y + h;

                    // Turns the sprite's pixel rect in its atlas texture into 0–1 UV coordinates.
                    Rect uvRect = sprite.textureRect;
                    uvRect.width /= sprite.texture.width;
                    uvRect.height /= sprite.texture.height;
                    uvRect.x /= sprite.texture.width;
                    uvRect.y /= sprite.texture.height;

                    // Quads run left to right over x0–x1, x1–x2 and x2–x3, each as a bottom/top
                    // pair per edge to match the index pattern.
                    verts[0] = new Vector3(x0, y0, 0);
                    verts[1] = new Vector3(x0, y1, 0);
                    verts[2] = new Vector3(x1, y0, 0);
                    verts[3] = new Vector3(x1, y1, 0);
                    verts[4] = new Vector3(x1, y0, 0);
                    verts[5] = new Vector3(x1, y1, 0);
                    verts[6] = new Vector3(x2, y0, 0);
                    verts[7] = new Vector3(x2, y1, 0);
                    verts[8] = new Vector3(x2, y0, 0);
                    verts[9] = new Vector3(x2, y1, 0);
                    verts[10] = new Vector3(x3, y0, 0);
                    verts[11] = new Vector3(x3, y1, 0);

                    // Vector3 values convert implicitly into the Vector2 array, dropping z.
                    uvs[0] = new Vector3(uvRect.xMin, uvRect.yMin, 0);
                    uvs[1] = new Vector3(uvRect.xMin, uvRect.yMax, 0);
                    uvs[2] = new Vector3(Mathf.Lerp(uvRect.xMin, uvRect.xMax, endUv), uvRect.yMin, 0);
                    uvs[3] = new Vector3(Mathf.Lerp(uvRect.xMin, uvRect.xMax, endUv), uvRect.yMax, 0);
                    uvs[4] = new Vector3(Mathf.Lerp(uvRect.xMin, uvRect.xMax, endUv), uvRect.yMin, 0);
                    uvs[5] = new Vector3(Mathf.Lerp(uvRect.xMin, uvRect.xMax, endUv), uvRect.yMax, 0);
                    // Lerping from xMax towards xMin takes the right cap from the texture's right
                    // side, mirroring the left cap.
                    uvs[6] = new Vector3(Mathf.Lerp(uvRect.xMax, uvRect.xMin, endUv), uvRect.yMin, 0);
                    uvs[7] = new Vector3(Mathf.Lerp(uvRect.xMax, uvRect.xMin, endUv), uvRect.yMax, 0);
                    uvs[8] = new Vector3(Mathf.Lerp(uvRect.xMax, uvRect.xMin, endUv), uvRect.yMin, 0);
                    uvs[9] = new Vector3(Mathf.Lerp(uvRect.xMax, uvRect.xMin, endUv), uvRect.yMax, 0);
                    uvs[10] = new Vector3(uvRect.xMax, uvRect.yMin, 0);
                    uvs[11] = new Vector3(uvRect.xMax, uvRect.yMax, 0);

                    mesh.vertices = verts;
                    mesh.uv = uvs;
                    mesh.triangles = triangles;

                    canvasRenderer.SetMesh(mesh);

                    prevSize = size;
                }
            }
        }
    }

    private CanvasRenderer canvasRenderer;
    public Sprite sprite;
    public Material Material;
    private Mesh mesh;
    private Vector3[] verts;
    private Vector2[] uvs;
    private int[] triangles;
    /// <summary>
    /// Scales only the width; the bar always uses the rect's full height.
    /// </summary>
    [Range(0f, 1f)]
    public float fillAmount = 1f;
    private RectTransform rt;
    /// <summary>
    /// Starts at (0,0), so the first non-zero size triggers a build.
    /// </summary>
    private Vector2 prevSize;
}
