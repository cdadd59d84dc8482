// Stand-in for UnityEngine.UI's graphics (engine not available here): Graphic, MaskableGraphic, Image, Text and the
// mesh/material hooks. Nothing is drawn; every value set reads back, and dirtying a graphic rebuilds its mesh data at once.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    // The vertices and triangles a graphic produces for its mesh.
    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;

        public void Clear() { positions.Clear(); colors.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color color) { positions.Add(position); colors.Add(color); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        private readonly VertexHelper m_VertexHelper = new VertexHelper();
        private Material m_RenderMaterial;

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        /// <summary>
        /// When no material is set, this reads back null. Unity's Graphic returns its default
        /// material instead, so materialForRendering starts from null here.
        /// </summary>
        public virtual Material material { get => m_Material; set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } } }
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();

        // The material after every IMaterialModifier on this object has had its turn.
        public virtual Material materialForRendering
        {
            get
            {
                var result = material;
                foreach (var c in GetComponents<Component>())
                    if (c is IMaterialModifier modifier && (!(c is Behaviour b) || b.enabled)) result = modifier.GetModifiedMaterial(result);
                return result;
            }
        }

        protected override void OnEnable() => SetAllDirty();

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { if (IsActive()) OnPopulateMesh(m_VertexHelper); }
        public virtual void SetMaterialDirty() { if (IsActive()) m_RenderMaterial = materialForRendering; }

        // Fills the graphic's rect as one quad in its colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rt = rectTransform;
            if (rt == null) return;
            var r = rt.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public virtual void RecalculateMasking() => SetMaterialDirty();
    }

    /// <summary>
    /// Image never overrides OnPopulateMesh, so it draws the plain rect quad regardless of its
    /// sprite, fillAmount or preserveAspect, unlike Unity's Image.
    /// </summary>
    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }

        // Sizes the rect to the sprite's pixel size.
        public void SetNativeSize()
        {
            var s = m_Sprite;
            if (s == null || rectTransform == null) return;
            // The sprite rect's pixel size is used as it stands. Unity divides it by the image's
            // pixelsPerUnit and also sets anchorMax to anchorMin.
            rectTransform.sizeDelta = new Vector2(s.rect.width, s.rect.height);
            SetAllDirty();
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        public int fontSize { get; set; } = 14;

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (string.IsNullOrEmpty(value)) { if (string.IsNullOrEmpty(m_Text)) return; m_Text = string.Empty; SetVerticesDirty(); }
                else if (m_Text != value) { m_Text = value; SetVerticesDirty(); }
            }
        }

        /// <summary>
        /// Text produces no glyph vertices here, unlike Unity, so its mesh is always empty.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper toFill) => toFill.Clear();
    }
}
