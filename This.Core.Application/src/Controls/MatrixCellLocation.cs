namespace This.Controls
{
    /// <summary>
    /// A mutable row and column pair. The move methods return new instances.
    /// </summary>
    internal class MatrixCellLocation
    {
        /// <summary>
        ///     DI.
        /// </summary>
        /// <param name="row">Row of cell in matrix.</param>
        /// <param name="column">Column of cell in matrix.</param>
        public MatrixCellLocation(int row, int column)
        {
            Column = column;
            Row = row;
        }

        public int Column { get; set; }

        public int Row { get; set; }

        /// <summary>
        ///     Result location when moving this cell to the left.
        /// </summary>
        /// <returns>Location beside current location.</returns>
        public MatrixCellLocation MoveLeft()
        {
            // Clamped at 0 on the left and top. Right and down have no upper bound, so the caller
            // must keep them within the grid.
            return new MatrixCellLocation(Row, Column == 0 ? 0 : Column - 1);
        }

        /// <summary>
        ///     Result location when moving this cell to the top.
        /// </summary>
        /// <returns>Location above current location.</returns>
        public MatrixCellLocation MoveUp()
        {
            return new MatrixCellLocation(Row == 0 ? 0 : Row - 1, Column);
        }

        /// <summary>
        ///     Result location when moving this cell to the right.
        /// </summary>
        /// <returns>Location beside current location.</returns>
        public MatrixCellLocation MoveRight()
        {
            return new MatrixCellLocation(Row, Column + 1);
        }

        /// <summary>
        ///     Result location when moving this cell to the bottom.
        /// </summary>
        /// <returns>Location below current location.</returns>
        public MatrixCellLocation MoveDown()
        {
            return new MatrixCellLocation(Row + 1, Column);
        }
    }
}
