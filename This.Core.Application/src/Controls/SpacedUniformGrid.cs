/*
 * Arranges children in equal-sized cells, with ColumnMargin between columns and RowMargin between
 * rows. Measure first resolves the effective grid into _columns and _rows, deriving whichever of
 * Rows and Columns is zero from the number of non-collapsed children. It then splits the
 * constraint, minus the gaps, into cells and sizes the grid from the largest child. Arrange reuses
 * those cached counts, so it depends on measure having run first. It fills cells left to right and
 * wraps when X nears the right edge. Collapsed children, optionally including ContentPresenters
 * whose content is collapsed, are skipped when counting and when advancing cells.
 */
namespace This.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class SpacedUniformGrid : Panel
    {
        /// <summary>
        /// Like the count properties, the margins affect measure; their change also reaches the
        /// virtual hook below.
        /// </summary>
        public static readonly DependencyProperty RowMarginProperty = DependencyProperty.Register(
            "RowMargin", typeof(double), typeof(SpacedUniformGrid),
            new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsMeasure, OnRowMarginChanged));

        /// <summary>
        /// Registered with plain PropertyMetadata, so changing it does not by itself invalidate
        /// measure or arrange.
        /// </summary>
        public static readonly DependencyProperty CheckForCollapsedContentPresenterChildrenProperty =
            DependencyProperty.Register("CheckForCollapsedContentPresenterChildren", typeof(bool),
                typeof(SpacedUniformGrid), new PropertyMetadata(false));

        public static readonly DependencyProperty ColumnMarginProperty = DependencyProperty.Register(
            "ColumnMargin", typeof(double), typeof(SpacedUniformGrid),
            new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsMeasure, OnColumnMarginChanged));

        /// <summary>
        /// Number of empty cells before the first child in the first row; the validator rejects
        /// negative values.
        /// </summary>
        public static readonly DependencyProperty FirstColumnProperty = DependencyProperty.Register(
            "FirstColumn", typeof(int), typeof(SpacedUniformGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure),
            ValidateFirstColumn);

        /// <summary>
        /// Zero means the column count is derived from the children in UpdateComputedValues; the
        /// validator rejects negative values.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
            "Columns", typeof(int), typeof(SpacedUniformGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure), ValidateColumns);

        /// <summary>
        /// Zero means the row count is derived from the children; negative values are rejected.
        /// </summary>
        public static readonly DependencyProperty RowsProperty = DependencyProperty.Register("Rows",
            typeof(int), typeof(SpacedUniformGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure), ValidateRows);

        /// <summary>
        /// Effective counts written by UpdateComputedValues during measure and read again in
        /// arrange; once computed they are at least 1.
        /// </summary>
        private int _columns;
        private int _rows;

        public double RowMargin
        {
            get => (double)this.GetValue(RowMarginProperty);
            set => this.SetValue(RowMarginProperty, value);
        }

        /// <summary>
        /// Empty hook for subclasses, called with the new and old values after RowMargin changes.
        /// </summary>
        protected virtual void OnRowMarginChanged(double newValue, double oldValue)
        {
        }

        /// <summary>
        /// Static change callback that forwards to the instance hook; it unboxes both values as
        /// double, the registered type.
        /// </summary>
        private static void OnRowMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedUniformGrid grid)
            {
                grid.OnRowMarginChanged((double)e.NewValue, (double)e.OldValue);
            }
        }

        public bool CheckForCollapsedContentPresenterChildren
        {
            get => (bool)this.GetValue(CheckForCollapsedContentPresenterChildrenProperty);
            set => this.SetValue(CheckForCollapsedContentPresenterChildrenProperty, value);
        }

        public double ColumnMargin
        {
            get => (double)this.GetValue(ColumnMarginProperty);
            set => this.SetValue(ColumnMarginProperty, value);
        }

        protected virtual void OnColumnMarginChanged(double newValue, double oldValue)
        {
        }

        private static void OnColumnMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedUniformGrid grid)
            {
                grid.OnColumnMarginChanged((double)e.NewValue, (double)e.OldValue);
            }
        }

        public int FirstColumn
        {
            get => (int)this.GetValue(FirstColumnProperty);
            set => this.SetValue(FirstColumnProperty, value);
        }

        /// <summary>
        /// A false result makes SetValue throw ArgumentException, so FirstColumn can never hold a
        /// negative value.
        /// </summary>
        private static bool ValidateFirstColumn(object o)
        {
            return (int)o >= 0;
        }

        public int Columns
        {
            get => (int)this.GetValue(ColumnsProperty);
            set => this.SetValue(ColumnsProperty, value);
        }

        private static bool ValidateColumns(object o)
        {
            return (int)o >= 0;
        }

        public int Rows
        {
            get => (int)this.GetValue(RowsProperty);
            set => this.SetValue(RowsProperty, value);
        }

        private static bool ValidateRows(object o)
        {
            return (int)o >= 0;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            this.UpdateComputedValues();

            // Total space taken by column gaps: 3 columns with ColumnMargin 10 give 20, and a
            // single column has none.
            var availableWidth = this._columns > 1 ? (this._columns - 1) * this.ColumnMargin : 0;
            var availableHeight = this._rows > 1 ? (this._rows - 1) * this.RowMargin : 0;

            // Cell size is the constraint minus gaps, split evenly; width 320 gives (320 - 20) / 3
            // = 100, and Max keeps it at 0 when the gaps exceed the constraint.
            var availableSize =
                new Size(
                    System.Math.Max(0, (constraint.Width - availableWidth) / this._columns),
                    System.Math.Max(0, (constraint.Height - availableHeight) / this._rows));

            var maxWidth = 0d;
            var maxHeight = 0d;

            for (int i = 0, count = this.InternalChildren.Count; i < count; i++)
            {
                var child = this.InternalChildren[i];
                // All children are measured, collapsed ones included, but collapsed ones report a
                // zero size and so cannot raise the maximum.
                child.Measure(availableSize);

                var size = child.DesiredSize;

                if (maxWidth < size.Width) maxWidth = size.Width;
                if (maxHeight < size.Height) maxHeight = size.Height;
            }

            // Every cell takes the largest child's size: a largest child of 90 wide in 3 columns
            // with 20 of gaps asks for 290.
            return new Size(maxWidth * this._columns + availableWidth, maxHeight * this._rows + availableHeight);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // The gaps are removed before splitting: 320 wide, 3 columns, margin 10 gives 300 and
            // cells 100 wide.
            var arrangeWidth = arrangeSize.Width;
            if (this._columns > 1) arrangeWidth -= (this._columns - 1) * this.ColumnMargin;

            var arrangeHeight = arrangeSize.Height;
            if (this._rows > 1) arrangeHeight -= (this._rows - 1) * this.RowMargin;

            var rcChild = new Rect(0, 0, arrangeWidth / this._columns, arrangeHeight / this._rows);
            var columnWidth = rcChild.Width;
            // The wrap threshold sits one unit short of the full width: with 320 the row ends once
            // X reaches 319 or more.
            var maxWidth = arrangeSize.Width - 1;
            // FirstColumn offsets the first row only, by whole cell widths plus margins. After a
            // wrap, X goes back to 0.
            rcChild.X += (rcChild.Width + this.ColumnMargin) * this.FirstColumn;

            foreach (UIElement child in this.InternalChildren)
            {
                // Collapsed children are arranged too, at the current cell, but they do not move
                // the cursor, so the next visible child takes the same cell.
                child.Arrange(rcChild);

                if (this.IsChildCollapsed(child))
                {
                    continue;
                }


                // With 100-wide cells and margin 10, X runs 0, 110, 220, then 330; 330 is past
                // 319, so the next child wraps.
                rcChild.X += columnWidth + this.ColumnMargin;

                if (rcChild.X < maxWidth)
                {
                    continue;
                }

                // A wrap moves down one cell height plus RowMargin and always returns to column 0,
                // whatever FirstColumn is.
                rcChild.Y += rcChild.Height + this.RowMargin;
                rcChild.X = 0;
            }


            return arrangeSize;
        }

        /// <summary>
        /// Treats a child as collapsed if its own Visibility is Collapsed or, when the check flag
        /// is set, if a ContentPresenter's first visual child is collapsed.
        /// </summary>
        private bool IsChildCollapsed(UIElement child)
        {
            if (this.CheckForCollapsedContentPresenterChildren)
            {
                if (child is ContentPresenter contentPresenter &&
                    VisualTreeHelper.GetChildrenCount(contentPresenter) > 0)
                {
                    // Only the first visual child is inspected; a presenter with no visual
                    // children falls through to its own Visibility.
                    if (VisualTreeHelper.GetChild(contentPresenter, 0) is UIElement controlInsideContentPresenter)
                    {
                        return controlInsideContentPresenter.Visibility == Visibility.Collapsed ||
                               child.Visibility == Visibility.Collapsed;
                    }
                }
            }

            return child.Visibility == Visibility.Collapsed;
        }

        /// <summary>
        /// Must run before measure and arrange use _columns and _rows; measure calls it first.
        /// </summary>
        private void UpdateComputedValues()
        {
            this._columns = this.Columns;
            this._rows = this.Rows;

            // Columns defaults to 0, so while columns are derived any FirstColumn is reset to 0,
            // and the write sets a local value on the property.
            if (this.FirstColumn >= this._columns)
            {
                // reset FirstColumn
                this.FirstColumn = 0;
            }

            // When both counts are given explicitly the children are not counted at all.
            if (this._rows != 0 && this._columns != 0)
            {
                return;
            }

            // calculate how many rows/colums are needed
            var visibleChildrenCount = 0;
            for (int i = 0, count = this.InternalChildren.Count; i < count; i++)
            {
                var child = this.InternalChildren[i];
                if (this.IsChildCollapsed(child))
                {
                    continue;
                }

                visibleChildrenCount++;
            }

            // Raising a count of 0 to 1 keeps every derived count at least 1, so the later
            // divisions by _columns and _rows never divide by zero.
            if (visibleChildrenCount == 0) visibleChildrenCount = 1;

            if (this._rows == 0)
            {
                if (this._columns > 0)
                {
                    // Ceiling division that also counts the FirstColumn offset: 7 children,
                    // FirstColumn 1, 3 columns give (7 + 1 + 2) / 3 = 3 rows.
                    this._rows = (visibleChildrenCount + this.FirstColumn + (this._columns - 1)) / this._columns;
                }
                else
                {
                    // calculate sqr
                    this._rows = (int)System.Math.Sqrt(visibleChildrenCount);
                    // Rounds the square root up: 5 children give Sqrt 2.23, truncated to 2; since
                    // 4 < 5 it becomes 3, making a 3 by 3 grid.
                    if (this._rows * this._rows < visibleChildrenCount) this._rows++;
                    this._columns = this._rows;
                }
            }
            else if (this._columns == 0)
            {
                // Ceiling division: 5 children in 2 rows give (5 + 1) / 2 = 3 columns.
                this._columns = (visibleChildrenCount + (this._rows - 1)) / this._rows;
            }
        }
    }
}
