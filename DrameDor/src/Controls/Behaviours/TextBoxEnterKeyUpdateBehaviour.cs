/*
 * Adds two TextBox helpers. The behaviour, once attached, moves focus to the next element when
 * Enter is pressed. The static attached property SelectAllTextOnFocus works on any TextBox without
 * the behaviour: it selects all text when the box gains focus. It also turns the click that would
 * give focus into a plain focus request, so that click does not immediately replace the selection
 * with a caret.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace DrameDor.Controls.Behaviours {
    public class TextBoxEnterKeyUpdateBehaviour : Behavior<TextBox> {
        public static readonly DependencyProperty SelectAllTextOnFocusProperty = DependencyProperty.RegisterAttached(
            "SelectAllTextOnFocus", typeof(bool), typeof(Behavior<TextBox>), new UIPropertyMetadata(false,
                OnSelectAllTextOnFocusChanged));

        public static bool GetSelectAllTextOnFocus(TextBox textBox) {
            return (bool)textBox.GetValue(SelectAllTextOnFocusProperty);
        }

        public static void SetSelectAllTextOnFocus(
            TextBox textBox,
            bool value) {
            textBox.SetValue(SelectAllTextOnFocusProperty, value);
        }

        protected override void OnAttached() {
            // Base setup and the key handler run only when there is an associated TextBox.
            if (this.AssociatedObject != null) {
                base.OnAttached();
                this.AssociatedObject.KeyDown += this.AssociatedObject_KeyDown;
            }
        }

        protected override void OnDetaching() {
            if (this.AssociatedObject != null) {
                this.AssociatedObject.KeyDown -= this.AssociatedObject_KeyDown;
                base.OnDetaching();
            }
        }

        private static void OnSelectAllTextOnFocusChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            if (!(d is TextBox textBox)) return;
            if (!(e.NewValue is bool)) return;
            // True subscribes both handlers and false removes them. The callback runs only on a
            // real change of value, so a repeated true does not subscribe them twice.
            if ((bool)e.NewValue) {
                textBox.GotFocus += SelectAll;
                textBox.PreviewMouseDown += IgnoreMouseButton;
            }
            else {
                textBox.GotFocus -= SelectAll;
                textBox.PreviewMouseDown -= IgnoreMouseButton;
            }
        }

        private static void SelectAll(
            object sender,
            System.Windows.RoutedEventArgs e) {
            // OriginalSource is checked, so selection happens only when focus lands on the TextBox
            // itself.
            if (!(e.OriginalSource is TextBox textBox)) return;
            textBox.SelectAll();
        }

        private static void IgnoreMouseButton(
            object sender,
            MouseButtonEventArgs e) {
            if (!(sender is TextBox textBox)) return;
            // An editable box that already has focus gets the click as normal, so the mouse can
            // place the caret. Otherwise the click is swallowed and Focus raises GotFocus, which
            // selects all. A read-only box swallows every click.
            if (!textBox.IsReadOnly && textBox.IsKeyboardFocusWithin) return;
            e.Handled = true;
            textBox.Focus();
        }

        /// <summary>
        /// Moving focus away makes the TextBox lose focus. By default the Text binding updates its
        /// source on LostFocus, so Enter commits the typed value. The key event is not marked
        /// handled.
        /// </summary>
        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e) {
            if (sender is TextBox textBox) {
                if (e.Key == Key.Enter) {
                    if (e.Key == Key.Enter) {
                        // Force update of data sources before loss of focus
                        textBox.MoveFocus(
                            new TraversalRequest(
                                FocusNavigationDirection.Next));
                    }
                }
            }
        }
    }
}
