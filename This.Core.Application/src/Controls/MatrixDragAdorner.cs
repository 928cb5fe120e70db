/*
 * Draws a floating copy of a dragged element over another element by painting it through a
 * VisualBrush at a settable position. Each Position change invalidates the visual, so OnRender
 * redraws the rectangle at the new point.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace This.Controls {
  internal class MatrixDragAdorner : Adorner {
    public MatrixDragAdorner(FrameworkElement child, FrameworkElement adornedElement) : base(adornedElement) {
      // Keeps the adorner out of hit testing, so mouse events still reach the elements beneath it
      // during a drag.
      IsHitTestVisible = false;

      this.child = child;
      child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      // Rendering happens in Arrange; an element never arranged paints nothing into the brush.
      child.Arrange(new Rect(child.DesiredSize));
      brush = new VisualBrush(child);
    }//ctor

    public Point Position {
      get { return position; }
      set {
        position = value;
        InvalidateVisual();
      }
    }//prop.Position

    protected override void OnRender(DrawingContext context) {
      context.DrawRectangle(brush, new Pen(), new Rect(position, child.DesiredSize));
    }//meth.OnRender

    private VisualBrush brush;

    private Point position;

    private readonly FrameworkElement child;
  } //MatrixDragAdorner
} //ns
