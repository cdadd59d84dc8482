// Stand-in for UnityEngine.UI's layout components (engine not available here): layout groups, LayoutElement,
// LayoutUtility (preferred sizes computed from elements, groups and rects), LayoutRebuilder, RectOffset and TextAnchor.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [System.Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    /// <summary>
    /// Unlike Unity's layout groups, these never place or size their children. They only report the
    /// preferred size worked out by GetPreferredSize.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        // The size (0 = width, 1 = height) the group's children and padding ask for.
        public abstract float GetPreferredSize(int axis);

        protected System.Collections.Generic.List<RectTransform> LayoutChildren()
        {
            var list = new System.Collections.Generic.List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.enabled && element.ignoreLayout) continue;
                list.Add(child);
            }
            return list;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        protected abstract bool isVertical { get; }

        public override float GetPreferredSize(int axis)
        {
            var children = LayoutChildren();
            bool along = (axis == 1) == isVertical;
            float size = 0;
            foreach (var child in children)
            {
                float s = LayoutUtility.GetPreferredSize(child, axis);
                size = along ? size + s : Mathf.Max(size, s);
            }
            if (along && children.Count > 1) size += m_Spacing * (children.Count - 1);
            return size + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool isVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool isVertical => true;
    }

    // Cells of cellSize, constraintCount to a row.
    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        /// <summary>
        /// Columns are capped by both constraintCount and the child count, so 1 child with
        /// constraintCount 2 gives 1 column. Unity's fixed column count would give 2, and its
        /// default Flexible constraint takes the square root of the child count instead.
        /// </summary>
        public override float GetPreferredSize(int axis)
        {
            int n = LayoutChildren().Count;
            int columns = Mathf.Min(n, m_ConstraintCount);
            int rows = n == 0 ? 0 : (n + m_ConstraintCount - 1) / m_ConstraintCount;
            int count = axis == 0 ? columns : rows;
            float cell = axis == 0 ? m_CellSize.x : m_CellSize.y, gap = axis == 0 ? m_Spacing.x : m_Spacing.y;
            return (count == 0 ? 0 : count * cell + (count - 1) * gap) + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => GetPreferredSize(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);

        // A LayoutElement's preferred value if set, else what a layout group asks for, else the rect's own size.
        public static float GetPreferredSize(RectTransform rect, int axis)
        {
            var element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled && !element.ignoreLayout)
            {
                float v = axis == 0 ? element.preferredWidth : element.preferredHeight;
                if (v >= 0) return v;
            }
            var group = rect.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) return group.GetPreferredSize(axis);
            return axis == 0 ? rect.rect.width : rect.rect.height;
        }
    }

    public static class LayoutRebuilder
    {
        // Nothing is drawn, so there is no layout pass to run; positions set by code stay as set.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
