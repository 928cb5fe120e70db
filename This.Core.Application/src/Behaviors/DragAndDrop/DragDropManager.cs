/*
 * Turns framework elements into drag sources and drop targets through attached properties. Setting
 * AllowDrag hooks a shared mouse-down handler that records a candidate element and its start
 * point. A preview mouse move on that candidate starts DragDrop.DoDragDrop once the system minimum
 * drag distance is passed, sending a DropContext inside a DataObject. Setting DropHandler hooks
 * the drag enter, over, leave and drop events; these read the DropContext back, let an optional UI
 * drop handler add position details, pass the context to the IDropTargetHandler and record the
 * result in DropIdentifier. The candidate lives in static fields, so one gesture is tracked at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace This.Behaviors.DragAndDrop
{

	public static class DragDropManager
	{
		/// <summary>
		/// Set on mouse down, relative to the candidate element, so the move handler can measure
		/// distance in the same coordinate space.
		/// </summary>
		private static Point dragStartPoint;
		/// <summary>
		/// Non-null from mouse down until button up or the start of a drag; while it is set, later
		/// mouse-down invocations are ignored.
		/// </summary>
		private static FrameworkElement dragElementCandidate;
		/// <summary>
		/// Holds the source element during the drag, because CancelDrag clears the candidate before
		/// DoDragDrop is called.
		/// </summary>
		private static FrameworkElement dragElement;

		// The mouse down handler is the same for all objects. This somewhat reduces the
		// memory requirement because each target object doesn't need its own instance of an
		// event handler delegate.
		private static readonly MouseButtonEventHandler onElementMouseLeftButtonDownEventHandler;

		/// <summary>
		/// The payload for the default path, which CreateDefaultDragContext wraps when no
		/// UIDragHandler is attached.
		/// </summary>
		public static readonly DependencyProperty DragDataProperty =
			DependencyProperty.RegisterAttached("DragData", typeof(object), typeof(DragDropManager));

		/// <summary>
		/// Written by the drop-target handlers: the DragTargetType when the handler accepts Move or
		/// Copy, None when it does not, and null after leave or drop.
		/// </summary>
		public static readonly DependencyProperty DropIdentifierProperty =
			DependencyProperty.RegisterAttached("DropIdentifier", typeof(object), typeof(DragDropManager));

		/// <summary>
		/// Its default is false; OnAllowDragChanged adds or removes the shared mouse-down handler
		/// as the value changes.
		/// </summary>
		public static readonly DependencyProperty AllowDragProperty =
			DependencyProperty.RegisterAttached("AllowDrag", typeof(bool), typeof(DragDropManager),
				new PropertyMetadata(new PropertyChangedCallback(OnAllowDragChanged)));

		/// <summary>
		/// Any non-null value makes the element a drop target; OnDropHandlerChanged wires the drag
		/// events.
		/// </summary>
		public static readonly DependencyProperty DropHandlerProperty =
			DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTargetHandler), typeof(DragDropManager),
				new PropertyMetadata(new PropertyChangedCallback(OnDropHandlerChanged)));

		/// <summary>
		/// Optional; it is only consulted on elements that also have a DropHandler.
		/// </summary>
		public static readonly DependencyProperty UIDropHandlerProperty =
			DependencyProperty.RegisterAttached("UIDropHandler", typeof(IUIElementDropHandler), typeof(DragDropManager));

		/// <summary>
		/// When set, this handler builds the DropContext instead of the DragData default path.
		/// </summary>
		public static readonly DependencyProperty UIDragHandlerProperty =
			DependencyProperty.RegisterAttached("UIDragHandler", typeof(IUIElementDragHandler), typeof(DragDropManager));

		/// <summary>
		/// Defaults to false; GetAncestorsAllowAutoExpand looks for it on an element and its visual
		/// ancestors.
		/// </summary>
		public static readonly DependencyProperty AllowAutoExpandProperty =
			DependencyProperty.RegisterAttached("AllowAutoExpand", typeof(bool), typeof(DragDropManager), new FrameworkPropertyMetadata(false));


		/// <summary>
		/// A single delegate instance is created once, so RemoveHandler receives the same instance
		/// that AddHandler registered.
		/// </summary>
		static DragDropManager()
		{
			onElementMouseLeftButtonDownEventHandler = OnElementMouseLeftButtonDown;
		}

		public static object GetDragData(FrameworkElement target)
		{
			return target.GetValue(DragDataProperty);
		}

		public static void SetDragData(FrameworkElement target, object dragData)
		{
			target.SetValue(DragDataProperty, dragData);
		}

		public static bool GetAllowDrag(FrameworkElement target)
		{
			return (bool)target.GetValue(AllowDragProperty);
		}

		public static void SetAllowDrag(FrameworkElement target, bool allowDrag)
		{
			target.SetValue(AllowDragProperty, allowDrag);
		}

		/// <summary>
		/// Accepts only FrameworkElement targets and throws otherwise. The handler is removed only
		/// when the old value was true, so it is never removed without having been added.
		/// </summary>
		private static void OnAllowDragChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			var targetElement = target as FrameworkElement;
			if (targetElement == null)
			{
				throw new InvalidOperationException(
					"DragDropManager.AllowDrag kann nur auf Elemente vom Typ FrameworkElement angewendet werden.");
			}

			if (e.OldValue is bool && (bool)e.OldValue)
			{
				targetElement.RemoveHandler(UIElement.MouseLeftButtonDownEvent, onElementMouseLeftButtonDownEventHandler);
			}

			if (e.NewValue is bool && (bool)e.NewValue)
			{
				// The event handler is passed in as handledEventsToo. That means that the handler is always called,
				// even if the event was handled before by someone else.
				// This is necessary in this case because the MouseLeftButtonDown event does not bubble up in its
				// original location. Therefore, the event handler is invoked twice for the OriginalSource (once for
				// the target and once for the drag source).
				//
				// In our event handler the event args will be ignored for the second invocation.
				targetElement.AddHandler(UIElement.MouseLeftButtonDownEvent, onElementMouseLeftButtonDownEventHandler, true);
			}
		}

		/// <summary>
		/// The first invocation in a gesture claims the sender as the candidate. Because the event
		/// bubbles from the source upward, the innermost drag-enabled element wins when drag
		/// sources are nested.
		/// </summary>
		private static void OnElementMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (dragElementCandidate != null)
			{
				// Second invocation. Inore, because dragElementCandidate is already assigned.
				return;
			}

			var mouseDownElement = (FrameworkElement)sender;

			dragElementCandidate = mouseDownElement;
			dragStartPoint = e.GetPosition(dragElementCandidate);

			// These handlers stay on the candidate only for this gesture; CancelDrag detaches
			// them.
			dragElementCandidate.PreviewMouseMove += OnDragCandidatePreviewMouseMove;
			dragElementCandidate.PreviewMouseLeftButtonUp += OnDragCandidatePreviewMouseLeftButtonUp;
			dragElementCandidate.MouseLeave += OnDragCandidateMouseLeave;
		}
		
		/// <summary>
		/// Detaches the three gesture handlers, releases mouse capture and clears the candidate so
		/// the next mouse down is accepted. It does nothing when no gesture is pending.
		/// </summary>
		private static void CancelDrag()
		{
			if (dragElementCandidate == null)
			{
				return;
			}

			dragElementCandidate.PreviewMouseMove -= OnDragCandidatePreviewMouseMove;
			dragElementCandidate.PreviewMouseLeftButtonUp -= OnDragCandidatePreviewMouseLeftButtonUp;
			dragElementCandidate.MouseLeave -= OnDragCandidateMouseLeave;

			dragElementCandidate.ReleaseMouseCapture();
			dragElementCandidate = null;
		}

		/// <summary>
		/// Captures the mouse when the pointer leaves the candidate, so move and button-up events
		/// keep reaching it. A fast drag past the edge can still reach the threshold, and a release
		/// outside the element still ends the gesture.
		/// </summary>
		private static void OnDragCandidateMouseLeave(object sender, MouseEventArgs e)
		{
			if (sender != dragElementCandidate)
			{
				throw new InvalidOperationException();
			}

			if (!dragElementCandidate.IsMouseCaptured)
			{
				dragElementCandidate.CaptureMouse();
			}
		}

		/// <summary>
		/// Releasing the button before the threshold is reached ends the gesture without a drag.
		/// </summary>
		private static void OnDragCandidatePreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (sender != dragElementCandidate)
			{
				throw new InvalidOperationException();
			}

			CancelDrag();
		}

		/// <summary>
		/// A drag starts once either axis reaches the system minimum. For example, with a
		/// horizontal minimum of 4 and a start at (10,10), a move to (14,11) starts a drag because
		/// 4 &gt;= 4.
		/// </summary>
		private static void OnDragCandidatePreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (sender != dragElementCandidate)
			{
				throw new InvalidOperationException();
			}

			Point position = e.GetPosition(dragElementCandidate);

			if (Math.Abs(position.X - dragStartPoint.X) >= SystemParameters.MinimumHorizontalDragDistance ||
				Math.Abs(position.Y - dragStartPoint.Y) >= SystemParameters.MinimumVerticalDragDistance)
			{
				// Drag distance reached. Drag something!
				dragElement = dragElementCandidate;
				// Detaches the gesture handlers and releases capture before the blocking
				// DoDragDrop call, so they don't run during the drag.
				CancelDrag();

				var uiDragHandler = GetUIDragHandler(dragElement);

				if (uiDragHandler != null)
				{
					// When the handler returns null, a default context with null data and All
					// effects is used.
					var context = uiDragHandler.GetDragData(dragElement, e) ?? CreateDefaultDragContext(null);

					// IsCanceled lets the drag handler stop the drag before it starts.
					if (context.IsCanceled)
					{
						return;
					}

					// The DropContext type is the data format key that OnDropTargetDragOver and
					// OnDrop use to read the context back.
					var data = new DataObject(typeof(DropContext), context);

					// Blocks until the drop or cancel; the allowed effects come from the handler's
					// context.
					var results = DragDrop.DoDragDrop(dragElement, data, context.Effects);

					// A result of None means no target accepted the drop; a handler that also
					// implements IUIElementDragCancelHandler is told about this.
					if (results == DragDropEffects.None)
					{
						var dragCancelHandler = uiDragHandler as IUIElementDragCancelHandler;
						dragCancelHandler?.CancelDragDrop(dragElement, context);
					}
				}
				else
				{
					// Default path: the DragData payload with all effects allowed; the drag result
					// is not checked.
					var dragData = GetDragData(dragElement);
					var context = CreateDefaultDragContext(dragData);

					var data = new DataObject(typeof(DropContext), context);

					DragDrop.DoDragDrop(dragElement, data, DragDropEffects.All);
				}

				dragElement = null;
			}
		}

		public static IDropTargetHandler GetDropHandler(FrameworkElement target)
		{
			return (IDropTargetHandler)target.GetValue(DropHandlerProperty);
		}

		public static void SetDropHandler(FrameworkElement target, IDropTargetHandler dropHandler)
		{
			target.SetValue(DropHandlerProperty, dropHandler);
		}

		public static IUIElementDropHandler GetUIDropHandler(FrameworkElement target)
		{
			return (IUIElementDropHandler)target.GetValue(UIDropHandlerProperty);
		}

		public static void SetUIDropHandler(FrameworkElement target, IUIElementDropHandler dropHandler)
		{
			target.SetValue(UIDropHandlerProperty, dropHandler);
		}

		/// <summary>
		/// Accepts only FrameworkElement targets. When one non-null handler replaces another, the
		/// events are unsubscribed first, so each is attached once.
		/// </summary>
		private static void OnDropHandlerChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			var targetElement = target as FrameworkElement;
			if (targetElement == null)
			{
				throw new InvalidOperationException(
					"DragDropManager.DropHandler kann nur auf Elemente vom Typ FrameworkElement angewendet werden.");
			}

			if (e.OldValue != null)
			{
				targetElement.DragEnter -= OnDropTargetDragEnter;
				targetElement.DragOver -= OnDropTargetDragOver;
				targetElement.DragLeave -= OnDropTargetDragLeave;
				targetElement.Drop -= OnDrop;
			}

			if (e.NewValue != null)
			{
				targetElement.AllowDrop = true;

				targetElement.DragEnter += OnDropTargetDragEnter;
				targetElement.DragOver += OnDropTargetDragOver;
				targetElement.DragLeave += OnDropTargetDragLeave;
				targetElement.Drop += OnDrop;
			}
		}

		/// <summary>
		/// Runs the DragOver logic so that the effects and DropIdentifier are set as soon as the
		/// pointer enters.
		/// </summary>
		private static void OnDropTargetDragEnter(object sender, DragEventArgs e)
		{
			OnDropTargetDragOver(sender, e);
			e.Handled = true;
		}

		/// <summary>
		/// Clears DropIdentifier when the pointer leaves the target.
		/// </summary>
		private static void OnDropTargetDragLeave(object sender, DragEventArgs e)
		{
			var dropElement = (FrameworkElement)sender;

			SetDropIdentifier(dropElement, null);

			e.Handled = true;
		}

		/// <summary>
		/// Clears DropIdentifier, lets the UI handler fill the context with finalDrop true, then
		/// calls Drop. Without a DropHandler the event is left unhandled. Drop can receive null
		/// when the data carries no DropContext; the UI handler is skipped in that case.
		/// </summary>
		private static void OnDrop(object sender, DragEventArgs e)
		{
			var dropElement = (FrameworkElement)sender;
			SetDropIdentifier(dropElement, null);

			var dropHandler = GetDropHandler(dropElement);
			var uiDropHandler = GetUIDropHandler(dropElement);

			if (dropHandler == null)
			{
				return;
			}

			var dropContext = e.Data.GetData(typeof(DropContext)) as DropContext;

			if(uiDropHandler != null && dropContext != null)
			{
				uiDropHandler.FillContext(dropElement, e, dropContext, true);
			}

			dropHandler.Drop(dropContext);

			dropElement.Focus();

			e.Handled = true;
		}

		/// <summary>
		/// TargetData defaults to the element's DataContext; the UI handler may overwrite it before
		/// DragOver runs. DropIdentifier gets the DragTarget only when Effects is exactly Move or
		/// exactly Copy. A default context left at All, for example, shows None, although e.Effects
		/// still becomes All.
		/// </summary>
		private static void OnDropTargetDragOver(object sender, DragEventArgs e)
		{
			FrameworkElement dropElement = (FrameworkElement)sender;

			var dropHandler = GetDropHandler(dropElement);

			// Without a DropHandler the event is left unhandled.
			if (dropHandler == null)
			{
				return;
			}

			var uiDropHandler = GetUIDropHandler(dropElement);

			DropContext dropContext = e.Data.GetData(typeof(DropContext)) as DropContext;
			
			if (dropContext != null)
			{
				dropContext.TargetData = dropElement.DataContext;

				if (uiDropHandler != null)
				{
					uiDropHandler.FillContext(dropElement, e, dropContext, false);
				}

				dropHandler.DragOver(dropContext);

				if (dropContext.Effects == DragDropEffects.Move || dropContext.Effects == DragDropEffects.Copy)
					SetDropIdentifier(dropElement, dropContext.DragTarget);
				else
					SetDropIdentifier(dropElement, DragTargetType.None);

				e.Effects = dropContext.Effects;
			}

			// The event is marked handled even when the data carries no DropContext; e.Effects is
			// then left unchanged.
			e.Handled = true;
		}


		public static IUIElementDragHandler GetUIDragHandler(FrameworkElement target)
		{
			return (IUIElementDragHandler)target.GetValue(UIDragHandlerProperty);
		}

		public static void SetUIDragHandler(FrameworkElement target, IUIElementDragHandler iuiElementDragHandler)
		{
			target.SetValue(UIDragHandlerProperty, iuiElementDragHandler);
		}

		/// <summary>
		/// Builds a context with one source entry holding dragData, which may be null, all effects
		/// allowed, and IsCanceled false.
		/// </summary>
		public static DropContext CreateDefaultDragContext(object dragData)
		{
			DropContext context = new DropContext();
			context.SourceData = new List<DropContextSource>() { new DropContextSource() { Data = dragData } };
			context.Effects = DragDropEffects.All;

			return context;
		}

		public static object GetDropIdentifier(FrameworkElement target)
		{
			return target.GetValue(DropIdentifierProperty);
		}

		public static void SetDropIdentifier(FrameworkElement target, object dropIdentifier)
		{
			target.SetValue(DropIdentifierProperty, dropIdentifier);
		}

		public static bool GetAllowAutoExpand(DependencyObject obj)
		{
			return (bool)obj.GetValue(AllowAutoExpandProperty);
		}

		public static void SetAllowAutoExpand(DependencyObject obj, bool value)
		{
			obj.SetValue(AllowAutoExpandProperty, value);
		}

		/// <summary>
		/// Walks visual parents until it finds AllowAutoExpand set to true. It returns false at the
		/// root or at an item that is neither Visual nor Visual3D, because
		/// VisualTreeHelper.GetParent only accepts those types.
		/// </summary>
		internal static bool GetAncestorsAllowAutoExpand(DependencyObject item)
		{
			if (item == null) return false;
			if (GetAllowAutoExpand(item)) return true;
			if (!(item is Visual) && !(item is System.Windows.Media.Media3D.Visual3D)) return false;
			return GetAncestorsAllowAutoExpand(VisualTreeHelper.GetParent(item));
		}
	}
}
