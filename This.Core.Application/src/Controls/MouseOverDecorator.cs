/*
 * Exposes the object in Value through Output only while the mouse is over the decorator. Entering
 * copies Value to Output, and leaving sets Output to null. Output is not refreshed if Value
 * changes while the pointer stays inside. Both properties route their change callbacks to virtual
 * hooks that do nothing here, for subclasses to override.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace This.Controls {
  public class MouseOverDecorator : Decorator {
    public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register("Value", typeof(object), typeof(MouseOverDecorator),
                                  new UIPropertyMetadata(null, OnValueChanged));


    public object Value {
      get { return GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }//prop.Value


    protected virtual void OnValueChanged(object newValue, object oldValue) {}

    private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      // The static callback forwards to the instance hook only when the sender is a
      // MouseOverDecorator; any other sender is ignored.
      if (sender is MouseOverDecorator item) item.OnValueChanged(e.NewValue, e.OldValue);
    }//OnValueChanged

    public static readonly DependencyProperty OutputProperty =
      DependencyProperty.Register("Output", typeof(object), typeof(MouseOverDecorator),
                                  new UIPropertyMetadata(null, OnOutputChanged));


    public object Output {
      get { return GetValue(OutputProperty); }
      set { SetValue(OutputProperty, value); }
    }//prop.Output


    protected virtual void OnOutputChanged(object newValue, object oldValue) {}

    private static void OnOutputChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      if (sender is MouseOverDecorator item) item.OnOutputChanged(e.NewValue, e.OldValue);
    }//OnOutputChanged


    protected override void OnMouseEnter(MouseEventArgs e) {
      base.OnMouseEnter(e);
      Output = Value;
    }//meth.OnMouseEnter

    protected override void OnMouseLeave(MouseEventArgs e) {
      base.OnMouseLeave(e);
      Output = null;
    }//meth.OnMouseLeave
  }//MouseOverDecorator
}//ns
