/*
 * Tracks one drag operation in a MatrixControl. StartDrag records the source cell, adds a
 * MatrixDragAdorner showing the dragged item to the adorner layer of the parent's DropTargetPart,
 * and shows a preview element. UpdateDrag moves the adorner with the mouse and snaps the preview
 * to the grid cell under the pointer. StopDrag removes the adorner and hides the preview. The
 * isDragging flag makes a repeated StartDrag or StopDrag do nothing. DragOffset, the point inside
 * the item where it was grabbed, is subtracted in UpdateDrag and reset to zero by StopDrag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace This.Controls {
  internal class MatrixDragContext {
    public MatrixDragContext(MatrixControl parent, Control dragPreviewElement) {
      this.parent = parent;
      this.dragPreviewElement = dragPreviewElement;

      CurrentPreviewMovements = new List<MatrixCellMovement>();
    }//ctor

    /// <summary>
    /// True only between StartDrag and StopDrag, since those are the only places the adorner is
    /// created and cleared.
    /// </summary>
    public bool IsReady {
      get { return dragAdorner != null; }
    }//prop.IsReady

    public bool IsDragging {
      get { return isDragging; }
    }//prop.IsDragging

    public MatrixCell SourceCell {
      get { return sourceCell; }
    }//prop.SourceCell

    public MatrixCellLocation SourceLocation {
      get { return sourceLocation; }
    }//prop.SourceLocation

    public List<MatrixCellMovement> CurrentPreviewMovements { get; set; }

    /// <summary>
    /// Reads the adorner directly, so it needs IsReady to be true.
    /// </summary>
    public Point CurrentDragVisualPosition {
      get { return dragAdorner.Position; }
    }//prop.CurrentDragVisualPosition

    public Point DragOffset {
      get { return dragOffset; }
      set { dragOffset = value; }
    }//prop.DragOffset

    public void StartDrag(MatrixCell sourceCell, object draggedObject) {
      if (isDragging) {}
      else {
        this.sourceCell = sourceCell;
        // A null source cell leaves SourceLocation null as well.
        sourceLocation = sourceCell == null ? null : new MatrixCellLocation(sourceCell.Row, sourceCell.Column);

        isDragging = true;

        // Create drag adorner
        var dragAdornerElement =
          new ContentControl {
                               Content = draggedObject, DataContext = draggedObject, ContentTemplate = parent.ItemTemplate,
                               Width = parent.ItemWidth, Height = parent.ItemHeight, Style = parent.ItemContainerDragStyle
                             };

        dragAdorner = new MatrixDragAdorner(dragAdornerElement, parent.DropTargetPart);
        var layer = AdornerLayer.GetAdornerLayer(parent.DropTargetPart);
        layer.Add(dragAdorner);

        // Set preview content
        dragPreviewElement.Visibility = Visibility.Visible;
        dragPreviewElement.DataContext = draggedObject;
      }
    }//meth

    public void UpdateDrag(Point currentMousePosition) {
      if (!isDragging) {}
      else {
        // Update position of drag visual and preview element
        currentMousePosition.Offset(-dragOffset.X, -dragOffset.Y);
        dragAdorner.Position = currentMousePosition;

        // Adding the offset back gives the raw mouse point, so the cell is the one under the
        // pointer rather than under the item's corner. With ItemWidth 100, mouse X 250 and offset
        // X 30, the adorner sits at 220 and the column is 250/100 = 2, so the preview goes to Left
        // 200.
        var dropCellColumn = (int) ((currentMousePosition.X + dragOffset.X) / parent.ItemWidth);
        var dropCellRow = (int) ((currentMousePosition.Y + dragOffset.Y) / parent.ItemHeight);

        Canvas.SetLeft(dragPreviewElement, dropCellColumn * parent.ItemWidth);
        Canvas.SetTop(dragPreviewElement, dropCellRow * parent.ItemHeight);
      }
    }//meth

    public void StopDrag() {
      if (!isDragging) {}
      else {
        isDragging = false;

        // Remove drag adorner
        var layer = AdornerLayer.GetAdornerLayer(parent.DropTargetPart);
        layer.Remove(dragAdorner);
        dragAdorner = null;

        // Hide preview element
        dragPreviewElement.Visibility = Visibility.Collapsed;
        dragOffset = new Point(0, 0);
      }
    }//meth

    private MatrixDragAdorner dragAdorner;

    private Point dragOffset;

    private readonly Control dragPreviewElement;

    private readonly MatrixControl parent;

    private MatrixCell sourceCell;

    private MatrixCellLocation sourceLocation;

    private bool isDragging;
  }//MatrixDragContext
}//ns
