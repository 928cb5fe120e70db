/*
 * A WPF control that shows data items as cells in a grid, one item per row and column, and lets
 * the user rearrange them or add new ones by drag and drop. A MatrixConfiguration's
 * two-dimensional item array is turned into MatrixCell children of the template's Grid. After a
 * drop finishes, the cells are read back into a fresh configuration, which in turn rebuilds the
 * cells. During a drag, the panel's drag events drive a MatrixDragContext. The cells call the
 * internal enter, leave and drop handlers, which compute lists of cell movements (shift a row or
 * column, swap, step aside) and then preview or execute them. OnApplyTemplate must run first,
 * because the parts and the drag context come from the template and most handlers do nothing while
 * the context is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace This.Controls
{
    public class MatrixControl : Control
    {
        /// <summary>
        /// Element that receives the panel-level drag events; it is the items panel, and every
        /// pointer position turned into a row and column is taken relative to it.
        /// </summary>
        FrameworkElement dropTargetPart;
        /// <summary>
        /// Grid whose MatrixCell children are the only record of which cells exist and where;
        /// GetCells and all location lookups read from it.
        /// </summary>
        Grid itemsPanelPart;
        /// <summary>
        /// Created only when the template supplies PART_DropPreview; until then the drag handlers
        /// return early.
        /// </summary>
        MatrixDragContext dragContext;
        Control dropPreviewPart;
        ScrollViewer scrollViewerPart;
        /// <summary>
        /// Created only when the template has a PART_ScrollViewer, with its speed factor set to
        /// 0.5.
        /// </summary>
        AutoScrollHelper autoScrollHelper;

        /// <summary>
        /// Consulted when an item is dropped onto a cell; any answer other than Default skips the
        /// built-in movement handling and only ends the drag.
        /// </summary>
        public static readonly DependencyProperty MatrixCellDropResponseCallbackProperty
                             = DependencyProperty.Register("MatrixCellDropResponseCallback", typeof(MatrixCellDropHandler), typeof(MatrixControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Consulted when a drag enters a cell; any answer other than Default suppresses the
        /// preview movements for that cell.
        /// </summary>
        public static readonly DependencyProperty MatrixCellDropResponsePreviewCallbackProperty
                             = DependencyProperty.Register("MatrixCellDropResponsePreviewCallback", typeof(MatrixCellDropHandler), typeof(MatrixControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Attached to elements outside the control: any value other than None makes a left-button
        /// mouse move start a drag of the element's DataContext with that effect, and None removes
        /// that behaviour.
        /// </summary>
        public static readonly DependencyProperty DragDropEffectProperty
                             = DependencyProperty.RegisterAttached("DragDropEffect", typeof(DragDropEffects), typeof(MatrixControl), new FrameworkPropertyMetadata(DragDropEffects.None, OnDragDropEffectChanged));

        /// <summary>
        /// A new non-null value discards all cells and rebuilds them from its array; the control
        /// also assigns a new value itself after each completed drop.
        /// </summary>
        public static readonly DependencyProperty CurrentConfigurationProperty
                             = DependencyProperty.Register("CurrentConfiguration", typeof(MatrixConfiguration), typeof(MatrixControl), new UIPropertyMetadata(null, OnCurrentConfigurationChanged));

        /// <summary>
        /// Cell width in pixels; pointer X divided by it gives the column, and while it is zero
        /// (and auto size is off) no layout is done.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty
                             = DependencyProperty.Register("ItemWidth", typeof(double), typeof(MatrixControl), new UIPropertyMetadata(0.0, OnItemWidthChanged));

        public static readonly DependencyProperty ItemHeightProperty
                             = DependencyProperty.Register("ItemHeight", typeof(double), typeof(MatrixControl), new UIPropertyMetadata(0.0, OnItemHeightChanged));

        /// <summary>
        /// Data format type used to pull the dragged item out of the drag data; without it,
        /// dragging a cell does not start and a drop on empty panel space throws.
        /// </summary>
        public static readonly DependencyProperty ItemTypeProperty
                             = DependencyProperty.Register("ItemType", typeof(Type), typeof(MatrixControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ItemTemplateProperty
                             = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(MatrixControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ItemContainerStyleProperty
                             = DependencyProperty.Register("ItemContainerStyle", typeof(Style), typeof(MatrixControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ItemContainerDragStyleProperty
                             = DependencyProperty.Register("ItemContainerDragStyle", typeof(Style), typeof(MatrixControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty DropPreviewStyleProperty
                             = DependencyProperty.Register("DropPreviewStyle", typeof(Style), typeof(MatrixControl), new UIPropertyMetadata(null));

        /// <summary>
        /// When true, ItemWidth and ItemHeight are overwritten on each layout with the control's
        /// actual size divided by the configuration's column and row counts.
        /// </summary>
        public static readonly DependencyProperty IsItemAutoSizeProperty
                             = DependencyProperty.Register("IsItemAutoSize", typeof(bool), typeof(MatrixControl), new UIPropertyMetadata(false, OnIsItemAutoSizeChanged));


        static MatrixControl()
        {
            // Points the default style key at this type so the theme's template, with its named
            // parts, is applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MatrixControl), new FrameworkPropertyMetadata(typeof(MatrixControl)));
        }

        public MatrixControl()
        {
            // Resizing changes how many rows and columns fill the view, and in auto-size mode the
            // cell size itself, so layout is redone on each size change.
            SizeChanged += (sender, e) => UpdatePanelLayout();
        }

        /// <summary>
        /// Raised every time CreateNewCell runs, which includes rebuilding from a configuration and
        /// restoring a cell dragged out of the control, not only a drop of new data.
        /// </summary>
        public event EventHandler<MatrixControlItemDroppedEventArgs> NewItemDropped;

        internal FrameworkElement DropTargetPart
        {
            get { return dropTargetPart; }
        }

        public MatrixCellDropHandler MatrixCellDropResponseCallback
        {
            get { return (MatrixCellDropHandler)GetValue(MatrixCellDropResponseCallbackProperty); }
            set { SetValue(MatrixCellDropResponseCallbackProperty, value); }
        }

        public MatrixCellDropHandler MatrixCellDropResponsePreviewCallback
        {
            get { return (MatrixCellDropHandler)GetValue(MatrixCellDropResponsePreviewCallbackProperty); }
            set { SetValue(MatrixCellDropResponsePreviewCallbackProperty, value); }
        }

        public static DragDropEffects GetDragDropEffect(DependencyObject obj)
        {
            return (DragDropEffects)obj.GetValue(DragDropEffectProperty);
        }

        public static void SetDragDropEffect(DependencyObject obj, DragDropEffects value)
        {
            obj.SetValue(DragDropEffectProperty, value);
        }

        private static void OnDragDropEffectChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The handler is static, so the same delegate is added for any non-None effect and
            // removed again when the effect returns to None.
            if ((DragDropEffects)e.NewValue == DragDropEffects.None)
                (obj as FrameworkElement).MouseMove -= OnStartDraggingFromOutside;
            else
                (obj as FrameworkElement).MouseMove += OnStartDraggingFromOutside;
        }

        public MatrixConfiguration CurrentConfiguration
        {
            get { return (MatrixConfiguration)GetValue(CurrentConfigurationProperty); }
            set { SetValue(CurrentConfigurationProperty, value); }
        }

        protected virtual void OnCurrentConfigurationChanged(MatrixConfiguration newValue, MatrixConfiguration oldValue)
        {
            // A null configuration leaves the current cells and layout as they are.
            if (newValue != null && !newValue.Equals(oldValue))
            {
                BuildCellsFromMatrixConfiguration(newValue);
                UpdatePanelLayout();
            }
        }

        /// <summary>
        /// Forwards the property change to the overridable instance method; the same pattern is
        /// used for the other change callbacks below.
        /// </summary>
        private static void OnCurrentConfigurationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var caller = sender as MatrixControl;
            if (caller != null)
                caller.OnCurrentConfigurationChanged((MatrixConfiguration)e.NewValue, (MatrixConfiguration)e.OldValue);
        }

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        protected virtual void OnItemWidthChanged(double newValue, double oldValue)
        {
            // Skipped in auto-size mode because UpdatePanelLayout assigns ItemWidth itself there;
            // without this check that assignment would start a nested layout pass.
            if (!IsItemAutoSize)
                UpdatePanelLayout();
        }

        private static void OnItemWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var caller = sender as MatrixControl;
            if (caller != null)
                caller.OnItemWidthChanged((double)e.NewValue, (double)e.OldValue);
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        protected virtual void OnItemHeightChanged(double newValue, double oldValue)
        {
            // Same reasoning as for ItemWidth: in auto-size mode the height is produced by layout,
            // not fed into it.
            if (!IsItemAutoSize)
                UpdatePanelLayout();
        }

        private static void OnItemHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var caller = sender as MatrixControl;
            if (caller != null)
                caller.OnItemHeightChanged((double)e.NewValue, (double)e.OldValue);
        }

        public Type ItemType
        {
            get { return (Type)GetValue(ItemTypeProperty); }
            set { SetValue(ItemTypeProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public Style ItemContainerStyle
        {
            get { return (Style)GetValue(ItemContainerStyleProperty); }
            set { SetValue(ItemContainerStyleProperty, value); }
        }

        public Style ItemContainerDragStyle
        {
            get { return (Style)GetValue(ItemContainerDragStyleProperty); }
            set { SetValue(ItemContainerDragStyleProperty, value); }
        }

        public Style DropPreviewStyle
        {
            get { return (Style)GetValue(DropPreviewStyleProperty); }
            set { SetValue(DropPreviewStyleProperty, value); }
        }

        public bool IsItemAutoSize
        {
            get { return (bool)GetValue(IsItemAutoSizeProperty); }
            set { SetValue(IsItemAutoSizeProperty, value); }
        }

        protected virtual void OnIsItemAutoSizeChanged(bool newValue, bool oldValue)
        {
            // Switching mode either way changes where the cell size comes from, so layout is
            // always redone.
            UpdatePanelLayout();
        }

        private static void OnIsItemAutoSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var caller = sender as MatrixControl;
            if (caller != null)
                caller.OnIsItemAutoSizeChanged((bool)e.NewValue, (bool)e.OldValue);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The order below matters: the panel and scroll viewer are fetched, the panel's drag
            // events are hooked, the drag context is built from the preview part, and only then
            // are cells built and laid out.
            itemsPanelPart = GetTemplateChild("PART_ItemsPanel") as Grid;
            scrollViewerPart = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
            if (scrollViewerPart != null)
            {
                autoScrollHelper = new AutoScrollHelper(scrollViewerPart);
                autoScrollHelper.SpeedFactor = 0.5;
            }
            dropTargetPart = itemsPanelPart;
            if (dropTargetPart != null)
            {
                dropTargetPart.PreviewDragOver += OnDragOverPanel;
                dropTargetPart.DragLeave += OnDragLeave;
                dropTargetPart.QueryContinueDrag += OnQueryContinueDrag;
                dropTargetPart.Drop += OnDropOnPanel;
            }
            dropPreviewPart = GetTemplateChild("PART_DropPreview") as Control;
            if (dropPreviewPart != null)
            {
                dragContext = new MatrixDragContext(this, dropPreviewPart);
            }
            // A configuration set before the template was applied produced no visible cells,
            // because there was no panel to add them to, so the cells are built now.
            if (CurrentConfiguration != null)
                BuildCellsFromMatrixConfiguration(CurrentConfiguration);
            UpdatePanelLayout();
        }

        void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Once the drag context has stopped, for example after the pointer left the control,
            // the system drag operation is cancelled instead of continuing.
            if (!dragContext.IsDragging)
            {
                e.Action = DragAction.Cancel;
            }
        }

        void OnDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer moves between child elements, so the drag is
            // ended only when the pointer is really outside the visible area, excluding any
            // visible scrollbars.
            if (dragContext == null) return;
            Point position = MouseUtilities.GetMousePosition(this);
            double scrollbarHeight = scrollViewerPart.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0;
            double scrollbarWidth = scrollViewerPart.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0;
            // Example: with ActualWidth 400 and a visible vertical scrollbar of width w, any X at
            // or beyond 400 − w counts as having left the control.
            if (position.X <= 0 || position.Y <= 0 || position.X >= ActualWidth - scrollbarWidth || position.Y >= ActualHeight - scrollbarHeight)
            {
                // A cell being moved was removed from the panel at drag start; it is recreated at
                // its original location so leaving the control does not lose the item.
                if (dragContext.SourceCell != null)
                {
                    CreateNewCell(dragContext.SourceCell.Content, dragContext.SourceLocation);
                }
                dragContext.StopDrag();
            }
        }

        void OnDragOverPanel(object sender, DragEventArgs e)
        {
            if (dragContext == null) return;
            Point position = e.GetPosition(dropTargetPart);
            // The first DragOver of a drag starts the context: the dragged item's existing cell,
            // or null for an item from outside, is taken out of the panel so its location counts
            // as free during the drag.
            if (!dragContext.IsDragging)
            {
                object item = e.Data.GetData(ItemType);
                MatrixCell cell = GetCellFromItem(item);
                itemsPanelPart.Children.Remove(cell);
                dragContext.StartDrag(cell, item);
            }
            else
            {
                // Later DragOver events drive auto scrolling, with the position taken relative to
                // the scroll viewer rather than the panel.
                autoScrollHelper.CheckAutoScroll(e.GetPosition(scrollViewerPart));
            }
            // Moves the drag visual to the current position on every DragOver, including the
            // first.
            dragContext.UpdateDrag(position);
        }

        void OnDropOnPanel(object sender, DragEventArgs e)
        {
            // Drops on a cell are marked handled, so this handler covers drops on empty panel
            // space; with no target cell, GetCellMovements produces at most the dropped cell's own
            // movement.
            if (dragContext == null) return;
            if (ItemType == null)
            {
                throw new InvalidOperationException("ItemType needs to be set.");
            }
            if (e.Effects == DragDropEffects.None)
            {
                throw new InvalidOperationException("DragDropEffects needs to be set.");
            }
            object item = e.Data.GetData(ItemType);
            Point position = e.GetPosition(dropTargetPart);
            ProcessDrop(item, null, position, MatrixCellDropLocation.Center);
        }

        internal void OnDropOnCell(object sender, DragEventArgs e, MatrixCellDropLocation location)
        {
            if (dragContext == null) return;
            // Marked handled so the panel's own Drop handler does not process the same drop a
            // second time.
            e.Handled = true;
            object item = e.Data.GetData(ItemType);
            Point position = e.GetPosition(dropTargetPart);
            MatrixCell targetCell = sender as MatrixCell;
            MatrixCellDropResponse response = MatrixCellDropResponseCallback == null ? MatrixCellDropResponse.Default :
                                                                                       MatrixCellDropResponseCallback(location, item, targetCell.DataContext);
            // Clears the edge indicator on the target cell before acting on the callback's answer.
            targetCell.PreviewLocationChange = MatrixCellDropLocation.None;
            if (response == MatrixCellDropResponse.Default)
            {
                ProcessDrop(item, targetCell, position, location);
            }
            else
            {
                EndProcessDrop();
            }
        }

        internal void OnDragEnterOnCell(object sender, DragEventArgs e, MatrixCellDropLocation location)
        {
            if (dragContext == null) return;
            object item = e.Data.GetData(ItemType);
            Point position = e.GetPosition(dropTargetPart);
            MatrixCell targetCell = sender as MatrixCell;
            MatrixCellDropResponse response = MatrixCellDropResponsePreviewCallback == null ? MatrixCellDropResponse.Default :
                                                                                               MatrixCellDropResponsePreviewCallback(location, item, targetCell.DataContext);
            targetCell.PreviewLocationChange = location;
            // The shared drop preview is shown only while hovering a cell's centre; on an edge the
            // cell's own PreviewLocationChange indicator is shown instead.
            dropPreviewPart.Visibility = location == MatrixCellDropLocation.Center ? Visibility.Visible : Visibility.Collapsed;
            if (response == MatrixCellDropResponse.Default)
            {
                StartDropPreview(item, targetCell, position, location);
            }
        }

        internal void OnDragLeaveOnCell(object sender, DragEventArgs e, MatrixCellDropLocation location)
        {
            if (dragContext == null) return;
            Point position = e.GetPosition(dropTargetPart);
            object item = e.Data.GetData(ItemType);
            MatrixCell targetCell = sender as MatrixCell;
            // Undoes what OnDragEnterOnCell set on the cell and the preview part, then reverts the
            // preview movements.
            targetCell.PreviewLocationChange = MatrixCellDropLocation.None;
            dropPreviewPart.Visibility = Visibility.Visible;
            StopDropPreview(item, targetCell, position, location);
        }

        internal void OnStartDraggingCell(MatrixCell cell, Point dragOffset)
        {
            if (dragContext == null) return;

            // Stored so the drag visual keeps the point where the cell was grabbed.
            dragContext.DragOffset = dragOffset;
            if (ItemType != null)
                DragDrop.DoDragDrop(cell, cell.Content, DragDropEffects.Move);
        }

        static void OnStartDraggingFromOutside(object sender, MouseEventArgs e)
        {
            // Used for elements outside the control that carry the attached DragDropEffect; with
            // no source cell in the context, such a drop is treated as a new cell.
            if (e.LeftButton == MouseButtonState.Pressed
                && sender is FrameworkElement element
                && element.DataContext != null)
            {
                var effect = GetDragDropEffect(element);
                DragDrop.DoDragDrop(element, element.DataContext, effect);
            }
        }

        /// <summary>
        /// Turns the drop point into a target row and column, creates the dropped cell there, plans
        /// the shifts, sizes the grid, and then runs every movement.
        /// </summary>
        void ProcessDrop(object item, MatrixCell targetCell, Point panelPosition, MatrixCellDropLocation dropLocation = MatrixCellDropLocation.Center)
        {
            // Compute column and row in target matrix
            int column = (int)(panelPosition.X / ItemWidth);
            // Truncation maps a point to the cell under it: with ItemWidth 100 and ItemHeight 50,
            // position (250, 120) gives column 2 and row 2.
            int row = (int)(panelPosition.Y / ItemHeight);

            // Check if this is a new cell
            bool isNewCell = dragContext.SourceCell == null;
            // The source cell was removed from the panel at drag start but keeps its Row and
            // Column, which serve as the vacated place for a swap.
            MatrixCellLocation sourceLocation = GetCellLocation(dragContext.SourceCell);
            MatrixCellLocation targetLocation = new MatrixCellLocation(row, column);

            // Create new cell to drop
            MatrixCell droppedCell = CreateNewCell(item, targetLocation);

            // Compute cell movements to do
            List<MatrixCellMovement> movements = GetCellMovements(targetCell, droppedCell, isNewCell, sourceLocation, targetLocation, dropLocation);

            // Inform target panel about new grid size
            MatrixCellLocation gridSize = GetGridSizeAfterMove(movements);
            // The grid is enlarged to fit every movement target before the movements run, so cells
            // shifted past the current edge have a row or column to land in.
            UpdatePanelLayout(gridSize.Column, gridSize.Row);

            // Let's move all concerned cells
            movements.ForEach(movement => movement.Execute());

            EndProcessDrop();
        }

        private void EndProcessDrop()
        {
            // Drag operation is now complete
            dragContext.StopDrag();
            autoScrollHelper.Stop();
        }

        /// <summary>
        /// Uses the same location math as ProcessDrop but passes no dropped cell, so only existing
        /// cells' movements are planned; they are kept in the context so StopDropPreview can revert
        /// them.
        /// </summary>
        void StartDropPreview(object item, MatrixCell targetCell, Point panelPosition, MatrixCellDropLocation dropLocation = MatrixCellDropLocation.Center)
        {
            // Compute column and row in target matrix
            int column = (int)(panelPosition.X / ItemWidth);
            int row = (int)(panelPosition.Y / ItemHeight);

            // Check if this is a new cell
            bool isNewCell = dragContext.SourceCell == null;
            MatrixCellLocation sourceLocation = GetCellLocation(dragContext.SourceCell);
            MatrixCellLocation targetLocation = new MatrixCellLocation(row, column);

            // Compute cell movements to do
            dragContext.CurrentPreviewMovements = GetCellMovements(targetCell, null, isNewCell, sourceLocation, targetLocation, dropLocation);
            dragContext.CurrentPreviewMovements.ForEach(movement => movement.StartPreview());
        }

        void StopDropPreview(object item, MatrixCell targetCell, Point panelPosition, MatrixCellDropLocation dropLocation = MatrixCellDropLocation.Center)
        {
            // Compute column and row in target matrix
            int column = (int)(panelPosition.X / ItemWidth);
            int row = (int)(panelPosition.Y / ItemHeight);

            // Check if this is a new cell
            bool isNewCell = dragContext.SourceCell == null;
            MatrixCellLocation sourceLocation = GetCellLocation(dragContext.SourceCell);
            MatrixCellLocation targetLocation = new MatrixCellLocation(row, column);

            // Reverts each preview movement started by StartDropPreview and empties the list so
            // the next preview starts fresh.
            dragContext.CurrentPreviewMovements.ForEach(movement => movement.StopPreview());
            dragContext.CurrentPreviewMovements.Clear();
        }

        /// <summary>
        /// Returns a size, not a location: Row holds the row count and Column holds the column
        /// count.
        /// </summary>
        MatrixCellLocation GetGridSizeAfterMove(IEnumerable<MatrixCellMovement> cellMovements)
        {
            // Largest target index plus one; for example, a movement to column 4 needs 5 columns.
            // The results never fall below what the cells occupy or what fills the view.
            int columns = cellMovements.Any() ? cellMovements.Max(movement => movement.TargetLocation.Column) + 1 : 0;
            int rows = cellMovements.Any() ? cellMovements.Max(movement => movement.TargetLocation.Row) + 1 : 0;
            int finalColumns = Math.Max(columns, Math.Max(GetColumnsFromItems(), GetColumnsFromSize()));
            int finalRows = Math.Max(rows, Math.Max(GetRowsFromItems(), GetRowsFromSize()));

            return new MatrixCellLocation(finalRows, finalColumns);
        }

        /// <summary>
        /// Plans which existing cells move where for a drop at targetLocation, and appends the
        /// dropped cell's own movement when there is one.
        /// </summary>
        List<MatrixCellMovement> GetCellMovements(MatrixCell targetCell, MatrixCell droppedCell, bool isNewCell, MatrixCellLocation sourceLocation, MatrixCellLocation targetLocation, MatrixCellDropLocation dropLocation)
        {
            // Reset drop location that correspond to cell adjacent to other cell in this direction
            if (dropLocation == MatrixCellDropLocation.Right)
            {
                dropLocation = MatrixCellDropLocation.Left;
                targetLocation = targetLocation.MoveRight();
                targetCell = GetCellAt(targetLocation);
            }
            else if (dropLocation == MatrixCellDropLocation.Bottom)
            {
                dropLocation = MatrixCellDropLocation.Top;
                targetLocation = targetLocation.MoveDown();
                targetCell = GetCellAt(targetLocation);
            }
            // With no cell at the target, no existing cell moves; only the dropped cell's movement
            // may be added below.
            if (targetCell == null)
            {
                dropLocation = MatrixCellDropLocation.None; // This case is not handle, ignore other locations
            }

            List<MatrixCellMovement> movements = new List<MatrixCellMovement>();
            if (dropLocation == MatrixCellDropLocation.Center)
            {
                // A new item dropped on a centre makes the target step aside to a free neighbour,
                // tried in the order right, down, left, up.
                if (isNewCell)
                {
                    // New cell is dropped
                    MatrixCellLocation freeLocation = GetFreeNeighborLocation(targetLocation);
                    if (freeLocation == null)
                    {
                        // Get all cells in same column after target start row and move them all down
                        foreach (var c in GetContiguousCellsInColumn(targetLocation.Column, targetLocation.Row))
                        {
                            MatrixCellLocation newLocation = GetCellLocation(c).MoveDown();
                            Point positionChange = GetRelativeMovement(GetCellLocation(c), newLocation);
                            movements.Add(new MatrixCellMovement(c, newLocation, positionChange, null));
                        }
                    }
                    else
                    {
                        // Move only target to its free position
                        Point positionChange = GetRelativeMovement(GetCellLocation(targetCell), freeLocation);
                        movements.Add(new MatrixCellMovement(targetCell, freeLocation, positionChange, null));
                    }
                }
                else
                {
                    // Cell is moved so swap its place with target cell
                    Point positionChange = GetRelativeMovement(GetCellLocation(targetCell), sourceLocation);
                    movements.Add(new MatrixCellMovement(targetCell, sourceLocation, positionChange, null));
                }
            }
            else if (dropLocation == MatrixCellDropLocation.Left)
            {
                // The unbroken run of cells starting at the target shifts one column right: cells
                // at columns 3 and 4 with column 5 empty move to columns 4 and 5.
                foreach (var c in GetContiguousCellsInRow(targetLocation.Row, targetLocation.Column))
                {
                    MatrixCellLocation newLocation = GetCellLocation(c).MoveRight();
                    Point positionChange = GetRelativeMovement(GetCellLocation(c), newLocation);
                    movements.Add(new MatrixCellMovement(c, newLocation, positionChange, null));
                }
            }
            else if (dropLocation == MatrixCellDropLocation.Top)
            {
                // Same as the left-edge case, but the unbroken run in the target's column shifts
                // down one row.
                foreach (var c in GetContiguousCellsInColumn(targetLocation.Column, targetLocation.Row))
                {
                    MatrixCellLocation newLocation = GetCellLocation(c).MoveDown();
                    Point positionChange = GetRelativeMovement(GetCellLocation(c), newLocation);
                    movements.Add(new MatrixCellMovement(c, newLocation, positionChange, null));
                }
            }
            // Never true for previews, which pass no dropped cell; a drop also adds this only when
            // the drag context reports that it is ready.
            if (droppedCell != null && dragContext?.IsReady == true)
                movements.Add(GetDroppedCellMovement(droppedCell, targetLocation));

            return movements;
        }

        /// <summary>
        /// The cell is placed at its final location at once, with Translation set so that it
        /// appears where the drag visual is; for example, a visual at (230, 110) over a target at
        /// (200, 100) gives a translation of (30, 10).
        /// </summary>
        MatrixCellMovement GetDroppedCellMovement(MatrixCell droppedCell, MatrixCellLocation targetLocation)
        {
            // Visual is source of the move
            Point visualPosition = dragContext.CurrentDragVisualPosition;
            Point targetPosition = GetPointFromCellLocation(targetLocation);
            droppedCell.Translation.X = visualPosition.X - targetPosition.X;
            droppedCell.Translation.Y = visualPosition.Y - targetPosition.Y;
            SetCellLocation(droppedCell, targetLocation);
            Point relativeMovement = new Point(0, 0);

            // Carries zero relative movement and the completion callback, which runs once this
            // cell's move finishes.
            return new MatrixCellMovement(droppedCell, targetLocation, relativeMovement, MoveCellsCompleted);
        }

        void MoveCellsCompleted(MatrixCell droppedCell)
        {
            droppedCell.BringIntoView();
            // Runs at Background priority, after the current movement and layout work; the new
            // configuration then goes through OnCurrentConfigurationChanged, which can rebuild all
            // cells from it.
            Dispatcher.BeginInvoke(new Action(() => { UpdateMatrixConfiguration(); }), System.Windows.Threading.DispatcherPriority.Background, null);
        }

        MatrixCellLocation GetFreeNeighborLocation(MatrixCellLocation centerLocation)
        {
            MatrixCell leftCell = GetCellAt(centerLocation.MoveLeft());
            MatrixCell topCell = GetCellAt(centerLocation.MoveUp());
            MatrixCell rightCell = GetCellAt(centerLocation.MoveRight());
            MatrixCell bottomCell = GetCellAt(centerLocation.MoveDown());

            // First free side wins, checked in the order right, down, left, up; null means all
            // four neighbours are occupied.
            return rightCell == null ? centerLocation.MoveRight() :
                   bottomCell == null ? centerLocation.MoveDown() :
                   leftCell == null ? centerLocation.MoveLeft() :
                   topCell == null ? centerLocation.MoveUp() : null;
        }

        MatrixCell CreateNewCell(object dataObject, MatrixCellLocation location)
        {
            // We need a cell to hold dropped element
            MatrixCell cell = new MatrixCell(this)
            {
                Style = ItemContainerStyle,
                ContentTemplate = ItemTemplate,
                Content = dataObject,
                DataContext = dataObject,
            };
            SetCellLocation(cell, location);
            // Without a panel the cell is built but not shown, and the event below is still
            // raised.
            itemsPanelPart?.Children?.Add(cell);
            NewItemDropped?.Invoke(this, new MatrixControlItemDroppedEventArgs(dataObject));

            return cell;
        }

        void UpdateMatrixConfiguration()
        {
            List<MatrixCell> cells = GetCells();
            if (!cells.Any())
            {
                // With no cells left, an empty 0 × 0 configuration is stored.
                CurrentConfiguration = new MatrixConfiguration(new object[0, 0]);
                return;
            }
            int columns = GetColumnsFromItems();
            int rows = GetRowsFromItems();
            // Sized by the highest occupied row and column plus one; positions without a cell stay
            // null. Cells at (0, 0) and (2, 1) give a 3 × 2 array with four nulls.
            object[,] items = new object[rows, columns];
            foreach (MatrixCell cell in cells)
            {
                // If two cells share a location, the one later in the panel's children overwrites
                // the earlier one.
                items[cell.Row, cell.Column] = cell.Content;
            }
            CurrentConfiguration = new MatrixConfiguration(items);
        }

        void BuildCellsFromMatrixConfiguration(MatrixConfiguration configuration)
        {
            // All existing cells are discarded first; null array entries are skipped, so gaps in
            // the configuration stay empty.
            itemsPanelPart?.Children?.Clear();
            for (int column = 0; column < configuration.Columns; column++)
            {
                for (int row = 0; row < configuration.Rows; row++)
                {
                    var item = configuration.Items[row, column];
                    if (item == null)
                        continue;
                    CreateNewCell(item, new MatrixCellLocation(row, column));
                }
            }
        }

        /// <summary>
        /// ProcessDrop passes explicit counts so the grid fits the planned movements; otherwise the
        /// grid covers the larger of what fills the view and what the cells occupy.
        /// </summary>
        void UpdatePanelLayout(int? overrideColumns = null, int? overrideRows = null)
        {
            if (itemsPanelPart == null) return;
            // A zero cell size would make the size-based counts divide by zero, so layout waits
            // until both sizes are set.
            if (!IsItemAutoSize && (ItemWidth == 0 || ItemHeight == 0)) return;

            // Example: ActualWidth 600 with a 3-column configuration gives ItemWidth 200; before
            // the control has a size, or with an empty configuration, a size comes out 0 and
            // layout stops.
            if (IsItemAutoSize)
            {
                // Compute item size
                int rows = CurrentConfiguration?.Rows ?? 0;
                int columns = CurrentConfiguration?.Columns ?? 0;
                ItemWidth = columns == 0 ? 0 : ActualWidth / columns;
                ItemHeight = rows == 0 ? 0 : ActualHeight / rows;

                if (double.IsNaN(ItemWidth) || double.IsNaN(ItemHeight) || ItemWidth == 0 || ItemHeight == 0) return;
            }

            // Example: ActualWidth 450 and ItemWidth 100 give 5 columns from the view; a cell in
            // column 6 raises that to 7, and the panel becomes 700 wide.
            int finalRows = overrideRows.HasValue ? overrideRows.Value : Math.Max(GetRowsFromSize(), GetRowsFromItems());
            int finalColumns = overrideColumns.HasValue ? overrideColumns.Value : Math.Max(GetColumnsFromSize(), GetColumnsFromItems());

            // Adjust grid to contains all cells
            itemsPanelPart.RowDefinitions.Clear();
            itemsPanelPart.ColumnDefinitions.Clear();
            for (int column = 0; column < finalColumns; column++)
            {
                itemsPanelPart.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(ItemWidth) });
            }
            for (int row = 0; row < finalRows; row++)
            {
                itemsPanelPart.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(ItemHeight) });
            }
            itemsPanelPart.Width = ItemWidth * finalColumns;
            itemsPanelPart.Height = ItemHeight * finalRows;

            // Forces layout now, so the new rows and columns are in place before the caller goes
            // on, for example before ProcessDrop runs its movements.
            UpdateLayout();
        }

        Point GetPointFromCellLocation(MatrixCellLocation location)
        {
            // Top-left pixel of a cell: (row 2, column 3) with 100 × 50 cells is (300, 100).
            return new Point(location.Column * ItemWidth, location.Row * ItemHeight);
        }

        Point GetRelativeMovement(MatrixCellLocation sourceLocation, MatrixCellLocation targetLocation)
        {
            Point startPoint = GetPointFromCellLocation(sourceLocation);
            Point endPoint = GetPointFromCellLocation(targetLocation);

            // Pixel offset between two cells: moving from column 0 to column 1 with ItemWidth 100
            // gives (100, 0).
            return new Point(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
        }

        MatrixCell GetCellAt(int column, int row)
        {
            // Scans all panel children each time; the first cell at that position wins.
            return GetCells().FirstOrDefault(cell => cell.Column == column && cell.Row == row);
        }

        MatrixCell GetCellAt(MatrixCellLocation location)
        {
            return GetCellAt(location.Column, location.Row);
        }

        List<MatrixCell> GetContiguousCellsInColumn(int column, int startRow = 0)
        {
            // The count keeps start plus count within int range; evaluation is lazy and TakeWhile
            // stops at the first empty row, so only the unbroken run is collected. Starting at row
            // 2 with cells at rows 2 and 3 only returns those two.
            return Enumerable.Range(startRow, Int32.MaxValue - startRow - 1)
                             .Select(i => GetCellAt(column, i))
                             .TakeWhile(c => c != null)
                             .ToList();
        }

        List<MatrixCell> GetContiguousCellsInRow(int row, int startColumn = 0)
        {
            // Same as the column version, walking right along the row until the first empty
            // column.
            return Enumerable.Range(startColumn, Int32.MaxValue - startColumn - 1)
                             .Select(i => GetCellAt(i, row))
                             .TakeWhile(c => c != null)
                             .ToList();
        }

        List<MatrixCell> GetCells()
        {
            // A snapshot of the panel's MatrixCell children; the panel must exist.
            return itemsPanelPart.Children.OfType<MatrixCell>().ToList();
        }

        MatrixCellLocation GetCellLocation(MatrixCell cell)
        {
            // Null stands for "no source cell", the case of an item dragged in from outside.
            return cell == null ? null : new MatrixCellLocation(cell.Row, cell.Column);
        }

        void SetCellLocation(MatrixCell cell, MatrixCellLocation location)
        {
            cell.Column = location.Column;
            cell.Row = location.Row;
        }

        MatrixCell GetCellFromItem(object item)
        {
            // Matches by reference equality on Content, so an equal but distinct object is not
            // found.
            return GetCells().FirstOrDefault(c => c.Content == item);
        }

        int GetRowsFromSize()
        {
            // Ceiling counts a partly visible row: ActualHeight 130 with ItemHeight 50 gives 3.
            return (int)Math.Ceiling(ActualHeight / ItemHeight);
        }

        int GetColumnsFromSize()
        {
            return (int)Math.Ceiling(ActualWidth / ItemWidth);
        }

        int GetRowsFromItems()
        {
            var cells = GetCells();
            // Highest occupied index plus one, so gaps count toward the size; no cells gives 0.
            return cells.Any() ? cells.Max(cell => cell.Row) + 1 : 0;
        }

        int GetColumnsFromItems()
        {
            var cells = GetCells();
            return cells.Any() ? cells.Max(cell => cell.Column) + 1 : 0;
        }
    }
}
