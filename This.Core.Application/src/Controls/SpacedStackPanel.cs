/*
 * Lays out children in a single column or row, putting a fixed gap (InnerMargin) between each pair
 * of consecutive non-collapsed children. Measure adds up the child sizes along the stacking axis,
 * takes the largest size across it, and then adds one gap per pair of visible children. Arrange
 * walks the children again in the same order. It places each one at a running offset and positions
 * it across the axis by its alignment. Changing Orientation or InnerMargin invalidates measure.
 * Any exception in either pass is swallowed and a fallback size is returned.
 */
namespace This.Controls
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public class SpacedStackPanel : Panel
    {
        /// <summary>
        /// Gap in device-independent units placed between each pair of visible children; it
        /// defaults to 0, so with no value set the panel stacks children flush.
        /// </summary>
        public static readonly DependencyProperty InnerMarginProperty =
            DependencyProperty.Register("InnerMargin", typeof(double), typeof(SpacedStackPanel),
                new FrameworkPropertyMetadata(0.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Defaults to Vertical; only Vertical and Horizontal are laid out, and any other value
        /// lands in the catch blocks.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(SpacedStackPanel),
                new FrameworkPropertyMetadata(Orientation.Vertical,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// LengthConverter lets XAML give the gap with a unit suffix such as "1in" or "2cm",
        /// converted to device-independent units.
        /// </summary>
        [TypeConverter(typeof(LengthConverter))]
        public double InnerMargin
        {
            get => (double)this.GetValue(InnerMarginProperty);
            set => this.SetValue(InnerMarginProperty, value);
        }

        public Orientation Orientation
        {
            get => (Orientation)this.GetValue(OrientationProperty);
            set => this.SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// The returned size is the sum along the stacking axis plus gaps, and the maximum across
        /// it; on any exception the panel asks for no space at all.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var width = 0d;
            var height = 0d;

            try
            {
                if (this.Orientation == Orientation.Vertical)
                {
                    foreach (UIElement child in this.InternalChildren)
                    {
                        // Each child is measured with the whole available size rather than an
                        // unbounded length along the stack, so the summed height can still exceed
                        // availableSize.Height.
                        child.Measure(availableSize);
                        width = Math.Max(child.DesiredSize.Width, width);
                        // Collapsed children still pass through Measure, but WPF gives them a zero
                        // desired size, so they add nothing to the sum.
                        height += child.DesiredSize.Height;
                    }

                    // Gaps go only between visible children: heights 20, 30 and 10 with
                    // InnerMargin 5 give 60 + (3 - 1) * 5 = 70.
                    if (this.InternalChildren.OfType<UIElement>().Count(c => c.Visibility != Visibility.Collapsed) > 1)
                    {
                        height += (this.InternalChildren.OfType<UIElement>()
                                       .Count(c => c.Visibility != Visibility.Collapsed) - 1) * this.InnerMargin;
                    }
                }
                else if (this.Orientation == Orientation.Horizontal)
                {
                    foreach (UIElement child in this.InternalChildren)
                    {
                        child.Measure(availableSize);
                        width += child.DesiredSize.Width;
                        height = Math.Max(child.DesiredSize.Height, height);
                    }

                    if (this.InternalChildren.OfType<UIElement>().Count(c => c.Visibility != Visibility.Collapsed) > 1)
                    {
                        width += (this.InternalChildren.OfType<UIElement>()
                                      .Count(c => c.Visibility != Visibility.Collapsed) - 1) * this.InnerMargin;
                    }
                }
                else
                {
                    // Reached only when Orientation holds a value outside the enum; the catch
                    // below turns it into a zero size.
                    throw new ArgumentOutOfRangeException();
                }

                return new Size(width, height);
            }
            catch (Exception)
            {
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Places visible children at running offsets using their DesiredSize from the preceding
        /// measure pass, so that pass must have run first.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            try
            {
                if (this.Orientation == Orientation.Vertical)
                {
                    var y = 0d;
                    for (var i = 0; i < this.InternalChildren.Count; i++)
                    {
                        var child = this.InternalChildren[i];

                        // Skipping collapsed children here means they take no gap, which matches
                        // the visible-only count used in measure.
                        if (child.Visibility == Visibility.Collapsed)
                        {
                            continue;
                        }

                        if (child is FrameworkElement f)
                        {
                            // The cross-axis width comes from DesiredSize, except for Stretch,
                            // which takes the panel's full final width; the height is always the
                            // desired height.
                            switch (f.HorizontalAlignment)
                            {
                                case HorizontalAlignment.Left:
                                    f.Arrange(new Rect(0, y, f.DesiredSize.Width, f.DesiredSize.Height));
                                    break;
                                case HorizontalAlignment.Center:
                                    f.Arrange(new Rect((finalSize.Width - f.DesiredSize.Width) / 2, y,
                                        f.DesiredSize.Width, f.DesiredSize.Height));
                                    break;
                                case HorizontalAlignment.Right:
                                    f.Arrange(new Rect(finalSize.Width - f.DesiredSize.Width, y, f.DesiredSize.Width,
                                        f.DesiredSize.Height));
                                    break;
                                case HorizontalAlignment.Stretch:
                                    f.Arrange(new Rect(0, y, finalSize.Width, f.DesiredSize.Height));
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                        else
                        {
                            // An element that is not a FrameworkElement has no alignment, so it is
                            // stretched across the full width.
                            child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                        }

                        // Every placed child adds its height plus one gap, so after the last child
                        // y holds one surplus gap.
                        y += child.DesiredSize.Height + this.InnerMargin;
                    }

                    // The surplus gap is removed: heights 20, 30 and 10 with margin 5 leave y =
                    // 75, and 70 is returned; with no visible children, Max turns -5 into 0.
                    return new Size(finalSize.Width, Math.Max(y - this.InnerMargin, 0));
                }

                if (this.Orientation == Orientation.Horizontal)
                {
                    var x = 0d;
                    for (var i = 0; i < this.InternalChildren.Count; i++)
                    {
                        var child = this.InternalChildren[i];

                        if (child.Visibility == Visibility.Collapsed)
                        {
                            continue;
                        }

                        if (child is FrameworkElement f)
                        {
                            // Mirrors the vertical case: vertical alignment picks the Y position,
                            // and Stretch takes the full final height.
                            switch (f.VerticalAlignment)
                            {
                                case VerticalAlignment.Top:
                                    f.Arrange(new Rect(x, 0, f.DesiredSize.Width, f.DesiredSize.Height));
                                    break;
                                case VerticalAlignment.Center:
                                    f.Arrange(new Rect(x, (finalSize.Height - f.DesiredSize.Height) / 2,
                                        f.DesiredSize.Width, f.DesiredSize.Height));
                                    break;
                                case VerticalAlignment.Bottom:
                                    f.Arrange(new Rect(x, finalSize.Height - f.DesiredSize.Height, f.DesiredSize.Width,
                                        f.DesiredSize.Height));
                                    break;
                                case VerticalAlignment.Stretch:
                                    f.Arrange(new Rect(x, 0, f.DesiredSize.Width, finalSize.Height));
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                        else
                        {
                            child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
                        }

                        x += child.DesiredSize.Width + this.InnerMargin;
                    }

                    // The trailing gap is removed as in the vertical case, clamped at 0 when no
                    // child is visible.
                    return new Size(Math.Max(x - this.InnerMargin, 0), finalSize.Height);
                }

                throw new ArgumentOutOfRangeException();
            }
            catch (Exception)
            {
                // On any exception the panel claims the whole offered size and leaves children
                // wherever they were last arranged.
                return finalSize;
            }
        }
    }
}
