/*
 * Lets a FrameworkElement that sits directly in a Canvas be dragged with the mouse, and lays out
 * and re-clamps a canvas's children when the canvas is resized. Two static fields hold the element
 * being dragged and where it was grabbed, so only one drag can run at a time across all canvases.
 * MouseDown on the element starts the drag, MouseMove on the element or its canvas moves it
 * through MoveSnapAndContain, and MouseUp on either ends it. The canvas's SizeChanged handler
 * first gives unplaced children a start position from their alignment, then pushes every child
 * back inside the new bounds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrameDor.Controls.Behaviours {
    public static class MovableBehaviour {
        #region IsMovable

        /// <summary>
        /// Two-way binding is the default. The change callback runs whenever the value changes,
        /// whether to true or false.
        /// </summary>
        public static readonly DependencyProperty IsMovableProperty = DependencyProperty.RegisterAttached(
            "IsMovable",
            typeof(bool),
            typeof(MovableBehaviour),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsMovablePropertyChanged));

        public static bool GetIsMovable(DependencyObject obj) {
            return (bool)obj.GetValue(IsMovableProperty);
        }

        public static void SetIsMovable(DependencyObject obj, bool value) {
            obj.SetValue(IsMovableProperty, value);
        }

        private static void IsMovablePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // The visual parent must already be a Canvas when the value changes. If the element is
            // not yet in the visual tree, or sits in some other panel, this throws
            // InvalidOperationException.
            if (d is FrameworkElement control) {
                var canvas = VisualTreeHelper.GetParent(control) as Canvas;
                if (canvas == null) throw new InvalidOperationException("Moveable controls must be placed directly in a canvas");
                control.MouseDown += StartDrag;
                control.MouseUp += EndDragDrag;
                control.MouseMove += DoMove;
                // The handler is removed before it is added, so a canvas holding several movable
                // children subscribes each canvas handler only once.
                canvas.MouseUp -= EndDragDrag;
                // Handling MouseUp and MouseMove on the canvas as well keeps the drag going when
                // the pointer moves faster than the element and leaves its bounds.
                canvas.MouseUp += EndDragDrag;
                canvas.MouseMove -= DoMove;
                canvas.MouseMove += DoMove;
                control.Unloaded += CleanUp;
                canvas.SizeChanged -= SizeChanged;
                canvas.SizeChanged += SizeChanged;
                control.Unloaded += CleanUpCanvas;
            }
        }
        #endregion
        #region SnapToDistance

        /// <summary>
        /// Each side of the Thickness is a snap zone measured from the matching canvas edge. The
        /// default of 0 only keeps the element inside the canvas.
        /// </summary>
        public static readonly DependencyProperty SnapToDistanceProperty = DependencyProperty.RegisterAttached("SnapToDistance", typeof(Thickness), typeof(MovableBehaviour), new PropertyMetadata(new Thickness(0), OnSnapToDistanceChanged));

        public static Thickness GetSnapToDistance(DependencyObject obj) {
            return (Thickness)obj.GetValue(SnapToDistanceProperty);
        }

        public static void SetSnapToDistance(DependencyObject obj, Thickness value) {
            obj.SetValue(SnapToDistanceProperty, value);
        }

        private static void OnSnapToDistanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }
        #endregion
        /// <summary>
        /// Shared by every movable element. It is null when no drag is in progress, and DoMove and
        /// EndDragDrag do nothing while it is null.
        /// </summary>
        static FrameworkElement currentlyMoving;
        static Point mouseOffset;

        static void StartDrag(object sender, MouseButtonEventArgs e) {
            if (!(sender is FrameworkElement element)) return;
            if (!(bool)element.GetValue(IsMovableProperty)) return;
            // This is where the pointer sits inside the element, so the grabbed point stays under
            // the cursor while dragging.
            mouseOffset = e.GetPosition(element);
            currentlyMoving = element;
            var canvas = VisualTreeHelper.GetParent(currentlyMoving) as Canvas;
            // A non-null, almost invisible background makes empty areas of the canvas
            // hit-testable, so the canvas gets mouse events during the drag. A null background
            // would not.
            canvas.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        }

        static void DoMove(object sender, MouseEventArgs e) {
            if (currentlyMoving == null) return;
            var canvas = VisualTreeHelper.GetParent(currentlyMoving) as Canvas;
            // The new top-left is the pointer position in the canvas minus the grab offset. For
            // example, a pointer at (200,150) with a grab offset of (20,10) gives left 180 and top
            // 140.
            MoveSnapAndContain(currentlyMoving, canvas.ActualWidth, canvas.ActualHeight, e.GetPosition(canvas).X - mouseOffset.X, e.GetPosition(canvas).Y - mouseOffset.Y);
        }

        /// <summary>
        /// A position within the snap distance of an edge, or past it, is pinned to that edge. For
        /// example, with canvas width 500, element width 100 and snap.Right 10, left 395 is greater
        /// than 390, so it becomes 400.
        /// </summary>
        static void MoveSnapAndContain(FrameworkElement control, double canvasWidth, double canvasHeight, double left, double top) {
            var snap = (Thickness)control.GetValue(SnapToDistanceProperty);
            if (left < snap.Left) left = 0;
            if (left > canvasWidth - control.ActualWidth - snap.Right) left = canvasWidth - control.ActualWidth;
            if (top < snap.Top) top = 0;
            if (top > canvasHeight - control.ActualHeight - snap.Bottom) top = canvasHeight - control.ActualHeight;
            control.SetValue(Canvas.LeftProperty, left);
            control.SetValue(Canvas.TopProperty, top);
        }

        static void EndDragDrag(object sender, MouseButtonEventArgs e) {
            if (currentlyMoving == null) return;
            mouseOffset = new Point(0, 0);
            var canvas = VisualTreeHelper.GetParent(currentlyMoving) as Canvas;
            canvas.Background = new SolidColorBrush(Colors.Transparent);
            var leftPos = (double)currentlyMoving.GetValue(Canvas.LeftProperty);
            var topPos = (double)currentlyMoving.GetValue(Canvas.TopProperty);
            // A position at or below 0 is nudged to 1. SetStartPosition treats Left and Top both
            // being 0 as unplaced and would re-seat the element from its alignment on the next
            // resize.
            if(leftPos <= 0)
                currentlyMoving.SetValue(Canvas.LeftProperty, 1.0);
            if(topPos <= 0)
                currentlyMoving.SetValue(Canvas.TopProperty, 1.0);
            currentlyMoving = null;
        }

        /// <summary>
        /// Runs on the element's Unloaded event. If the element is mid-drag, it also detaches the
        /// canvas handlers and clears the drag state.
        /// </summary>
        static void CleanUp(object sender, RoutedEventArgs e) {
            if (sender is FrameworkElement control) {
                control.MouseDown -= StartDrag;
                control.MouseUp -= EndDragDrag;
                control.MouseMove -= DoMove;
                control.Unloaded -= CleanUp;
                if (currentlyMoving == control) {
                    var canvas = VisualTreeHelper.GetParent(currentlyMoving) as Canvas;
                    CleanUpCanvas(canvas, e);
                    currentlyMoving = null;
                }
            }
        }

        /// <summary>
        /// This acts only when the sender is a Canvas.
        /// </summary>
        static void CleanUpCanvas(object sender, RoutedEventArgs e) {
            if (sender is Canvas canvas) {
                canvas.MouseUp -= EndDragDrag;
                canvas.MouseMove -= DoMove;
                canvas.SizeChanged -= SizeChanged;
                canvas.Background = new SolidColorBrush(Colors.Transparent);
            }
        }

        static void SizeChanged(object sender, SizeChangedEventArgs e) {
            // Zero-size layouts are skipped. Every FrameworkElement child is processed, not only
            // the movable ones.
            if (sender is Canvas canvas && e.NewSize.Width > 0 && e.NewSize.Height > 0) {
                foreach (var child in canvas.Children) {
                    if (child is FrameworkElement control) {
                        SetStartPosition(control, e.NewSize.Width, e.NewSize.Height);
                        var left = (double)control.GetValue(Canvas.LeftProperty);
                        var top = (double)control.GetValue(Canvas.TopProperty);
                        MoveSnapAndContain(control, e.NewSize.Width, e.NewSize.Height, left, top);
                    }
                }
            }
        }

        /// <summary>
        /// This places the element only when Canvas.Left or Canvas.Top is unset (NaN) or both are
        /// 0. When it runs, both values are replaced. For example, with Center, a canvas height of
        /// 400 and a Height of 100, top becomes 150. An unset Height counts as 0, so Bottom puts
        /// top at the canvas height, and the MoveSnapAndContain call that follows then pulls it
        /// back using ActualHeight.
        /// </summary>
        static void SetStartPosition(FrameworkElement control, double width, double height) {
            var left = (double)control.GetValue(Canvas.LeftProperty);
            var top = (double)control.GetValue(Canvas.TopProperty);
            if (!double.IsNaN(left) && !double.IsNaN(top) && (left != 0 || top != 0)) return;
            var verticalPos = control.VerticalAlignment;
            var ctrlHeight = double.IsNaN(control.Height) ? 0 : control.Height;
            switch (verticalPos) {
                case VerticalAlignment.Top:
                    top = 1;
                    break;
                case VerticalAlignment.Center:
                    top = (height - ctrlHeight) / 2;
                    break;
                case VerticalAlignment.Bottom:
                    top = height - ctrlHeight;
                    break;
                case VerticalAlignment.Stretch:
                    top = 1;
                    // For Stretch, Canvas.Bottom is set to 0 as well as top 1.
                    control.SetValue(Canvas.BottomProperty, 0.0);
                    break;
            }
            var horisPos = control.HorizontalAlignment;
            var ctrlWidth = double.IsNaN(control.Width) ? 0 : control.Width;
            switch (horisPos) {
                case HorizontalAlignment.Left:
                    left = 0;
                    break;
                case HorizontalAlignment.Center:
                    left = (width - ctrlWidth) / 2;
                    break;
                case HorizontalAlignment.Right:
                    left = width - ctrlWidth;
                    break;
                case HorizontalAlignment.Stretch:
                    left = 0;
                    control.SetValue(Canvas.RightProperty, 0.0);
                    break;
            }
            control.SetValue(Canvas.LeftProperty, left);
            control.SetValue(Canvas.TopProperty, top);
        }
    }
}
