/*
 * Makes a PasswordBox's password bindable through the behavior's Password dependency property,
 * copying the value in both directions. A change from the binding reaches the box through the
 * static callback and the overridable OnPasswordChanged. Typing in the box writes back to Password
 * through the PasswordChanged handler hooked in OnAttached.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace This.Behaviors
{
    public class PasswordBindingBehavior: Behavior<PasswordBox>
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PasswordBindingBehavior),
                                        new UIPropertyMetadata(null, OnPasswordChanged));

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        protected virtual void OnPasswordChanged(string newValue, string oldValue)
        {
            // The inequality check ends the round trip. Typing sets Password, this method then
            // finds the box already holds that text, and it skips the assignment, so no second
            // PasswordChanged follows.
            if (AssociatedObject != null && AssociatedObject.Password != newValue)
                AssociatedObject.Password = newValue;
        }

        private static void OnPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var behavior = sender as PasswordBindingBehavior;
            behavior?.OnPasswordChanged((string) e.NewValue, (string) e.OldValue);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
            {
                // The box is overwritten with the current Password before the handler is hooked,
                // so the PasswordChanged raised by this assignment is not written back.
                AssociatedObject.Password = Password;
                AssociatedObject.PasswordChanged += OnPasswordBoxValueChanged;
            }
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
                AssociatedObject.PasswordChanged -= OnPasswordBoxValueChanged;

            base.OnDetaching();
        }

        private void OnPasswordBoxValueChanged(object sender, RoutedEventArgs e)
        {
            Password = AssociatedObject.Password;
        }
    }
}
