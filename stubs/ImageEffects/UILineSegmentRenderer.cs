// Stand-in for the UILineSegmentRenderer UI extension (package not available here): a UI graphic whose mesh is
// one thin quad per segment of each polyline in Lines.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UILineSegmentRenderer : MaskableGraphic
{
    public class Line
    {
        public Vector2[] pts;
    }

    [SerializeField]
    private float lineThickness = 2f;
    private List<Line> lines = new List<Line>();

    public List<Line> Lines
    {
        get { return lines; }
        set
        {
            lines = value ?? new List<Line>();
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        foreach (Line line in lines)
        {
            if (line == null || line.pts == null)
            {
                continue;
            }
            for (int i = 0; i + 1 < line.pts.Length; i++)
            {
                Vector2 a = line.pts[i];
                Vector2 b = line.pts[i + 1];
                Vector2 dir = b - a;
                float len = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y);
                if (len <= 0f)
                {
                    continue;
                }
                Vector2 side = new Vector2(-dir.y, dir.x) * (lineThickness * 0.5f / len);
                int start = vh.currentVertCount;
                vh.AddVert(a - side, color);
                vh.AddVert(a + side, color);
                vh.AddVert(b + side, color);
                vh.AddVert(b - side, color);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
