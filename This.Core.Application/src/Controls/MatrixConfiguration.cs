/*
 * Wraps a two-dimensional object grid and compares grids by content. Equals and GetHashCode both
 * walk every cell column by column, so configurations with matching dimensions and cell-wise equal
 * items are equal.
 */
namespace This.Controls
{
    public class MatrixConfiguration
    {
        public int Rows => Items.GetLength(0);
        public int Columns => Items.GetLength(1);
        public object[,] Items { get; private set; }

        public MatrixConfiguration(object[,] items)
        {
            // A null grid becomes an empty 0 by 0 array, so Rows and Columns read 0 instead of
            // throwing.
            items = items ?? new object[,] { };
            Items = items;
        }

        public bool Contains(object item)
        {
            // A null search item or an empty grid returns false without scanning, and null cells
            // are skipped by the null-conditional check.
            if (!(item != null && Rows > 0 && Columns > 0))
                return false;
            for (var i = 0; i < Columns; i++)
                for (var j = 0; j < Rows; j++)
                    if (Items[j, i]?.Equals(item) ?? false)
                        return true;
            return false;
        }

        public override bool Equals(object obj)
        {
            var another = obj as MatrixConfiguration;
            if (!(another != null && Rows == another.Rows && Columns == another.Columns))
            {
                return false;
            }

            for (var i = 0; i < Columns; i++)
                for (var j = 0; j < Rows; j++)
                    if (!Equals(Items[j, i], another.Items[j, i]))
                        return false;
            return true;
        }

        public override int GetHashCode()
        {
            var hash = 17;
            for (var i = 0; i < Columns; i++)
                for (var j = 0; j < Rows; j++)
                    hash = hash * 31 + Items[j, i]?.GetHashCode() ?? 17;
            return hash;
        }
    }
}
