/*
 * Lays out children in wrapping lines, like a WrapPanel, with an extra gap between items on a line
 * and another between lines. MeasureOverride and ArrangeOverride each walk the children in order
 * and break a line when the column limit is reached or when the next child would overflow the
 * available length. A child longer than the whole length gets a line to itself. GetSizes gives
 * both passes the slot sizes from ItemWidth, ItemHeight, MaxColumns and Mode, and CalcInnerMargin
 * gives each child's gap. UVSize lets one code path serve both orientations.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace This.Controls
{
    public class SpacedWrapPanel : Panel
    {
        #region fields
        #region public static readonly DependencyProperty ElementInnerMarginProperty

        /// <summary>
        /// Отступ для дочерних элементов
        /// </summary>
        public static readonly DependencyProperty ElementInnerMarginProperty
            = DependencyProperty.RegisterAttached("ElementInnerMargin", typeof(double?), typeof(SpacedWrapPanel), new FrameworkPropertyMetadata(default(double?)));

        #endregion

        #region public static readonly DependencyProperty InnerMarginProperty

        /// <summary>
        /// Default gap along a line between neighbouring children. CalcInnerMargin clamps it to
        /// zero, and a child's ElementInnerMargin replaces it. In Adaptive mode GetSizes also
        /// subtracts it when it spreads the viewport width over the columns.
        /// </summary>
        public static readonly DependencyProperty InnerMarginProperty
            = DependencyProperty.Register("InnerMargin", typeof(double), typeof(SpacedWrapPanel), new UIPropertyMetadata(0d, OnInnerMarginChanged));

        /// <summary>
        /// Overridable hook that the static change callback below calls with the new and old
        /// values. It does nothing here, so a subclass can override it to react. Each of
        /// InnerMargin, BlockMargin, MaxColumns, UseDesiredSize, Mode and MaxItemHeight uses this
        /// same hook-and-callback pair.
        /// </summary>
        protected virtual void OnInnerMarginChanged(double newValue, double oldValue)
        {
        }

        private static void OnInnerMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnInnerMarginChanged((double)e.NewValue, (double)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty BlockMarginProperty

        /// <summary>
        /// Gap between consecutive lines, added along V after each completed line in both passes.
        /// Both passes clamp it to zero and keep it in a local named innerMargin.
        /// </summary>
        public static readonly DependencyProperty BlockMarginProperty
            = DependencyProperty.Register("BlockMargin", typeof(double), typeof(SpacedWrapPanel), new UIPropertyMetadata(0d, OnBlockMarginChanged));

        protected virtual void OnBlockMarginChanged(double newValue, double oldValue)
        {
        }

        private static void OnBlockMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnBlockMarginChanged((double)e.NewValue, (double)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty MaxColumnsProperty

        /// <summary>
        /// The default, int.MaxValue, leaves line length bounded only by the available space.
        /// GetSizes also caps this value at the number of visible children before its Adaptive
        /// computation.
        /// </summary>
        public static readonly DependencyProperty MaxColumnsProperty
            = DependencyProperty.Register("MaxColumns", typeof(int), typeof(SpacedWrapPanel), new UIPropertyMetadata(int.MaxValue, OnMaxColumnsChanged));

        protected virtual void OnMaxColumnsChanged(int newValue, int oldValue)
        {
        }

        private static void OnMaxColumnsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnMaxColumnsChanged((int)e.NewValue, (int)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty UseDesiredSizeProperty

        /// <summary>
        /// When true, both passes count each child at its DesiredSize even if ItemWidth or
        /// ItemHeight is set. Children are still measured against the item-size constraint.
        /// </summary>
        public static readonly DependencyProperty UseDesiredSizeProperty
            = DependencyProperty.Register("UseDesiredSize", typeof(bool), typeof(SpacedWrapPanel), new UIPropertyMetadata(false, OnUseDesiredSizeChanged));

        protected virtual void OnUseDesiredSizeChanged(bool newValue, bool oldValue)
        {
        }

        private static void OnUseDesiredSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnUseDesiredSizeChanged((bool)e.NewValue, (bool)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty ModeProperty

        /// <summary>
        /// Only the Adaptive flag is read, in GetSizes. There it widens ItemWidth so that a whole
        /// number of columns fills the viewport.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(SpacedWrapPanelMode), typeof(SpacedWrapPanel),
                                                                                             new UIPropertyMetadata(SpacedWrapPanelMode.Fixed, OnModeChanged));

        protected virtual void OnModeChanged(SpacedWrapPanelMode newValue, SpacedWrapPanelMode oldValue)
        {
        }

        private static void OnModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnModeChanged((SpacedWrapPanelMode)e.NewValue, (SpacedWrapPanelMode)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty MaxItemHeightProperty

        /// <summary>
        /// NaN means no cap. Otherwise MeasureOverride floors the value and caps the height offered
        /// to each child, in either orientation. IsWidthHeightValid admits only NaN or finite
        /// non-negative values.
        /// </summary>
        public static readonly DependencyProperty MaxItemHeightProperty = DependencyProperty.Register("MaxItemHeight", typeof(double), typeof(SpacedWrapPanel),
                                                                                                      new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure, OnMaxItemHeightChanged),
                                                                                                      IsWidthHeightValid);

        protected virtual void OnMaxItemHeightChanged(double newValue, double oldValue)
        {
        }

        private static void OnMaxItemHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SpacedWrapPanel wrapPanel)
            {
                wrapPanel.OnMaxItemHeightChanged((double)e.NewValue, (double)e.OldValue);
            }
        }

        #endregion

        #region public static readonly DependencyProperty ItemWidthProperty

        /// <summary>
        /// NaN means unset, so each child's own desired width is used. When set, GetSizes clamps it
        /// to the viewport width, and Adaptive mode may recompute it.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(SpacedWrapPanel),
                                                                                                   new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure), IsWidthHeightValid);

        /// <summary>
        /// Gets or sets the width that is applied to all the items that are contained within the WrapPanel.
        /// </summary>
        /// <returns>
        /// The width applied to all the items that are contained within the <see cref="SpacedWrapPanel"/>.
        /// </returns>
        [TypeConverter(typeof(LengthConverter))]
        public double ItemWidth
        {
            get { return (double)this.GetValue(ItemWidthProperty); }
            set { this.SetValue(ItemWidthProperty, value); }
        }

        #endregion

        #region public static readonly DependencyProperty ItemHeightProperty

        /// <summary>
        /// NaN means unset. When set, it bounds the height offered to each child during measure,
        /// and with UseDesiredSize off it is the height counted for every child.
        /// </summary>
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(SpacedWrapPanel),
                                                                                                    new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure),
                                                                                                    IsWidthHeightValid);

        /// <summary>
        /// Gets or sets the height that is applied to all the items that are contained within the WrapPanel.
        /// </summary>
        /// <returns>
        /// The height applied to all the items that are contained within the <see cref="SpacedWrapPanel"/>.
        /// </returns>
        [TypeConverter(typeof(LengthConverter))]
        public double ItemHeight
        {
            get { return (double)this.GetValue(ItemHeightProperty); }
            set { this.SetValue(ItemHeightProperty, value); }
        }

        #endregion

        #region public static readonly DependencyProperty OrientationProperty

        /// <summary>
        /// Shares StackPanel's Orientation property under new metadata: Horizontal by default, a
        /// change triggers a new measure, and OnOrientationChanged copies each new value into
        /// _orientation.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = StackPanel.OrientationProperty.AddOwner(typeof(SpacedWrapPanel),
                                                                                                                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure, OnOrientationChanged));

        public Orientation Orientation
        {
            // Reads the cached field, not GetValue. It stays in step because OnOrientationChanged
            // copies every change into it and the constructor starts it at the same Horizontal
            // default.
            get { return this._orientation; }
            set { this.SetValue(OrientationProperty, value); }
        }
        #endregion

        private Orientation _orientation;
        #endregion

        public SpacedWrapPanel()
        {
            this._orientation = Orientation.Horizontal;
        }

        #region public static double? GetElementInnerMargin(DependencyObject obj)

        /// <summary>
        /// Reads the per-child ElementInnerMargin attached value. Null, the default, means the
        /// panel's InnerMargin applies. A set value is used as is, without the clamp to zero that
        /// InnerMargin gets.
        /// </summary>
        public static double? GetElementInnerMargin(DependencyObject obj)
        {
            return (double?)obj.GetValue(ElementInnerMarginProperty);
        }

        #endregion

        #region public static void SetElementInnerMargin(DependencyObject obj, double? value)

        public static void SetElementInnerMargin(DependencyObject obj, double? value)
        {
            obj.SetValue(ElementInnerMarginProperty, value);
        }

        #endregion

        #region public double InnerMargin

        public double InnerMargin
        {
            get { return (double)GetValue(InnerMarginProperty); }
            set { SetValue(InnerMarginProperty, value); }
        }

        #endregion

        #region public double BlockMargin

        public double BlockMargin
        {
            get { return (double)GetValue(BlockMarginProperty); }
            set { SetValue(BlockMarginProperty, value); }
        }

        #endregion

        #region public int MaxColumns

        /// <summary>
        ///     Содержит максимальное количество элементов в одной строке.
        /// </summary>
        public int MaxColumns
        {
            get { return (int)GetValue(MaxColumnsProperty); }
            set { SetValue(MaxColumnsProperty, value); }
        }

        #endregion

        #region public bool UseDesiredSize

        /// <summary>
        ///     Вычислять размер элемента по запрошенному, а не по настоящему.
        /// </summary>
        public bool UseDesiredSize
        {
            get { return (bool)GetValue(UseDesiredSizeProperty); }
            set { SetValue(UseDesiredSizeProperty, value); }
        }

        #endregion

        #region public SpacedWrapPanelMode Mode

        /// <summary>
        ///     Режим работу панели.
        /// </summary>
        public SpacedWrapPanelMode Mode
        {
            get { return (SpacedWrapPanelMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        #endregion

        #region public double MaxItemHeight

        /// <summary>
        ///     Максимальная высота элемента.
        /// </summary>
        public double MaxItemHeight
        {
            get { return (double)GetValue(MaxItemHeightProperty); }
            set { SetValue(MaxItemHeightProperty, value); }
        }

        #endregion

        #region private static bool IsWidthHeightValid(object value)

        /// <summary>
        /// Validation for ItemWidth, ItemHeight and MaxItemHeight. NaN (unset) passes, as does any
        /// finite value of zero or more. So -1 fails, PositiveInfinity fails, and NegativeInfinity
        /// fails the &gt;= 0 test.
        /// </summary>
        private static bool IsWidthHeightValid(object value)
        {
            double width = (double)value;

            return double.IsNaN(width)
                   || (width >= 0.0d
                       && !double.IsPositiveInfinity(width));
        }

        #endregion

        #region MeasureOverride

        /// <summary>
        /// Reports the wrapped layout's size: along U the longest line, along V the sum of line
        /// lengths with BlockMargin between lines. Trace: horizontal, width 300, three children 100
        /// wide, InnerMargin 10. The first two end at 210. For the third, 210 + 10 = 220, and 220 +
        /// 100 &gt; 300, so it wraps and the first line counts as 210.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // Despite its name, this holds BlockMargin, the gap between lines.
            double innerMargin = Math.Max(0, BlockMargin);

            UVSize lineSize = new UVSize(this.Orientation);
            UVSize panelSize = new UVSize(this.Orientation);

            UVSize uvConstraint = new UVSize(this.Orientation, constraint.Width, constraint.Height);

            ItemSizeContext itemSize = GetSizes(constraint);
            // Each child is offered the item size where it is set, floored to whole units, and the
            // full constraint otherwise.
            Size childConstraint = new Size(Math.Floor(itemSize.itemWidthSet ? itemSize.itemWidth : constraint.Width), Math.Floor(itemSize.itemHeightSet ? itemSize.itemHeight : constraint.Height));

            if (!double.IsNaN(this.MaxItemHeight))
            {
                childConstraint = new Size(childConstraint.Width, Math.Min(Math.Floor(this.MaxItemHeight), childConstraint.Height));
            }

            UIElementCollection children = InternalChildren;

            int columns = 0;
            bool itemsAdded = false;

            // Measure each of the children to see if they'll fit on the line
            for (int i = 0; i < children.Count; i++)
            {
                UIElement child = children[i];

                if (!IsValidChild(child))
                {
                    continue;
                }

                child.Measure(childConstraint);

                // A child with zero desired width or height takes neither space nor a gap.
                // ArrangeOverride and arrangeLine skip it with the same test, so it is never
                // arranged.
                if (Math.Abs(child.DesiredSize.Width - 0d) < Double.Epsilon || Math.Abs(child.DesiredSize.Height - 0d) < Double.Epsilon)
                {
                    continue;
                }

                // The length counted for layout is the fixed item size when it is set and
                // UseDesiredSize is off, and the child's desired size otherwise.
                UVSize childSize = new UVSize(this.Orientation,
                                              itemSize.itemWidthSet && !UseDesiredSize ? itemSize.itemWidth : child.DesiredSize.Width,
                                              itemSize.itemHeightSet && !UseDesiredSize ? itemSize.itemHeight : child.DesiredSize.Height);

                var itemInnerMargin = CalcInnerMargin(child);
                // The gap before a child comes from that child's margin. It is added only when the
                // line already holds a child, so a line never starts with a gap.
                if (itemsAdded) lineSize.U   += itemInnerMargin;

                // Wrap when the count of children on the line equals MaxColumns, or when gap plus
                // child would exceed the constraint along U.
                if (columns == this.MaxColumns || DoubleUtil.GreaterThan(lineSize.U + childSize.U, uvConstraint.U))
                {
                    // Need to switch to another line
                    columns = 0;
                    // Take back the gap just added for this child, because the child now opens the
                    // next line.
                    panelSize.U = Math.Max(lineSize.U - itemInnerMargin, panelSize.U);
                    panelSize.V += lineSize.V + innerMargin;
                    lineSize = childSize;

                    // The child alone is longer than the constraint, so it is counted as a whole
                    // line and the next child starts on an empty line.
                    if (DoubleUtil.GreaterThan(childSize.U, uvConstraint.U))
                    {
                        // The element is wider then the constraint - give it a separate line
                        panelSize.U = Math.Max(childSize.U, panelSize.U);
                        panelSize.V += childSize.V + innerMargin;
                        lineSize = new UVSize(Orientation);
                        itemsAdded = false;
                    }
                    else
                    {
                        itemsAdded = true;
                    }
                }
                else
                {
                    lineSize.U += childSize.U;
                    lineSize.V = Math.Max(childSize.V, lineSize.V);
                    itemsAdded = true;
                }

                columns++;
            }

            // The last line size, if any should be added
            panelSize.U = Math.Max(lineSize.U, panelSize.U);
            // The last line gets no trailing BlockMargin.
            panelSize.V += lineSize.V;

            // Go from UV space to W/H space
            return new Size(panelSize.Width, panelSize.Height);
        }
        #endregion

        #region ArrangeOverride

        /// <summary>
        /// Repeats the measure walk on the final size. firstInLine marks where the open line
        /// starts, and each completed line is placed by arrangeLine at offset accumulatedV. Returns
        /// the whole size it was given.
        /// </summary>
        protected override Size ArrangeOverride(Size constraint)
        {
            double innerMargin = Math.Max(0, BlockMargin);
            int firstInLine = 0;
            double accumulatedV = 0;
            ItemSizeContext itemSize = GetSizes(constraint);

            double itemU = Orientation == Orientation.Horizontal ? itemSize.itemWidth : itemSize.itemHeight;
            UVSize lineSize = new UVSize(this.Orientation);
            UVSize boundsSize = new UVSize(this.Orientation, constraint.Width, constraint.Height);

            // itemU, the fixed slot length along U, is used only when UseDesiredSize is off and
            // the item dimension along U is set.
            bool useItemU = !UseDesiredSize && (Orientation == Orientation.Horizontal ? itemSize.itemWidthSet : itemSize.itemHeightSet);
            UIElementCollection children = InternalChildren;

            int columns = 0;
            bool itemsAdded = false;

            for (int i = 0; i < children.Count; i++)
            {
                UIElement child = children[i];
                if (!IsValidChild(child))
                {
                    continue;
                }

                if (Math.Abs(child.DesiredSize.Width - 0d) < Double.Epsilon || Math.Abs(child.DesiredSize.Height - 0d) < Double.Epsilon)
                {
                    continue;
                }

                UVSize childSize = new UVSize(Orientation,
                                              itemSize.itemWidthSet && !UseDesiredSize ? itemSize.itemWidth : child.DesiredSize.Width,
                                              itemSize.itemHeightSet && !UseDesiredSize ? itemSize.itemHeight : child.DesiredSize.Height);

                var itemInnerMargin = CalcInnerMargin(child);
                if (itemsAdded) lineSize.U   += itemInnerMargin;
                if (columns >= this.MaxColumns || DoubleUtil.GreaterThan(lineSize.U + childSize.U, boundsSize.U))
                {
                    columns = 0;
                    // Place the completed line, the children from firstInLine up to but not
                    // including i, then move V past it and the line gap.
                    arrangeLine(accumulatedV, lineSize.V, firstInLine, i, useItemU, itemU);
                    accumulatedV += lineSize.V + innerMargin;
                    lineSize = childSize;

                    if (DoubleUtil.GreaterThan(childSize.U, boundsSize.U))
                    {
                        // The range [i, i+1) holds only the oversized child. The next line starts
                        // after it.
                        arrangeLine(accumulatedV, childSize.V, i, i + 1, useItemU, itemU);
                        accumulatedV += childSize.V + innerMargin;
                        lineSize = new UVSize(Orientation);
                        itemsAdded = false;
                    }
                    else
                    {
                        itemsAdded = true;
                    }

                    // If the oversized child has already been placed, the open line starts after
                    // it; otherwise it starts with child i.
                    firstInLine = itemsAdded ? i : i + 1;
                }
                else
                {
                    lineSize.U += childSize.U;
                    lineSize.V = Math.Max(childSize.V, lineSize.V);
                    itemsAdded = true;
                }

                columns++;
            }

            // Place whatever line is still open. firstInLine equals children.Count only when a
            // trailing oversized child was already placed alone.
            if (firstInLine < children.Count)
            {
                arrangeLine(accumulatedV, lineSize.V, firstInLine, children.Count, useItemU, itemU);
            }

            return constraint;
        }

        /// <summary>
        /// Works out the slot size for both passes. Adaptive example: viewport 330, ItemWidth 100,
        /// InnerMargin 10, five visible children. Columns = min(floor(330 / 100), 5) = 3, and width
        /// = (330 - 2 × 10) / 3 ≈ 103.3, so three slots and two gaps fill 330.
        /// </summary>
        private ItemSizeContext GetSizes(Size viewport)
        {
            ItemSizeContext result = new ItemSizeContext();
            result.itemWidth = ItemWidth;
            result.itemHeight = ItemHeight;

            result.itemWidthSet = !double.IsNaN(result.itemWidth);
            result.itemHeightSet = !double.IsNaN(result.itemHeight);

            if (result.itemWidthSet)
            {
                result.itemWidth = Math.Min(viewport.Width, result.itemWidth);
            }

            int totalMaxColumns = this.MaxColumns;
            // Counts children that are neither null nor Collapsed, including zero-size ones that
            // the layout passes later skip.
            int childCount = InternalChildren.OfType<UIElement>().Where(IsValidChild).Count();

            totalMaxColumns = Math.Min(totalMaxColumns, childCount);

            // Adaptive applies only when ItemWidth is set and the column bound is positive and
            // below int.MaxValue. With the default MaxColumns, that bound is the visible-child
            // count.
            if (Mode.HasFlag(SpacedWrapPanelMode.Adaptive) && result.itemWidthSet && totalMaxColumns < Int32.MaxValue && totalMaxColumns > 0)
            {
                double containerWidth = viewport.Width;

                double itemWidth = Math.Min(viewport.Width, result.itemWidth);

                int newColumns = Math.Min((int)(containerWidth / itemWidth), totalMaxColumns);

                result.itemWidth = containerWidth / newColumns;

                // With a single column the slot takes the whole width and no gap is subtracted.
                if (newColumns > 1)
                {
                    result.itemWidth = Math.Max(0, (viewport.Width - this.InnerMargin * (newColumns - 1)) / newColumns);
                }

                result.itemWidthSet = true;
            }
            return result;
        }

        /// <summary>
        /// Places the children from start up to but not including end on one line at offset v along
        /// V, each stretched to the line length lineV. The position along U grows by each slot
        /// (itemU or the child's desired length) and then by that child's gap. No gap follows index
        /// end - 1.
        /// </summary>
        private void arrangeLine(double v, double lineV, int start, int end, bool useItemU, double itemU)
        {
            double u = 0;
            bool isHorizontal = (Orientation == Orientation.Horizontal);

            UIElementCollection children = InternalChildren;
            for (int i = start; i < end; i++)
            {
                UIElement child = children[i];
                if (!IsValidChild(child))
                {
                    continue;
                }

                if (Math.Abs(child.DesiredSize.Width - 0d) < Double.Epsilon || Math.Abs(child.DesiredSize.Height - 0d) < Double.Epsilon)
                {
                    continue;
                }

                var itemInnerMargin = CalcInnerMargin(child);

                UVSize childSize = new UVSize(this.Orientation, child.DesiredSize.Width, child.DesiredSize.Height);
                double layoutSlotU = (useItemU ? itemU : childSize.U);
                // Despite the names, childV ends up as the x coordinate and childU as the y
                // coordinate of the slot.
                double childV = isHorizontal ? u : v;
                double childU = isHorizontal ? v : u;
                child.Arrange(new Rect(
                                  childV,
                                  childU,
                                  isHorizontal ? layoutSlotU : lineV,
                                  isHorizontal ? lineV : layoutSlotU));
                u += layoutSlotU;

                if (i < end - 1)
                {
                    u += itemInnerMargin;
                }
            }
        }
        #endregion

        #region Utility methods

        /// <summary>
        /// Used to determine if the child object should be arranged (i.e., does it contain actual content).
        /// </summary>
        private bool IsValidChild(UIElement child)
        {
            // Null or Collapsed children are left out of counting, measuring and arranging. Hidden
            // children still take their space.
            return !(child == null || child.Visibility == Visibility.Collapsed);
        }

        /// <summary>
        /// Runs the gap through a throwaway WrapPanel of that width, with this panel's
        /// UseLayoutRounding, and returns its measured width. With layout rounding on, the gap is
        /// therefore rounded like an element size. A new WrapPanel is built on every call, once per
        /// child in each pass.
        /// </summary>
        private double CalcInnerMargin(UIElement element)
        {
            double innerMargin = Math.Max(0, InnerMargin);

            var elementInnerMargin = GetElementInnerMargin(element);
            // A child's ElementInnerMargin, when set, replaces the clamped InnerMargin.
            if (elementInnerMargin.HasValue) innerMargin = elementInnerMargin.Value;

            var wp = new WrapPanel()
            {
                UseLayoutRounding = UseLayoutRounding,
                Width = innerMargin
            };

            wp.Measure(new Size(innerMargin, innerMargin));

            innerMargin = wp.DesiredSize.Width;
            return innerMargin;
        }
        #endregion

        #region UVSize helper class

        /// <summary>
        /// Helper to allow accessing a size as U,V (where U is the direction we're
        /// wrapping at, and V is the direction we're stacking).
        /// </summary>
        private struct UVSize
        {
            internal UVSize(Orientation orientation, double width, double height)
            {
                // Every field is zeroed first because a struct constructor must assign all fields
                // before it can call the Width and Height setters.
                U = V = 0d;
                _orientation = orientation;
                Width = width;
                Height = height;
            }

            internal UVSize(Orientation orientation)
            {
                U             = V = 0d;
                _orientation = orientation;
            }

            /// <summary>
            /// Horizontal maps Width to U and Height to V, and Vertical swaps them. Example:
            /// vertical with width 50 and height 20 gives U 20 and V 50.
            /// </summary>
            internal double Width
            {
                get
                {
                    return (_orientation == Orientation.Horizontal ? U : V);
                }
                set
                {
                    if (_orientation == Orientation.Horizontal) U = value; else V = value;
                }
            }

            internal double Height
            {
                get
                {
                    return (_orientation == Orientation.Horizontal ? V : U);
                }
                set
                {
                    if (_orientation == Orientation.Horizontal) V = value; else U = value;
                }
            }

            internal double U;
            internal double V;
            private Orientation _orientation;
        }
        #endregion

        /// <summary>
        /// Keeps the _orientation cache in step with the property value, since the Orientation
        /// getter reads only the cache.
        /// </summary>
        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = (SpacedWrapPanel)d;
            target._orientation = (Orientation)e.NewValue;
        }

        /// <summary>
        /// Result of GetSizes. Each Set flag is true when that item dimension was not NaN, or, for
        /// width, when Adaptive mode computed it.
        /// </summary>
        private class ItemSizeContext
        {
            public double itemWidth;
            public double itemHeight;
            public bool itemWidthSet;
            public bool itemHeightSet;
        }
    }
}
