/*
 * Provides a WPF text box that edits a nullable double through the NumericValue dependency
 * property and keeps Text and NumericValue in step. Typed characters are filtered so that only
 * digits, one decimal separator and a leading negative sign reach the text, and pasted or dropped
 * data must parse as a double. Text is parsed back into NumericValue only while the isDirty flag
 * is set: OnTextChanged sets it, and both update methods clear it. Parsing happens on Enter, on
 * losing focus, on drop, or on every text change when UpdateOnTextChanged is true. Values are
 * rounded to DecimalPlaces, clamped to MinValue and MaxValue, and shown multiplied by 100 when
 * IsPercentage is on; the IncrementUp and IncrementDown commands step the value the same way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace This.Controls
{
    public class DoubleNumericTextBox : TextBox
    {
        public static readonly DependencyProperty IncrementProperty;

        public static readonly DependencyProperty NumericValueProperty;

        public static readonly DependencyProperty EmptyValueProperty;

        public static readonly DependencyProperty IsPercentageProperty;

        public static readonly DependencyProperty DecimalPlacesProperty;

        public static readonly DependencyProperty MinValueProperty;

        public static readonly DependencyProperty MaxValueProperty;

        public static readonly DependencyProperty RoundToSignificantDigitsProperty;

        /// <summary>
        ///     Increment up.
        /// </summary>
        public static readonly RoutedCommand IncrementUp = new RoutedCommand("IncrementUp", typeof(DoubleNumericTextBox));

        /// <summary>
        ///     Increment down.
        /// </summary>
        public static readonly RoutedCommand IncrementDown = new RoutedCommand("IncrementDown", typeof(DoubleNumericTextBox));

        static DoubleNumericTextBox()
        {
            IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(.1));
            // NumericValue binds two-way by default, so a bound source receives parsed values
            // without an explicit Mode. Its change callback reformats Text, so setting it from
            // code or a binding updates the display.
            NumericValueProperty = DependencyProperty.Register("NumericValue", typeof(double?), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnNumericValueChanged));
            EmptyValueProperty = DependencyProperty.Register("EmptyValue", typeof(double?), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata((double?)0.0, OnEmptyValueChanged));
            IsPercentageProperty = DependencyProperty.Register("IsPercentage", typeof(bool), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(false, OnIsPercentageChanged));
            // The default of 2 is boxed as an int but read back as int?; null turns off
            // fixed-point formatting in GetValueAsString.
            DecimalPlacesProperty = DependencyProperty.Register("DecimalPlaces", typeof(int?), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(2, OnDecimalPlacesChanged));
            MinValueProperty = DependencyProperty.Register("MinValue", typeof(double), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(double.MinValue));
            MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(double), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(double.MaxValue));
            RoundToSignificantDigitsProperty = DependencyProperty.Register("RoundToSignificantDigits", typeof(bool), typeof(DoubleNumericTextBox), new FrameworkPropertyMetadata(true, OnRoundToSignificantDigitsChanged));

            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(DoubleNumericTextBox),
                new FrameworkPropertyMetadata(typeof(DoubleNumericTextBox)));

            // A class handler is used so that every instance checks pasted data before the base
            // TextBox inserts it.
            EventManager.RegisterClassHandler(typeof(DoubleNumericTextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPasting));
        }

        public DoubleNumericTextBox()
        {
            // Text is formatted on Loaded so a NumericValue set before the template was applied is
            // still shown.
            Loaded += OnLoaded;

            // Both commands are bound per instance, so they run against this box's NumericValue,
            // Increment and limits.
            CommandBindings.Add(new CommandBinding(IncrementUp, IncrementUpExecuted, IncrementUpCanExecute));
            CommandBindings.Add(new CommandBinding(IncrementDown, IncrementDownExecuted, IncrementDownCanExecute));
        }

        public static readonly DependencyProperty UpdateOnTextChangedProperty =
            DependencyProperty.Register("UpdateOnTextChanged", typeof(bool), typeof(DoubleNumericTextBox), new UIPropertyMetadata(false, OnUpdateOnTextChangedChanged));

        /// <summary>
        /// When true, every text change is parsed straight into NumericValue; when false, parsing
        /// waits for Enter, focus loss or a drop.
        /// </summary>
        public bool UpdateOnTextChanged
        {
            get { return (bool)GetValue(UpdateOnTextChangedProperty); }
            set { SetValue(UpdateOnTextChangedProperty, value); }
        }

        protected virtual void OnUpdateOnTextChangedChanged(bool newValue, bool oldValue)
        {
        }

        private static void OnUpdateOnTextChangedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var source = sender as DoubleNumericTextBox;
            // The as-cast means a change on any other DependencyObject type is ignored instead of
            // throwing.
            if (source != null) source.OnUpdateOnTextChangedChanged((bool)e.NewValue, (bool)e.OldValue);
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public bool RoundToSignificantDigits
        {
            get { return (bool)GetValue(RoundToSignificantDigitsProperty); }
            set { SetValue(RoundToSignificantDigitsProperty, value); }
        }

        public int? DecimalPlaces
        {
            get { return (int?)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        public bool IsPercentage
        {
            get { return (bool)GetValue(IsPercentageProperty); }
            set { SetValue(IsPercentageProperty, value); }
        }

        public double? EmptyValue
        {
            get { return (double?)GetValue(EmptyValueProperty); }
            set { SetValue(EmptyValueProperty, value); }
        }

        public double? NumericValue
        {
            get { return (double?)GetValue(NumericValueProperty); }
            set { SetValue(NumericValueProperty, value); }
        }

        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Invalid data is swapped for an empty text object rather than cancelled, so the paste
            // goes ahead but inserts nothing. Valid data is inserted at the caret without the
            // character filter, so only the pasted text itself is checked, not the combined
            // result.
            if (!IsDataValid(e.DataObject))
            {
                var nextDO = new DataObject();
                nextDO.SetText(string.Empty);
                e.DataObject = nextDO;
                e.Handled = false;
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            var dataObject = e.Data;

            // Unlike a paste, a valid drop replaces the whole text with the trimmed string and
            // commits it at once. The parse step rounds and clamps the value, and the format step
            // rewrites Text to match.
            if (IsDataValid(e.Data))
            {
                var pastingText = (string)dataObject.GetData(DataFormats.Text);
                Text = pastingText.Trim();

                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
            }

            // The drop is always marked handled, including invalid data, so the base TextBox never
            // inserts dropped content.
            e.Handled = true;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            // Rejecting here shows the no-drop cursor for anything that does not parse as a
            // double.
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
            base.OnDragEnter(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Leaving the box commits typed text, then rewrites it in canonical form. For example,
            // typing "3.14159" with DecimalPlaces 2 leaves "3.14".
            UpdateNumericValueFromText();
            UpdateTextFromNumericValue();

            SelectionStart = 0;
            SelectionLength = 0;
            // The caret is hidden while unfocused and shown again in OnGotFocus.
            CaretBrush = System.Windows.Media.Brushes.Transparent;
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Keyboard focus selects everything so typing replaces the value. A mouse click leaves
            // the caret where the user clicked.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                SelectAll();
            }
            CaretBrush = System.Windows.Media.Brushes.Black;
            base.OnGotFocus(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                e.Handled = false;
                return;
            }
            char first = e.Text.First();
            // Signs and separators come from the current thread culture, matching the culture that
            // double.TryParse and double.Parse use elsewhere in this class.
            NumberFormatInfo dnfi = Thread.CurrentThread.CurrentCulture.NumberFormat;
            string negSign = dnfi.NegativeSign;
            int negIndex = Text.IndexOf(negSign, StringComparison.OrdinalIgnoreCase);
            if (Char.IsDigit(first))
            {
                // A digit typed over a selection that contains the negative sign is allowed to
                // replace it.
                if (negIndex >= 0 && negIndex >= SelectionStart && negIndex < SelectionStart + SelectionLength)
                    e.Handled = false;
                else if (Text.StartsWith(negSign) && CaretIndex == 0)
                {
                    // With the caret before a leading sign, the digit is moved after the sign so
                    // the sign stays first. For example, typing 5 at position 0 of "-12" gives
                    // "-512" with the caret after the 5.
                    Text = negSign + first + Text.Substring(negSign.Length);
                    CaretIndex = Math.Min(negSign.Length + 1, Text.Length);
                    e.Handled = true;
                }
                else
                    e.Handled = false;
            }
            else
            {
                string sep = dnfi.NumberDecimalSeparator;
                if (e.Text == sep)
                {
                    // Only one decimal separator is allowed; the first one is always accepted.
                    if (Text?.Contains(sep) != true)
                        e.Handled = false;
                    else
                    {
                        int sepIndex = Text.IndexOf(sep, StringComparison.OrdinalIgnoreCase);
                        // A separator may replace a selection that covers the existing separator,
                        // since the text still ends up with one.
                        if (sepIndex >= 0 && sepIndex >= SelectionStart && sepIndex < SelectionStart + SelectionLength)
                            e.Handled = false;
                        else
                        {
                            // Typing the separator just before the existing one moves the caret
                            // past it, so the user can type over it without creating a second.
                            if (sepIndex >= 0 && CaretIndex == sepIndex)
                            {
                                CaretIndex = Math.Min(CaretIndex + sep.Length, Text.Length);
                            }
                            e.Handled = true;
                        }
                    }
                }
                else if (e.Text == negSign)
                {
                    // The negative sign toggles instead of being inserted. An empty box gets just
                    // the sign, a leading sign is removed, and otherwise one is prepended. The
                    // caret is shifted by the sign's length so it stays next to the same digit.
                    if (string.IsNullOrEmpty(Text))
                    {
                        Text = negSign;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(negSign.Length, Text.Length);
                    }
                    else if (Text.StartsWith(negSign))
                    {
                        var cIndex = CaretIndex;
                        Text = Text.Substring(negSign.Length);
                        SelectionLength = 0;
                        CaretIndex = Math.Max(cIndex - negSign.Length, 0);
                    }
                    else
                    {
                        var cIndex = CaretIndex;
                        Text = negSign + Text;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(cIndex + negSign.Length, Text.Length);
                    }
                    e.Handled = true;
                }
                else
                    e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Enter commits like focus loss but keeps focus and the caret. It is marked handled so
            // it goes no further.
            if (e.Key == Key.Enter)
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

        private void OnDecimalPlacesChanged(DependencyPropertyChangedEventArgs e)
        {
            UpdateTextFromNumericValue();
        }

        private void OnIsPercentageChanged(DependencyPropertyChangedEventArgs e)
        {
            // Turning percentage mode on forces whole-percent display and a step of one percent.
            // Turning it off leaves both values as they are.
            if ((bool)e.NewValue)
            {
                DecimalPlaces = 0;
                Increment = 1;
            }
        }

        private void OnEmptyValueChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnRoundToSignificantDigitsChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// True while Text holds edits that have not yet been parsed into NumericValue. This keeps
        /// repeated commits, such as Enter followed by focus loss, from parsing the same text
        /// twice.
        /// </summary>
        private bool isDirty = false;
        private void UpdateNumericValueFromText()
        {
            if (!isDirty)
            {
                return;
            }

            double? newValue = default(double?);

            if (string.IsNullOrEmpty(Text))
            {
                // An empty box maps to EmptyValue, which may be null.
                newValue = EmptyValue;
            }
            else
            {
                double result;
                if (double.TryParse(Text, out result))
                {
                    // The parsed number is rounded through the display format before it is stored,
                    // so NumericValue never holds more precision than is shown. For example,
                    // "2.3456" with DecimalPlaces 2 becomes 2.35.
                    var valueString = GetValueAsString(result);
                    var nextValue = double.Parse(valueString);

                    // Clamping applies to the number as typed, in percent units, before it is
                    // divided back into a fraction. With DecimalPlaces 0, typing "12.6" stores
                    // 0.13.
                    if (IsPercentage)
                        newValue = EnsureMinMaxLimits(nextValue) / 100;
                    else
                        newValue = EnsureMinMaxLimits(nextValue);
                }
                else
                {
                    // Handle case when string is not recognized as valid decimal representation
                    // such as when one of the NumberFormatInfo.NumberDecimalSeparator is there
                    newValue = EmptyValue;
                }
            }

            // An unchanged value is not assigned, so the binding source is not written for a
            // commit that changed nothing.
            if (newValue != NumericValue)
                NumericValue = newValue;

            isDirty = false;
        }

        private void UpdateTextFromNumericValue()
        {
            // The caret is saved because assigning Text moves it; it is restored below and clamped
            // to the new length.
            int caret = CaretIndex;

            // Null and NaN both show as an empty box.
            if (NumericValue == null || double.IsNaN((double)NumericValue))
            {
                Text = string.Empty;
            }
            else
            {
                if (IsPercentage)
                {
                    // Percentages are stored as fractions and displayed as whole percents, so 0.25
                    // shows as "25" when DecimalPlaces is 0.
                    var result = (double)NumericValue * 100;
                    Text = GetValueAsString(result);
                }
                else
                {
                    Text = GetValueAsString((double)NumericValue);
                }
            }

            // Text set here already reflects NumericValue, so it needs no re-parse.
            isDirty = false;

            // When the text equals the EmptyValue of zero, selecting it lets the next keystroke
            // replace the placeholder zero.
            if (Text == "0" && EmptyValue == 0)
            {
                SelectAll();
            }
            else
                CaretIndex = Math.Min(Math.Max(caret, 0), Text.Length);
        }

        private static bool IsDataValid(IDataObject data)
        {
            bool isValid = false;

            if (data != null)
            {
                // Only the plain text format is considered; other formats make the data invalid.
                var textData = data.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(textData?.Trim()))
                {
                    double result;
                    // TryParse is given the untrimmed text, which its default number styles accept
                    // because leading and trailing white space is allowed.
                    if (double.TryParse(textData, out result))
                    {
                        isValid = true;
                    }
                }
            }

            return isValid;
        }

        private static void OnNumericValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // These static callbacks are registered only on DoubleNumericTextBox, so the direct
            // cast always succeeds.
            var source = (DoubleNumericTextBox)d;
            source.OnNumericValueChanged(e);
        }

        private static void OnEmptyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (DoubleNumericTextBox)d;
            source.OnEmptyValueChanged(e);
        }

        private static void OnIsPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (DoubleNumericTextBox)d;
            source.OnIsPercentageChanged(e);
        }

        private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (DoubleNumericTextBox)d;
            source.OnDecimalPlacesChanged(e);
        }

        private static void OnRoundToSignificantDigitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (DoubleNumericTextBox)d;
            source.OnRoundToSignificantDigitsChanged(e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // The flag is set before the optional parse so UpdateNumericValueFromText does not
            // return early. It is also set by Text assignments made inside this class, which clear
            // it right after their own assignment.
            isDirty = true;

            if (UpdateOnTextChanged)
                UpdateNumericValueFromText();
        }

        private void IncrementUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void IncrementUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // In percentage mode the step is in percent units, so it is divided by 100 before
            // being added to the stored fraction.
            var increment = Increment;
            if (IsPercentage)
            {
                increment = increment / 100;
            }

            if (NumericValue == null || double.IsNaN((double)NumericValue))
            {
                // With no current value, the result is the step itself, clamped. For example,
                // Increment 1 in percentage mode gives 0.01.
                NumericValue = IsPercentage ? EnsureMinMaxLimits(Increment) / 100 : EnsureMinMaxLimits(increment);
            }
            else
            {
                var newValue = (double)NumericValue + increment;
                if (IsPercentage)
                {
                    // The clamp is done in percent units to match the limits used when parsing
                    // text. For example, 0.25 plus a 1 percent step gives 26, which is clamped and
                    // stored as 0.26.
                    NumericValue = EnsureMinMaxLimits(newValue * 100) / 100;
                }
                else
                {
                    // Rounding through the display format removes floating-point drift. For
                    // example, 0.1 plus 0.2 gives 0.30000000000000004, which formats as "0.3" and
                    // parses back to 0.3.
                    var valueString = GetValueAsString(newValue);
                    NumericValue = EnsureMinMaxLimits(double.Parse(valueString));
                }
            }
        }

        private void IncrementDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void IncrementDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var increment = Increment;
            if (IsPercentage)
            {
                increment = increment / 100;
            }

            if (NumericValue == null || double.IsNaN((double)NumericValue))
            {
                // This mirrors IncrementUpExecuted with the step negated, so an empty box starts
                // at minus one step, clamped.
                NumericValue = IsPercentage ? EnsureMinMaxLimits(-Increment) / 100 : EnsureMinMaxLimits(-increment);
            }
            else
            {
                var newValue = (double)NumericValue - increment;
                if (IsPercentage)
                {
                    NumericValue = EnsureMinMaxLimits(newValue * 100) / 100;
                }
                else
                {
                    var valueString = GetValueAsString(newValue);
                    NumericValue = EnsureMinMaxLimits(double.Parse(valueString));
                }
            }
        }

        #region Helper Methods
        /// <summary>
        /// NaN is passed through unchanged, because Math.Min and Math.Max would otherwise decide
        /// its result.
        /// </summary>
        private double EnsureMinMaxLimits(double val)
        {
            if (double.IsNaN(val))
            {
                return double.NaN;
            }

            // The value is raised to MinValue first, then capped at MaxValue.
            return Math.Min(MaxValue, Math.Max(MinValue, val));
        }

        private static string GetStringFormat(double value, int? decimalPlaces, bool roundToSignificantDigits)
        {
            // With rounding to significant digits, the number is first printed with the full
            // DecimalPlaces. Zeros and the sign are trimmed from both ends, and the digits left
            // after the separator give the precision actually needed, capped at decimalPlaces.
            if (decimalPlaces != null && roundToSignificantDigits && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                var fullFormat = value.ToString("F" + decimalPlaces);

                var dnfi = Thread.CurrentThread.CurrentCulture.NumberFormat;
                // For example, 2.5 with 2 places prints "2.50", trims to "2.5", and yields "F1". 5
                // prints "5.00", trims to "5.", and yields "F0".
                fullFormat = fullFormat.Trim('0', dnfi.NegativeSign.First());
                int decimalIndex = fullFormat.IndexOf(dnfi.NumberDecimalSeparator, StringComparison.Ordinal);

                // If it's an integer, we don't need the decimal formatting
                if (decimalIndex < 0)
                {
                    return "F0";
                }

                // If it's a decimal, we just need the decimal places of that number, or, if the decimal places
                // is smaller than what the number has, we just need that part.
                var numberDecimals = fullFormat.Length - decimalIndex - 1;
                // For example, 3.14159 with 2 places prints "3.14", which has two decimals, so the
                // format is "F2".
                return "F" + Math.Min(numberDecimals, (int)decimalPlaces);
            }
            // Negative decimal places are treated as zero, since "F" followed by a negative count
            // would not be a usable format.
            if (decimalPlaces <= 0)
            {
                return "F0";
            }
            return "F" + decimalPlaces;
        }

        private string GetValueAsString(double numericValue)
        {
            // This doesn't get a proper display format from GetStringFormat
            if (DecimalPlaces == null)
                return numericValue.ToString();

            // Formats with the current culture, so the result can be read back with double.Parse
            // as UpdateNumericValueFromText and the increment handlers do.
            return numericValue.ToString(GetStringFormat(numericValue, DecimalPlaces, RoundToSignificantDigits));
        }
        #endregion
    }
}
