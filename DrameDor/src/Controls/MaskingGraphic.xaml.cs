/*
 * A WPF control that lets the user drag out a rectangle and then dims everything around it. A left
 * press on SelectionOverlay records the anchor point, each move with the left button held redraws
 * the rubber-band box through ResizeRect, and the release calls SendRectArea. SendRectArea checks
 * the box against RegionMinWidth and MustContainRect, then either commits it to MaskRect or puts
 * back the last accepted box. Changes to MaskRect, OuterRect, IsSelecting or the control's size
 * run Recalculate, which lays out four strips around MaskRect inside the bounds from GetBounds.
 * Four BlurWindow instances are created once, kept in step with the strips, shown only while
 * showBlur is true, and closed on unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;

namespace DrameDor.Controls {
    public partial class MaskingGraphic : UserControl{
        /// <summary>
        /// The rectangle that stays clear of the mask. The default is an all-zero Rect, which
        /// Recalculate treats as "no mask" and hides every strip for. Each change re-runs
        /// Recalculate.
        /// </summary>
        public static readonly DependencyProperty MaskRectProperty =
            DependencyProperty.Register("MaskRect", typeof(Rect), typeof(MaskingGraphic),
                new PropertyMetadata(new Rect(), new PropertyChangedCallback(OnMaskRectChanged)));

        /// <summary>
        /// An all-zero value makes GetBounds fall back to the control's full actual size. Any other
        /// value limits both the overlay and the area a drag may cover.
        /// </summary>
        public static readonly DependencyProperty OuterRectProperty =
            DependencyProperty.Register("OuterRect", typeof(Rect), typeof(MaskingGraphic),
                new PropertyMetadata(new Rect(), new PropertyChangedCallback(OnOuterRectChanged)));

        /// <summary>
        /// Has no change callback, so setting it does not redraw anything. It is read only while
        /// dragging and on release, and an all-zero value turns the containment check off.
        /// </summary>
        public static readonly DependencyProperty MustContainRectProperty =
            DependencyProperty.Register("MustContainRect", typeof(Rect), typeof(MaskingGraphic),
                new PropertyMetadata(new Rect()));

        /// <summary>
        /// The brush to use to mask out the areas
        /// </summary>
        public static readonly DependencyProperty MaskBackgroundProperty =
           DependencyProperty.Register("MaskBackground", typeof(Brush), typeof(MaskingGraphic),
           new PropertyMetadata(new SolidColorBrush(Color.FromArgb(80, 128, 128, 128)), new PropertyChangedCallback(OnMaskBackgroundChanged)));

        /// <summary>
        /// Has no change callback. When non-empty, SendRectArea moves the strips to the next brush
        /// on each accepted selection, and OnMaskBackgroundChanged stops applying MaskBackground.
        /// </summary>
        public static readonly DependencyProperty BackgroundColourPaletteProperty =
           DependencyProperty.Register("BackgroundColourPalette", typeof(List<Brush>), typeof(MaskingGraphic),
           new PropertyMetadata(null));

        /// <summary>
        /// Colour of INNER border
        /// </summary>
        public static readonly DependencyProperty InnerBorderColourProperty =
           DependencyProperty.Register("InnerBorderColour", typeof(Color), typeof(MaskingGraphic),
           new PropertyMetadata(Colors.Transparent, new PropertyChangedCallback(OnInnerBorderColourChanged)));

        /// <summary>
        /// INNER border thickness.
        /// </summary>
        public static readonly DependencyProperty InnerBorderThicknessProperty =
           DependencyProperty.Register("InnerBorderThickness", typeof(Thickness), typeof(MaskingGraphic),
           new PropertyMetadata(new Thickness(), new PropertyChangedCallback(OnInnerBorderThicknessChanged)));

        /// <summary>
        /// The brush to use for the cropping tool's background
        /// </summary>
        public static readonly DependencyProperty RegionSelectionbackGroundProperty =
            DependencyProperty.Register("RegionSelectionbackGround", typeof(Brush), typeof(MaskingGraphic),
            new PropertyMetadata(new RadialGradientBrush(Color.FromArgb(80, 0, 0, 0), Color.FromArgb(128, 0, 0, 0)), new PropertyChangedCallback(OnRegionSelectionBackGroundChanged)));

        /// <summary>
        /// Zero for no limits
        /// </summary>
        public static readonly DependencyProperty RegionMinWidthProperty =
            DependencyProperty.Register("RegionMinWidth", typeof(int), typeof(MaskingGraphic),
            new PropertyMetadata(0));

        /// <summary>
        /// When true, ResizeRect only ever enlarges the shorter side to reach 16:9. For example, a
        /// 160 x 30 drag gives max(160, 53.3) = 160 wide and max(30, 90) = 90 high.
        /// </summary>
        public static readonly DependencyProperty Force16x9Property =
           DependencyProperty.Register("Force16x9", typeof(bool), typeof(MaskingGraphic),
           new PropertyMetadata(false));

        /// <summary>
        /// Defaults to true, so the overlay starts out accepting drags. Toggling it shows or hides
        /// the overlay and swaps the control's ZIndex.
        /// </summary>
        public static readonly DependencyProperty IsSelectingProperty =
            DependencyProperty.Register("IsSelecting", typeof(bool), typeof(MaskingGraphic),
            new PropertyMetadata(true, new PropertyChangedCallback(IsSelectingChanged)));

        /// <summary>
        /// When false, a right-button press on the overlay or any strip clears MaskRect.
        /// </summary>
        public static readonly DependencyProperty IgnoreRightMouseProperty =
           DependencyProperty.Register("IgnoreRightMouse", typeof(bool), typeof(MaskingGraphic),
           new PropertyMetadata(false));

        /// <summary>
        /// Read only inside IsSelectingChanged. A new value here takes effect on the next
        /// IsSelecting change, not right away.
        /// </summary>
        public static readonly DependencyProperty SelectingZIndexProperty =
           DependencyProperty.Register("SelectingZIndex", typeof(int), typeof(MaskingGraphic),
           new PropertyMetadata(1000));

        public static readonly DependencyProperty DisplayZIndexProperty =
           DependencyProperty.Register("DisplayZIndex", typeof(int), typeof(MaskingGraphic),
           new PropertyMetadata(0));

        /// <summary>
        /// Static, so every MaskingGraphic shares one counter. It is incremented before use, so
        /// starting from 0 with three brushes the first accepted selection uses index 1. With a
        /// single brush the index wraps straight back to 0.
        /// </summary>
        public static int PaletteIndex { get; set; }

        /// <summary>
        /// Stroke colour for a box that passes the width check.
        /// </summary>
        private readonly Brush okColour;
        /// <summary>
        /// Stroke colour for a box that is narrower than RegionMinWidth or does not contain
        /// MustContainRect.
        /// </summary>
        private readonly Brush tooSmallColour;
        /// <summary>
        /// Anchor of the current drag, relative to this control. It is set only by a left press on
        /// SelectionOverlay.
        /// </summary>
        private Point downPoint;
        /// <summary>
        /// The rubber-band box, created in code and added to MainCanvas. Its canvas position and
        /// size also serve as the pending selection that SendRectArea reads on release.
        /// </summary>
        private readonly Rectangle boxRect;
        /// <summary>
        /// Last selection SendRectArea accepted, used to restore the box after a rejected drag. It
        /// stays all-zero until the first accept.
        /// </summary>
        private Rect lastRect;
        /// <summary>
        /// Set to false in the constructor and never changed, so ShowAll always takes its Hide
        /// branch for the blur windows.
        /// </summary>
        private readonly bool showBlur;
        private readonly BlurWindow topBlurWindow;
        private readonly BlurWindow bottomBlurWindow;
        private readonly BlurWindow leftBlurWindow;
        private readonly BlurWindow rightBlurWindow;

        public MaskingGraphic() {
            InitializeComponent();

            // Hook up mouse notifications
            SelectionOverlay.MouseDown += SelectionMouseDown;
            // Presses on the mask strips also go to SelectionMouseDown, so a right-click anywhere
            // on the mask clears it. Only presses on the overlay itself start a drag.
            TopBorder.MouseDown += SelectionMouseDown;
            BottomBorder.MouseDown += SelectionMouseDown;
            LeftBorder.MouseDown += SelectionMouseDown;
            RightBorder.MouseDown += SelectionMouseDown;

            // Only the overlay gets move and release events, so dragging and committing happen
            // over the overlay alone.
            SelectionOverlay.MouseUp += SelectionMouseUp;
            SelectionOverlay.MouseMove += SelectionMouseMove;

            boxRect = new Rectangle { Stroke = Brushes.White, StrokeThickness = 2 };
            MainCanvas.Children.Add(boxRect);

            okColour = new SolidColorBrush(Color.FromRgb(53, 158, 44));
            tooSmallColour = new SolidColorBrush(Color.FromRgb(0xcd, 0x5c, 0x5c));

            // Property change callbacks do not run for default values, so the default background
            // has to be copied to the overlay here.
            SelectionOverlay.Background = RegionSelectionbackGround;
            SizeChanged += OnSizeChanged;

            // Making repeated blur windows causes serious memory problems.
            // By only creating these four and just moving them about a bit it is much better
            showBlur = false;
            // The blur windows are built and hidden up front. Recalculate only moves and resizes
            // them, it never creates new ones.
            topBlurWindow = new BlurWindow();
            bottomBlurWindow = new BlurWindow();
            leftBlurWindow = new BlurWindow();
            rightBlurWindow = new BlurWindow();

            topBlurWindow.Hide();
            bottomBlurWindow.Hide();
            leftBlurWindow.Hide();
            rightBlurWindow.Hide();
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Defines the rectangle to leave visible
        /// </summary>
        public Rect MaskRect {
            get => (Rect)GetValue(MaskRectProperty);
            set => SetValue(MaskRectProperty, value);
        }

        /// <summary>
        /// Shared by MaskRect changes. The geometry is rebuilt from the current MaskRect and
        /// OuterRect, not from e.NewValue.
        /// </summary>
        private static void OnMaskRectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Rect) {
                maskingGraphic.Recalculate();
            }
        }

        /// <summary>
        /// Defines the rectangle within which the user may drag the inner rectangle.
        /// </summary>
        public Rect OuterRect {
            get => (Rect)GetValue(OuterRectProperty);
            set => SetValue(OuterRectProperty, value);
        }

        private static void OnOuterRectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Rect) {
                maskingGraphic.Recalculate();
            }
        }

        /// <summary>
        /// Defines the rectangle that the selected rectangle must contain
        /// </summary>
        public Rect MustContainRect {
            get => (Rect)GetValue(MustContainRectProperty);
            set => SetValue(MustContainRectProperty, value);
        }

        /// <summary>
        /// The brush to use to mask out the areas
        /// </summary>
        public Brush MaskBackground {
            get => (Brush)GetValue(MaskBackgroundProperty);
            set => SetValue(MaskBackgroundProperty, value);
        }

        public List<Brush> BackgroundColourPalette {
            get => (List<Brush>)GetValue(BackgroundColourPaletteProperty);
            set => SetValue(BackgroundColourPaletteProperty, value);
        }

        /// <summary>
        /// Does nothing while a palette is set, because SendRectArea owns the strip colours then.
        /// As this runs only on a change, the default brush is not pushed to the strips by this
        /// code.
        /// </summary>
        private static void OnMaskBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Brush brush) {
                if (maskingGraphic.BackgroundColourPalette == null ||
                    !maskingGraphic.BackgroundColourPalette.Any()) {

                    maskingGraphic.TopBorder.Background = brush;
                    maskingGraphic.BottomBorder.Background = brush;
                    maskingGraphic.LeftBorder.Background = brush;
                    maskingGraphic.RightBorder.Background = brush;
                }
            }
        }

        /// <summary>
        /// Colour of INNER border
        /// </summary>
        public Color InnerBorderColour {
            get => (Color)GetValue(InnerBorderColourProperty);
            set => SetValue(InnerBorderColourProperty, value);
        }

        /// <summary>
        /// Wraps the colour in a new SolidColorBrush on every change, since BorderBrush takes a
        /// Brush rather than a Color.
        /// </summary>
        private static void OnInnerBorderColourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Color) {
                var colour = (Color)e.NewValue;
                var brush = new SolidColorBrush(colour);
                maskingGraphic.InnerBorder.BorderBrush = brush;
            }
        }

        /// <summary>
        /// INNER border thickness.
        /// </summary>
        public Thickness InnerBorderThickness {
            get => (Thickness)GetValue(InnerBorderThicknessProperty);
            set => SetValue(InnerBorderThicknessProperty, value);
        }

        private static void OnInnerBorderThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Thickness) {
                var thickness = (Thickness)e.NewValue;
                maskingGraphic.InnerBorder.BorderThickness = thickness;
            }
        }

        /// <summary>
        /// The brush to use for the cropping tool's background
        /// </summary>
        public Brush RegionSelectionbackGround {
            get => (Brush)GetValue(RegionSelectionbackGroundProperty);
            set => SetValue(RegionSelectionbackGroundProperty, value);
        }

        private static void OnRegionSelectionBackGroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is Brush brush) {
                maskingGraphic.SelectionOverlay.Background = brush;
            }
        }

        /// <summary>
        /// Zero for no limits
        /// </summary>
        public int RegionMinWidth {
            get => (int)GetValue(RegionMinWidthProperty);
            set => SetValue(RegionMinWidthProperty, value);
        }


        public bool Force16x9 {
            get => (bool)GetValue(Force16x9Property);
            set => SetValue(Force16x9Property, value);
        }

        public bool IsSelecting {
            get => (bool)GetValue(IsSelectingProperty);
            set => SetValue(IsSelectingProperty, value);
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the overlay in layout. While not selecting, the
        /// control drops to DisplayZIndex, and Recalculate then refreshes the overlay and mask
        /// geometry.
        /// </summary>
        private static void IsSelectingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is MaskingGraphic maskingGraphic && e.NewValue is bool) {
                var validArea = (bool)e.NewValue;
                maskingGraphic.SelectionOverlay.Visibility = validArea ? Visibility.Visible : Visibility.Hidden;
                Panel.SetZIndex(maskingGraphic, validArea ? maskingGraphic.SelectingZIndex : maskingGraphic.DisplayZIndex);
                maskingGraphic.Recalculate();
            }

        }

        public bool IgnoreRightMouse {
            get => (bool)GetValue(IgnoreRightMouseProperty);
            set => SetValue(IgnoreRightMouseProperty, value);

        }

        public int SelectingZIndex {
            get => (int)GetValue(SelectingZIndexProperty);
            set => SetValue(SelectingZIndexProperty, value);
        }

        public int DisplayZIndex {
            get => (int)GetValue(DisplayZIndexProperty);
            set => SetValue(DisplayZIndexProperty, value);
        }

        /// <summary>
        /// Lays out the strips so they tile the bounds without overlap. The left and right strips
        /// run the full bounds height, while the top and bottom strips span only the mask's
        /// columns. For bounds (0,0,800,600) and MaskRect (100,50,200,100): top is 200x50 at
        /// (100,0), bottom is 200x450 at (100,150), left is 100x600 at (0,0), and right is 500x600
        /// at (300,0).
        /// </summary>
        private void Recalculate() {
            // This control's actual size can be 0 when it hasn't been laid out yet
            if (ActualWidth == 0 || ActualHeight == 0) return;
            // The overlay is resized to the bounds on every call, so an OuterRect change moves the
            // area that accepts drags.
            var bounds = this.GetBounds();

            SelectionOverlay.Width = bounds.Width;
            SelectionOverlay.Height = bounds.Height;

            Canvas.SetLeft(SelectionOverlay, bounds.X);
            Canvas.SetTop(SelectionOverlay, bounds.Y);

            // Compared against an all-zero Rect, so a genuine mask at (0,0) with zero size also
            // counts as "no mask".
            if (this.MaskRect == default(Rect)) {
                ShowAll(false);
            }
            else {
                this.TopBorder.Width = this.MaskRect.Width;
                this.TopBorder.Height = this.MaskRect.Y - bounds.Y;
                Canvas.SetLeft(TopBorder, this.MaskRect.X);
                Canvas.SetTop(TopBorder, bounds.Y);

                // Unlike TopBorder, the top blur window spans the whole bounds width. The Left and
                // Top values are the same numbers used for canvas placement.
                topBlurWindow.Width = bounds.Width;
                topBlurWindow.Height = MaskRect.Y - bounds.Y;
                topBlurWindow.Left = bounds.X;
                topBlurWindow.Top = bounds.Y;

                this.BottomBorder.Width = this.MaskRect.Width;
                // The remaining height below the mask, given by bounds bottom minus mask bottom:
                // 600 + 0 - 50 - 100 = 450 in the example above.
                this.BottomBorder.Height = bounds.Height - this.MaskRect.Y + bounds.Y - this.MaskRect.Height;
                Canvas.SetLeft(this.BottomBorder, this.MaskRect.X);
                Canvas.SetTop(this.BottomBorder, this.MaskRect.Y + this.MaskRect.Height);

                bottomBlurWindow.Width = bounds.Width;
                bottomBlurWindow.Height = bounds.Height - MaskRect.Y + bounds.Y - this.MaskRect.Height;
                bottomBlurWindow.Left = bounds.X;
                bottomBlurWindow.Top = MaskRect.Y + MaskRect.Height;

                this.LeftBorder.Width = this.MaskRect.X - bounds.X;
                this.LeftBorder.Height = bounds.Height;
                Canvas.SetLeft(this.LeftBorder, bounds.X);
                Canvas.SetTop(this.LeftBorder, bounds.Y);

                leftBlurWindow.Width = MaskRect.X - bounds.X;
                leftBlurWindow.Height = bounds.Height;
                leftBlurWindow.Left = bounds.X;
                leftBlurWindow.Top = bounds.Y;

                // The remaining width to the right of the mask, given by bounds right minus mask
                // right: 800 + 0 - 100 - 200 = 500 in the example.
                this.RightBorder.Width = bounds.Width - MaskRect.X + bounds.X - MaskRect.Width;
                this.RightBorder.Height = bounds.Height;
                Canvas.SetLeft(this.RightBorder, MaskRect.X + MaskRect.Width);
                Canvas.SetTop(this.RightBorder, bounds.Y);

                rightBlurWindow.Width = bounds.Width - MaskRect.X + bounds.X - MaskRect.Width;
                rightBlurWindow.Height = bounds.Height;
                rightBlurWindow.Left = MaskRect.X + MaskRect.Width;
                rightBlurWindow.Top = bounds.Y;

                // The inner border sits exactly over the clear rectangle to outline the selection.
                this.InnerBorder.Width = this.MaskRect.Width;
                this.InnerBorder.Height = this.MaskRect.Height;
                Canvas.SetLeft(this.InnerBorder, this.MaskRect.X);
                Canvas.SetTop(this.InnerBorder, this.MaskRect.Y);

                ShowAll(true);
            }
        }

        /// <summary>
        /// Collapsed takes the strips out of layout entirely. The blur windows follow the strips
        /// only when showBlur is also on, and otherwise they are hidden.
        /// </summary>
        private void ShowAll(bool show) {
            var vis = show ? Visibility.Visible : Visibility.Collapsed;
            TopBorder.Visibility = vis;
            BottomBorder.Visibility = vis;
            LeftBorder.Visibility = vis;
            RightBorder.Visibility = vis;
            InnerBorder.Visibility = vis;
            if (show && showBlur) {
                topBlurWindow.Show();
                bottomBlurWindow.Show();
                leftBlurWindow.Show();
                rightBlurWindow.Show();
            }
            else {
                topBlurWindow.Hide();
                bottomBlurWindow.Hide();
                leftBlurWindow.Hide();
                rightBlurWindow.Hide();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
            Recalculate();
        }

        /// <summary>
        /// Unsubscribes first so the closing code runs only once for this control.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) {
            // Hidden windows stay in the application's window list until closed. They are never
            // shown (showBlur is off), and a closed window ignores the Hide calls that may follow.
            Unloaded -= OnUnloaded;
            topBlurWindow.Close();
            bottomBlurWindow.Close();
            leftBlurWindow.Close();
            rightBlurWindow.Close();
        }

        /// <summary>
        /// Moves without the left button held are ignored. The current point is taken relative to
        /// this control, the same space as downPoint.
        /// </summary>
        private void SelectionMouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                ResizeRect(boxRect, ResolutionDisplayText, ResolutionDisplayBG, downPoint, e.GetPosition(this));
            }
        }

        /// <summary>
        /// Right-click handling takes priority over any other press. Other presses start a drag
        /// only when they hit the overlay itself, so left presses on the strips do nothing here.
        /// </summary>
        private void SelectionMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Right && !this.IgnoreRightMouse) {
                // Hides the box and resets MaskRect to all-zero, which makes Recalculate collapse
                // every strip.
                boxRect.Visibility = Visibility.Hidden;
                // Just remove the existing as we're not going to show again until another drag completes
                this.MaskRect = new Rect();
            }
            else if (e.ButtonState == MouseButtonState.Pressed && sender == this.SelectionOverlay) {
                downPoint = e.GetPosition(this);
                boxRect.Visibility = Visibility.Visible;
                // The size label background is shown along with the box and hidden again on
                // release.
                ResolutionDisplayBG.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs for any button released over the overlay, so every release re-validates whatever
        /// the box currently holds and may commit it.
        /// </summary>
        private void SelectionMouseUp(object sender, MouseEventArgs e) {
            boxRect.Visibility = Visibility.Hidden;
            ResolutionDisplayBG.Visibility = Visibility.Hidden;
            SendRectArea();
        }

        /// <summary>
        /// Builds the box from the two corners whatever the drag direction, by taking the minimum
        /// corner and absolute extents. The box is optionally forced to 16:9 and applied to rect
        /// and bg only if it fits inside the bounds. A box that leaves the bounds is ignored, so
        /// the previous box stays on screen.
        /// </summary>
        private void ResizeRect(Rectangle rect, TextBlock text, Border bg, Point point1, Point point2) {
            // Calculate actual (screen relative) bounds
            var actualBounds = GetBounds();

            // Calculate aspect and actual ratios for resize purposes
            double aspect = 16 / 9.0;
            double requiredWidth = Math.Abs(point1.X - point2.X);
            double requiredHeight = Math.Abs(point1.Y - point2.Y);
            double newWidthForHeight = aspect * requiredHeight;
            double newHeightForWidth = requiredWidth / aspect;

            double newTop = Math.Min(point1.Y, point2.Y);
            double newLeft = Math.Min(point1.X, point2.X);
            double newWidth = Force16x9 ? Math.Max(requiredWidth, newWidthForHeight) : requiredWidth;
            double newHeight = Force16x9 ? Math.Max(requiredHeight, newHeightForWidth) : requiredHeight;

            var checkRect = new Rect(newLeft, newTop, newWidth, newHeight);

            // Ignore bad rectangles
            if (actualBounds.Contains(checkRect) == false) return;

            // Set rectangle to new position and size
            rect.Width = newWidth;
            // The label background is given the same position and size so it covers the box.
            rect.Height = newHeight;
            Canvas.SetLeft(rect, newLeft);
            Canvas.SetTop(rect, newTop);
            Canvas.SetLeft(bg, newLeft);
            Canvas.SetTop(bg, newTop);
            bg.Width = newWidth;
            bg.Height = newHeight;

            // Update size text and outline colour
            text.Text = $"{newWidth:n0} x {newHeight:n0}";
            // The stroke turns okColour at or above RegionMinWidth and tooSmallColour below it,
            // though both branches also depend on the label's Foreground. A RegionMinWidth of 0
            // means no width passes as too small.
            if (newWidth >= this.RegionMinWidth && text.Foreground != okColour) {
                rect.Stroke = okColour;
            }
            else if (newWidth < this.RegionMinWidth && text.Foreground != tooSmallColour) {
                rect.Stroke = tooSmallColour;
            }

            // Checked after the width test so a failed containment check overrides a green stroke.
            // The check is skipped while MustContainRect is all-zero.
            if (MustContainRect != default(Rect) && checkRect.Contains(MustContainRect) == false) {
                rect.Stroke = tooSmallColour;
            }
        }

        /// <summary>
        /// Uses the control's own extent from (0,0) unless OuterRect is set. ResizeRect,
        /// Recalculate and the overlay placement all share this result.
        /// </summary>
        private Rect GetBounds() {
            return this.OuterRect == default(Rect) ? new Rect(0, 0, this.ActualWidth, this.ActualHeight) : this.OuterRect;
        }

        /// <summary>
        /// Validates the box on release. The error messages are only ever made visible here and
        /// only collapsed on success, so an earlier error stays shown until a later release is
        /// accepted. On failure MaskRect is left untouched and the box is put back to lastRect.
        /// </summary>
        private void SendRectArea() {
            bool isValid = true;
            if (boxRect.Width < RegionMinWidth) {
                isValid = false;
                TooSmallError.Visibility = Visibility.Visible;
            }

            // Position and size come from the box's canvas placement, which ResizeRect last set.
            var topLeft = new Point(Canvas.GetLeft(boxRect), Canvas.GetTop(boxRect));
            var checkRect = new Rect(topLeft.X, topLeft.Y, boxRect.Width, boxRect.Height);
            if (MustContainRect != default(Rect) && checkRect.Contains(MustContainRect) == false) {
                isValid = false;
                MustContainError.Visibility = Visibility.Visible;
            }

            if (isValid) {
                TooSmallError.Visibility = Visibility.Collapsed;
                MustContainError.Visibility = Visibility.Collapsed;
                HelpMessage.Visibility = Visibility.Collapsed;

                // Setting MaskRect re-runs Recalculate, so the mask strips move at once to
                // surround the new selection.
                MaskRect = new Rect(topLeft.X, topLeft.Y, boxRect.Width, boxRect.Height);

                lastRect = new Rect(topLeft.X, topLeft.Y, boxRect.Width, boxRect.Height);

                // Advances the shared PaletteIndex with wrap-around and paints all four strips
                // with the next brush, so each accepted selection changes the mask colour.
                if (BackgroundColourPalette != null && BackgroundColourPalette.Any()) {
                    PaletteIndex++;
                    if (PaletteIndex >= BackgroundColourPalette.Count) {
                        PaletteIndex = 0;
                    }
                    var brush = BackgroundColourPalette[PaletteIndex];
                    TopBorder.Background = brush;
                    BottomBorder.Background = brush;
                    LeftBorder.Background = brush;
                    RightBorder.Background = brush;
                }
            }
            else {
                // The help message reappears after a rejected release and is hidden again by the
                // next accepted one.
                HelpMessage.Visibility = Visibility.Visible;

                // Restore last valid size if we ever went small
                if (lastRect != default(Rect)) {
                    boxRect.Width = lastRect.Width;
                    boxRect.Height = lastRect.Height;
                    Canvas.SetLeft(boxRect, lastRect.X);
                    Canvas.SetTop(boxRect, lastRect.Y);
                }
            }
        }
    }
}
