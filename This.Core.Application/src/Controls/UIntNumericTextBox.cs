/*
 * TextBox for an optional unsigned integer, whose value lives in NumericValue and whose text is
 * only its display form. Each text change marks the box dirty; the text is parsed back, clamped to
 * MinValue..MaxValue, and written to NumericValue on Enter, on focus loss, on a drop, or on every
 * change when UpdateOnTextChanged is set, after which the text is rewritten from the value. The
 * IncrementUp and IncrementDown routed commands step the value by Increment, stopping at 0 and
 * uint.MaxValue before clamping. Typed input keeps only digits, and pasted or dropped text must
 * parse as a uint.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace This.Controls
{
    public class UIntNumericTextBox : TextBox
    {
        private const int maxDecimalPlaces = 8;

        /// <summary>
        /// Step used by both increment commands; defaults to 1.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(uint), typeof(UIntNumericTextBox), new FrameworkPropertyMetadata((uint)1));

        /// <summary>
        /// Binds two-way by default, so a markup binding writes back without naming a Mode; the
        /// change callback rewrites the text.
        /// </summary>
        public static readonly DependencyProperty NumericValueProperty = DependencyProperty.Register("NumericValue", typeof(uint?), typeof(UIntNumericTextBox), new FrameworkPropertyMetadata(default(uint?), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnNumericValueChanged));

        /// <summary>
        /// Value taken when the text is empty or cannot be parsed; the null default makes blank
        /// text mean no value.
        /// </summary>
        public static readonly DependencyProperty EmptyValueProperty = DependencyProperty.Register("EmptyValue", typeof(uint?), typeof(UIntNumericTextBox), new FrameworkPropertyMetadata(default(uint?), OnEmptyValueChanged));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(uint), typeof(UIntNumericTextBox), new FrameworkPropertyMetadata((uint)0));

        /// <summary>
        /// The defaults 0 and uint.MaxValue leave the full uint range open.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(uint), typeof(UIntNumericTextBox), new FrameworkPropertyMetadata(uint.MaxValue));

        public static readonly RoutedCommand IncrementUp = new RoutedCommand("IncrementUp", typeof(UIntNumericTextBox));
        public static readonly RoutedCommand IncrementDown = new RoutedCommand("IncrementDown", typeof(UIntNumericTextBox));

        public event EventHandler ValueChanged;

        static UIntNumericTextBox()
        {
            // Makes a theme style keyed on this type apply instead of the plain TextBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UIntNumericTextBox), new FrameworkPropertyMetadata(typeof(UIntNumericTextBox)));

            // One class-level paste handler serves every instance.
            EventManager.RegisterClassHandler(typeof(UIntNumericTextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPasting));
        }

        public UIntNumericTextBox()
        {
            // Renders the initial value once the control is loaded.
            Loaded += OnLoaded;

            CommandBindings.Add(new CommandBinding(IncrementUp, IncrementUpExecuted, IncrementUpCanExecute));
            CommandBindings.Add(new CommandBinding(IncrementDown, IncrementDownExecuted, IncrementDownCanExecute));
        }

        /// <summary>
        /// Set on every text change, including changes made by UpdateTextFromNumericValue;
        /// UpdateNumericValueFromText does nothing while it is false.
        /// </summary>
        private bool isDirty;

        public static readonly DependencyProperty UpdateOnTextChangedProperty =
                    DependencyProperty.Register("UpdateOnTextChanged", typeof(bool), typeof(UIntNumericTextBox),
                    new UIPropertyMetadata(false, OnUpdateOnTextChangedChanged));

        public bool UpdateOnTextChanged
        {
            get { return (bool)GetValue(UpdateOnTextChangedProperty); }
            set { SetValue(UpdateOnTextChangedProperty, value); }
        }

        /// <summary>
        /// Empty hook for subclasses, called from the static callback below.
        /// </summary>
        protected virtual void OnUpdateOnTextChangedChanged(bool newValue, bool oldValue)
        {
        }

        private static void OnUpdateOnTextChangedChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var target = sender as UIntNumericTextBox;
            if (target != null)
                target.OnUpdateOnTextChangedChanged((bool)e.NewValue, (bool)e.OldValue);
        }

        public uint MaxValue
        {
            get { return (uint)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public uint MinValue
        {
            get { return (uint)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public uint? EmptyValue
        {
            get { return (uint?)GetValue(EmptyValueProperty); }
            set { SetValue(EmptyValueProperty, value); }
        }

        public uint? NumericValue
        {
            get { return (uint?)GetValue(NumericValueProperty); }
            set { SetValue(NumericValueProperty, value); }
        }

        public uint Increment
        {
            get { return (uint)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Valid text is pasted as-is at the caret, so the combined text is checked only at the
            // next commit; for example, pasting "12" between "3" and "4" gives "3124".
            if (IsDataValid(e.DataObject))
            {
                // all OK
            }
            else
            {
                // Invalid content is swapped for an empty text object, and the paste then proceeds
                // with that empty text.
                var target = new DataObject();
                target.SetText(String.Empty);
                e.DataObject = target;

                e.Handled = false;
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            IDataObject data = e.Data;

            // A drop replaces the whole text rather than inserting, then commits and re-renders;
            // for example, dropping " 42 " passes the check because uint.TryParse allows
            // surrounding spaces, and the text becomes "42".
            if (IsDataValid(e.Data))
            {
                string text = (string)data.GetData(DataFormats.Text);
                Text = text.Trim();
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
            }

            // Always handled, so the base TextBox does not also insert the dropped text.
            e.Handled = true;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            // Data that fails the check shows the no-drop cursor.
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }

            base.OnDragEnter(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Commits typed text on focus loss, then clears the selection and hides the caret.
            UpdateNumericValueFromText();
            UpdateTextFromNumericValue();
            SelectionStart = 0;
            SelectionLength = 0;
            CaretBrush = Brushes.Transparent;
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Selects everything only when focus does not come from a left click, so a click still
            // places the caret where the user clicked.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                SelectAll();
            }
            CaretBrush = Brushes.Black;
            base.OnGotFocus(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Empty compositions pass through untouched; only the first character of longer ones
            // is inspected.
            if (string.IsNullOrEmpty(e.Text))
            {
                e.Handled = false;
                return;
            }

            var character = e.Text.First();
            var numberFormat = Thread.CurrentThread.CurrentCulture.NumberFormat;
            string negativeSign = numberFormat.NegativeSign;
            int negativeIndex = Text.IndexOf(negativeSign, StringComparison.OrdinalIgnoreCase);
            // Digits always reach the text, either through the base TextBox or inserted here
            // directly.
            if (char.IsDigit(character))
            {
                if (negativeIndex >= 0 &&
                   negativeIndex >= SelectionStart &&
                   negativeIndex < SelectionStart + SelectionLength)
                {
                    e.Handled = false;
                }
                else if (Text.StartsWith(negativeSign) && CaretIndex == 0)
                {
                    Text = negativeSign + character + Text.Substring(negativeSign.Length);
                    CaretIndex = Math.Min(negativeSign.Length + 1, Text.Length);
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
            else
            {
                // MinValue is a uint, so it is never below zero; every non-digit therefore ends in
                // the final branch and is swallowed.
                var decimalSeparator = numberFormat.NumberDecimalSeparator;
                if (MinValue < 0 &&
                    e.Text == negativeSign)
                {
                    if (string.IsNullOrEmpty(Text))
                    {
                        Text = negativeSign;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(negativeSign.Length, Text.Length);
                    }
                    else if (Text.StartsWith(negativeSign))
                    {
                        var pos = CaretIndex;
                        Text = Text.Substring(negativeSign.Length);
                        SelectionLength = 0;
                        CaretIndex = Math.Max(pos - negativeSign.Length, 0);
                    }
                    else
                    {
                        var pos = CaretIndex;
                        Text = negativeSign + Text;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(pos + negativeSign.Length, Text.Length);
                    }
                    e.Handled = true;
                }
                else
                    e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Enter commits and re-renders; other keys are left to the base TextBox, since this
            // override never calls it.
            if (e.Key == Key.Return)
            {
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
                e.Handled = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateTextFromNumericValue();
        }

        private void OnNumericValueChanged(DependencyPropertyChangedEventArgs e)
        {
            UpdateTextFromNumericValue();
        }

        private void OnEmptyValueChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Parses the text into NumericValue. For example, with MinValue 10 and text "5", the parse
        /// gives 5 and the clamp gives 10. Text such as "abc" or "4294967296", which overflows,
        /// fails the parse and yields EmptyValue.
        /// </summary>
        private void UpdateNumericValueFromText()
        {
            if (!isDirty)
                return;

            uint? currentValue = null;
            if (string.IsNullOrEmpty(Text))
            {
                currentValue = EmptyValue;
            }
            else
            {
                uint result;
                if (uint.TryParse(Text, out result))
                {
                    var newValue = result.ToString(GetStringFormat(result));
                    var tempValue = uint.Parse(newValue);
                    currentValue = EnsureMinMaxLimits(tempValue);
                }
                else
                {
                    currentValue = EmptyValue;
                }
            }

            // Setting NumericValue runs the change callback, which rewrites Text and so marks the
            // box dirty again; isDirty is cleared only at the end so that this rewrite is not
            // committed again later.
            if (NumericValue != currentValue)
                NumericValue = currentValue;

            // Fires on every dirty commit, even when the value did not change.
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);

            isDirty = false;
        }

        /// <summary>
        /// Keeps the caret near its old position, capped at the new length; for example, a caret at
        /// 5 with new text "12" lands at 2.
        /// </summary>
        private void UpdateTextFromNumericValue()
        {
            int pos = CaretIndex;
            Text = NumericValue != null ? NumericValue.Value.ToString(GetStringFormat(NumericValue)) : String.Empty;
            // When the value is 0 and blank text also means 0, the zero is selected so the next
            // digit replaces it.
            if (Text == "0" && EmptyValue == 0)
            {
                SelectAll();
            }
            else
                CaretIndex = Math.Min(Math.Max(pos, 0), Text.Length);
        }

        /// <summary>
        /// Accepts only non-blank text that parses as a uint; for example, "-1", "1.5" and
        /// "4294967296" are rejected.
        /// </summary>
        private static bool IsDataValid(IDataObject data)
        {
            var isValid = false;
            if (data != null)
            {
                var text = data.GetData(DataFormats.Text) as string;
                if (!String.IsNullOrEmpty(text?.Trim()))
                {
                    uint result;
                    if (uint.TryParse(text, out result))
                    {
                        isValid = true;
                    }
                }
            }
            return isValid;
        }

        private static void OnNumericValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (UIntNumericTextBox)d;
            source.OnNumericValueChanged(e);
        }

        private static void OnEmptyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (UIntNumericTextBox)d;
            source.OnEmptyValueChanged(e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Base first, so TextChanged listeners run before the box is marked dirty.
            base.OnTextChanged(e);
            isDirty = true;
            if (UpdateOnTextChanged)
                UpdateNumericValueFromText();
        }

        private void IncrementUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; limits are enforced by clamping, not by disabling the command.
            e.CanExecute = true;
        }

        private void IncrementUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var increment = Increment;
            if (NumericValue == null)
            {
                // With no value, the first step gives Increment clamped to the limits; for
                // example, Increment 5 with MinValue 10 gives 10.
                NumericValue = EnsureMinMaxLimits(increment);
            }
            else
            {
                // Tests for overflow by subtraction so the sum never wraps; for example,
                // 4294967290 plus 10 becomes uint.MaxValue before clamping to MaxValue.
                var tempValue = (uint.MaxValue - NumericValue.Value < increment ? uint.MaxValue : NumericValue.Value + increment);
                var temp = tempValue.ToString(GetStringFormat(tempValue));
                NumericValue = EnsureMinMaxLimits(uint.Parse(temp));
            }
            // Raised after every step, even when clamping leaves the value unchanged.
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        private void IncrementDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void IncrementDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var increment = Increment;
            if (NumericValue == null)
            {
                // With no value, stepping down gives MinValue, because 0 is clamped up to it.
                NumericValue = EnsureMinMaxLimits(0);
            }
            else
            {
                // Stops at 0 instead of wrapping; for example, 3 minus 5 gives 0, which is then
                // clamped up to MinValue.
                var tempValue = (NumericValue.Value < increment ? 0u : NumericValue.Value - increment);
                var temp = tempValue.ToString(GetStringFormat(tempValue));
                NumericValue = EnsureMinMaxLimits(uint.Parse(temp));
            }
            // Raised after every step, as for IncrementUp.
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        private uint EnsureMinMaxLimits(uint val)
        {
            // MaxValue is applied last, so it wins if MinValue is greater than MaxValue; for
            // example, Min 10, Max 5 and val 7 give Max(10, 7) = 10, then Min(5, 10) = 5.
            return Math.Min(MaxValue, Math.Max(MinValue, val));
        }

        private static string GetStringFormat(uint? value)
        {
            // Returns "G" for every value, so the text always shows the plain integer.
            return "G";
        }

    }
}
