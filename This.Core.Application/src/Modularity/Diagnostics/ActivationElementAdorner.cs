/*
 * Adorner that outlines its element with a 5-wide red border; the null brush leaves the interior
 * unfilled so the element stays visible.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace This.Modularity.Diagnostics
{
  internal class ActivationElementAdorner : Adorner
  {
    public ActivationElementAdorner(UIElement adornedElement)
      : base(adornedElement)
    {
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      drawingContext.DrawRectangle(null, _pen, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    private static Pen _pen = new Pen(Brushes.Red, 5);
  }
}
