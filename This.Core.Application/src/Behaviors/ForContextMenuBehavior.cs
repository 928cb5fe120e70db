/*
 * Marks every right-button press on the attached element as handled in the preview phase, and
 * first gives the element keyboard focus when SetFocusToItem is true. The handler is hooked in
 * OnAttached and removed in OnDetaching, so the element keeps no reference to the behavior after
 * detach.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace This.Behaviors
{
    public class ForContextMenuBehavior : Behavior<FrameworkElement>
    {
        public bool SetFocusToItem { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();

            if(AssociatedObject != null)
            {
                AssociatedObject.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
            }
        }

        protected override void OnDetaching()
        {
            if(AssociatedObject != null)
            {
                AssociatedObject.PreviewMouseRightButtonDown -= OnPreviewMouseRightButtonDown;
            }

            base.OnDetaching();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = AssociatedObject;
            if(SetFocusToItem && element != null)
            {
                element.Focus();
            }

            // Once the preview event is handled, the bubbling MouseRightButtonDown that follows is
            // also marked handled, so handlers that skip handled events don't run.
            e.Handled = true;
        }
    }
}
