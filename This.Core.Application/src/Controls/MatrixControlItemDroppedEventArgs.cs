/*
 * Carries the dropped item, as a plain object, to handlers of an item-dropped event.
 */
using System;

namespace This.Controls {
  public class MatrixControlItemDroppedEventArgs : EventArgs {
    public MatrixControlItemDroppedEventArgs(object item) {
      Item = item;
    }//ctor

    public object Item { get; private set; }
  }//MatrixControlItemDroppedEventArgs
}//ns
