/*
 * Lays out the first two visible children side by side, or stacks them when they do not fit.
 * MeasureOverride and ArrangeOverride both test the same condition on the children's desired
 * sizes, so the measured height matches the arrangement. Children after the second are neither
 * measured nor arranged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace This.Controls
{
  public class LeftRightPanel : Panel
  {
    // Using a DependencyProperty as the backing store for VerticalMargin.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty VerticalMarginProperty =
        DependencyProperty.Register("VerticalMargin", typeof(double), typeof(LeftRightPanel), new UIPropertyMetadata(0.0, OnVerticalMarginChanged));

    public LeftRightPanel() {
    }

    public double VerticalMargin
    {
        get { return (double)GetValue(VerticalMarginProperty); }
        set { SetValue(VerticalMarginProperty, value); }
    }

    protected virtual void OnVerticalMarginChanged(double newValue, double oldValue)
    {
    }

    private static void OnVerticalMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        LeftRightPanel target = sender as LeftRightPanel;
        if (target != null)
            target.OnVerticalMarginChanged((double)e.NewValue, (double)e.OldValue);
    }


    // Using a DependencyProperty as the backing store for HorizontalMargin.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty HorizontalMarginProperty =
        DependencyProperty.Register("HorizontalMargin", typeof(double), typeof(LeftRightPanel), new UIPropertyMetadata(0.0, OnHorizontalMarginChanged));

    public double HorizontalMargin
    {
        get { return (double)GetValue(HorizontalMarginProperty); }
        set { SetValue(HorizontalMarginProperty, value); }
    }

    protected virtual void OnHorizontalMarginChanged(double newValue, double oldValue)
    {
    }

    private static void OnHorizontalMarginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        LeftRightPanel target = sender as LeftRightPanel;
        if (target != null)
            target.OnHorizontalMarginChanged((double)e.NewValue, (double)e.OldValue);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      // Collapsed children are skipped before taking two, so a collapsed first child lets the
      // third take part.
      List<UIElement> visibleChildren = InternalChildren.OfType<UIElement>().Where(e => e.Visibility != Visibility.Collapsed).Take(2).ToList();

      // Negative margins count as zero. VerticalMargin is the gap added between the two widths,
      // and HorizontalMargin the gap added between the two heights.
      double horizontalMargin = Math.Max(0, HorizontalMargin);
      double verticalMargin = Math.Max(0, VerticalMargin);

      if (visibleChildren.Count == 0)
        return new Size(0, 0);
      else if (visibleChildren.Count == 1){
        // A lone child takes its own desired size.
        visibleChildren[0].Measure(availableSize);
        return visibleChildren[0].DesiredSize;
      } else {
        // left child default desiredsize
        visibleChildren[0].Measure(availableSize);
        var s0 = new Size(visibleChildren[0].DesiredSize.Width, visibleChildren[0].DesiredSize.Height);
        // right child default desiredsize
        visibleChildren[1].Measure(availableSize);
        var s1 = new Size(visibleChildren[1].DesiredSize.Width, visibleChildren[1].DesiredSize.Height);
        Size desiredSize;
        // if space is not enough in width, arrange children in the way of top/bottom
        if (DoubleUtil.GreaterThan(s0.Width + verticalMargin + s1.Width, availableSize.Width)) {
          // Stacked: the height is both heights plus HorizontalMargin, and the width is the whole
          // available width.
          desiredSize = new Size(availableSize.Width, s0.Height + horizontalMargin + s1.Height);
        } else {
          desiredSize = new Size(availableSize.Width, Math.Max(s0.Height, s1.Height));
        }
        // Caps an infinite available width at double.MaxValue, since a panel may not report an
        // infinite desired size.
        return new Size(Math.Min(desiredSize.Width, double.MaxValue), Math.Min(desiredSize.Height, double.MaxValue));
      }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      List<UIElement> visibleChildren = InternalChildren.OfType<UIElement>().Where(e => e.Visibility != Visibility.Collapsed).Take(2).ToList();

      double horizontalMargin = Math.Max(0, HorizontalMargin);
      double verticalMargin = Math.Max(0, VerticalMargin);

      if (visibleChildren.Count == 0)
        return finalSize;
      else
      {
        var s0 = visibleChildren[0].DesiredSize;
        // single child
        if (visibleChildren.Count == 1)
        {
          // Placed at the origin at its desired size, not stretched to finalSize.
          visibleChildren[0].Arrange(new Rect(s0));
          return finalSize;
        }
        else // two children
        {
          var s1 = visibleChildren[1].DesiredSize;

          // With width 300, children 100 and 120 wide and VerticalMargin 10, the total 230 fits,
          // so they sit side by side. With width 200 they stack.
          if (DoubleUtil.GreaterThan(s0.Width + verticalMargin + s1.Width, finalSize.Width))
          {
            visibleChildren[0].Arrange(new Rect(s0));
            // The second child goes at the left, HorizontalMargin below the first child.
            visibleChildren[1].Arrange(new Rect(0, horizontalMargin + s0.Height, s1.Width, s1.Height));
          }
          else
          {
            visibleChildren[0].Arrange(new Rect(s0));
            // The second child is right-aligned: in the 300 example it starts at x = 180.
            visibleChildren[1].Arrange(new Rect(finalSize.Width - s1.Width, 0, s1.Width, s1.Height));
          }
          return finalSize;
        }
      }
    }


  }
}
