namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A grid of equal cells used to lay out frames.
    /// </summary>
    public class LayoutTable
    {
        /// <summary>
        /// Gets the column count.
        /// </summary>
        public int ColumnCount { get; private set; }

        /// <summary>
        /// Gets the row count.
        /// </summary>
        public int RowCount { get; private set; }

        /// <summary>
        /// Gets the cell width.
        /// </summary>
        public int CellWidth { get; private set; }

        /// <summary>
        /// Gets the cell height.
        /// </summary>
        public int CellHeight { get; private set; }

        /// <summary>
        /// Creates a layout table.
        /// </summary>
        /// <param name="columnCount">The column count.</param>
        /// <param name="rowCount">The row count.</param>
        /// <param name="cellWidth">The cell width.</param>
        /// <param name="cellHeight">The cell height.</param>
        public LayoutTable(int columnCount, int rowCount, int cellWidth, int cellHeight)
        {
            // Values are stored as given; nothing checks that the counts or sizes are positive.
            ColumnCount = columnCount;
            RowCount = rowCount;
            CellWidth = cellWidth;
            CellHeight = cellHeight;
        }
    }
}
