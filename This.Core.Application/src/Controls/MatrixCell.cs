using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace This.Controls
{
    /// <summary>
    /// A cell of a MatrixControl grid. Its row and column are Grid attached properties. Drag and
    /// drop events from its template parts are forwarded to the parent along with the drop
    /// location.
    /// </summary>
    public class MatrixCell : ContentControl
    {
        static MatrixCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MatrixCell), new FrameworkPropertyMetadata(typeof(MatrixCell)));
        }
        
        public static readonly DependencyProperty DropAreaSizeProperty =
            DependencyProperty.Register(nameof(DropAreaSize), typeof(double), typeof(MatrixCell), new UIPropertyMetadata(0.0));
        
        /// <summary>
        /// Stored only. Nothing in this class reads it or sets it.
        /// </summary>
        public static readonly DependencyProperty PreviewLocationChangeProperty =
            DependencyProperty.Register(nameof(PreviewLocationChange), typeof(MatrixCellDropLocation), typeof(MatrixCell), new UIPropertyMetadata(MatrixCellDropLocation.None));


        private MatrixControl actualParent;

        /// <summary>
        ///     Core part of this cell.
        /// </summary>
        private ContentPresenter contentPart;

        /// <summary>
        ///     Transforms the view, e. g. on dragging.
        /// </summary>
        private TranslateTransform translation;

        /// <summary>
        ///     Instantiates class.
        /// </summary>
        /// <param name="actualParent">Matrix, which is the parent of the cell.</param>
        public MatrixCell(MatrixControl actualParent)
        {
            this.actualParent = actualParent;
            MouseMove += OnMouseMove;
            translation = new TranslateTransform();
        }

        /// <summary>
        ///     Current column index of cell.
        /// </summary>
        internal int Column
        {
            get { return Grid.GetColumn(this); }
            set { Grid.SetColumn(this, value); }
        }

        /// <summary>
        ///     Current row index of cell.
        /// </summary>
        internal int Row
        {
            get { return Grid.GetRow(this); }
            set { Grid.SetRow(this, value); }
        }

        /// <summary>
        ///     Transformation object which holds the translation animation of the cell.
        /// </summary>
        internal TranslateTransform Translation
        {
            get { return translation; }
        }

        /// <summary>
        ///     Distance from corners of cell, which is used for 'DropLocation' hit-testing.
        /// </summary>
        /// <remarks>
        ///     An absolute value (to be precise, between 0 and cell width / 2 = cell height / 2).
        /// </remarks>
        public double DropAreaSize
        {
            get { return (double)GetValue(DropAreaSizeProperty); }
            set { SetValue(DropAreaSizeProperty, value); }
        }

        public MatrixCellDropLocation PreviewLocationChange
        {
            get { return (MatrixCellDropLocation)GetValue(PreviewLocationChangeProperty); }
            set { SetValue(PreviewLocationChangeProperty, value); }
        }

        /// <summary>
        /// Every drop target part is optional. A part missing from the template is skipped.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ObserveDropTarget("PART_DropTargetCenter", MatrixCellDropLocation.Center);
            ObserveDropTarget("PART_DropTargetLeft", MatrixCellDropLocation.Left);
            ObserveDropTarget("PART_DropTargetTop", MatrixCellDropLocation.Top);
            ObserveDropTarget("PART_DropTargetRight", MatrixCellDropLocation.Right);
            ObserveDropTarget("PART_DropTargetBottom", MatrixCellDropLocation.Bottom);
            contentPart = GetTemplateChild("PART_Content") as ContentPresenter;
            if (contentPart != null)
            {
                // Movement animations act on the content presenter only, so the drop target parts
                // stay where they are.
                contentPart.RenderTransform = translation;
            }
        }

        private void ObserveDropTarget(string partName, MatrixCellDropLocation location)
        {
            var dropTarget = GetTemplateChild(partName) as FrameworkElement;
            if (dropTarget != null)
            {
                // Handlers are attached on each template application and never removed. Reapplying
                // the template to the same parts would forward each event twice.
                dropTarget.Drop += (sender, e) => actualParent.OnDropOnCell(this, e, location);
                dropTarget.DragEnter += (sender, e) => actualParent.OnDragEnterOnCell(this, e, location);
                dropTarget.DragLeave += (sender, e) => actualParent.OnDragLeaveOnCell(this, e, location);
            }
        }

        /// <summary>
        /// Fires on every mouse move while the left button is down. The parent gets the position
        /// relative to this cell each time.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            Point p = e.GetPosition(this);
            actualParent.OnStartDraggingCell(this, p);
        }
    }
}
