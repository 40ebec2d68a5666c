// Stand-in of Unity's GridLayoutGroup (UI): cell size, spacing and constraint; preferred sizes from the cell count.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        protected GridLayoutGroup() { }

        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }
        public int constraintCount { get => m_ConstraintCount; set => SetProperty(ref m_ConstraintCount, Mathf.Max(1, value)); }

        // Columns and rows for n cells; a flexible grid fills the current width.
        private void Dimensions(int n, out int columns, out int rows)
        {
            if (n == 0) { columns = rows = 0; return; }
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                columns = Mathf.Min(m_ConstraintCount, n);
                rows = Mathf.CeilToInt(n / (float)m_ConstraintCount);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                rows = Mathf.Min(m_ConstraintCount, n);
                columns = Mathf.CeilToInt(n / (float)m_ConstraintCount);
            }
            else
            {
                float width = rectTransform.rect.width - PaddingOf(0) + m_Spacing.x + 0.001f;
                columns = Mathf.Clamp(Mathf.FloorToInt(width / (m_CellSize.x + m_Spacing.x)), 1, n);
                rows = Mathf.CeilToInt(n / (float)columns);
            }
        }

        /// <summary>
        /// Min equals preferred in this stub. In Unity a flexible grid's minimum width is one
        /// column and its preferred width uses the square root of the cell count rounded up, not
        /// the current width.
        /// </summary>
        protected override float GetTotalMinSize(int axis) => GetTotalPreferredSize(axis);

        protected override float GetTotalPreferredSize(int axis)
        {
            Dimensions(rectChildren.Count, out int columns, out int rows);
            int count = axis == 0 ? columns : rows;
            float cell = axis == 0 ? m_CellSize.x : m_CellSize.y;
            float space = axis == 0 ? m_Spacing.x : m_Spacing.y;
            return PaddingOf(axis) + count * cell + Mathf.Max(0, count - 1) * space;
        }
    }
}
