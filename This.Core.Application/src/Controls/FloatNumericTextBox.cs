using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace This.Controls
{
    /// <summary>
    ///     Text box for entering and displaying float values.
    /// </summary>
    public class FloatNumericTextBox : TextBox
    {
        /// <summary>
        ///     The maximum number of decimal places that <see cref="DecimalPlaces" /> property can have
        /// </summary>
        private const int maxDecimalPlaces = 8;

        /// <summary>
        ///     DependencyProperty for <see cref="Increment" />. This field is used to register
        ///     <see cref="Increment" /> as a Dependency property
        /// </summary>
        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register("Increment", typeof(float), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(.1f));

        /// <summary>
        ///     DependencyProperty for <see cref="NumericValue" />. This field is used to register
        ///     <see cref="NumericValue" /> as a Dependency property
        /// </summary>
        public static readonly DependencyProperty NumericValueProperty =
            DependencyProperty.Register("NumericValue", typeof(float?), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(default(float), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnNumericValueChanged));

        /// <summary>
        ///     DependencyProperty for <see cref="EmptyValue" />. This field is used to register
        ///     <see cref="EmptyValue" /> as a Dependency property
        /// </summary>
        public static readonly DependencyProperty EmptyValueProperty =
            DependencyProperty.Register("EmptyValue", typeof(float?), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(default(float), OnEmptyValueChanged));

        /// <summary>
        ///     DependencyProperty for <see cref="IsPercentage" />. This field is used to register
        ///     <see cref="IsPercentage" /> as a Dependency property
        /// </summary>
        public static readonly DependencyProperty IsPercentageProperty =
            DependencyProperty.Register("IsPercentage", typeof(bool), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(false, OnIsPercentageChanged));

        /// <summary>
        ///     DependencyProperty for the <see cref="DecimalPlaces" /> property.
        /// </summary>
        public static readonly DependencyProperty DecimalPlacesProperty =
            DependencyProperty.Register("DecimalPlaces", typeof(int?), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(2, OnDecimalPlacesChanged));

        /// <summary>
        /// DependencyProperty for the <see cref="MinValue"/>  Dependency property.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(float), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(float.MinValue));

        /// <summary>
        /// DependencyProperty for the <see cref="MaxValue"/> Dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(float), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(float.MaxValue));

        /// <summary>
        ///     DependencyProperty for the <see cref="RoundToSignificantDigits" /> property.
        /// </summary>
        public static readonly DependencyProperty RoundToSignificantDigitsProperty =
            DependencyProperty.Register(
                "RoundToSignificantDigits", typeof(bool), typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(true, OnRoundToSignificantDigitsChanged));

        /// <summary>
        ///     Instance of RoutedCommand class to handle the ArrowUp key
        /// </summary>
        public static readonly RoutedCommand IncrementUp = new RoutedCommand("IncrementUp", typeof(FloatNumericTextBox));

        /// <summary>
        ///     Instance of RoutedCommand class to handle the ArrowDown key.
        /// </summary>
        public static readonly RoutedCommand IncrementDown =
            new RoutedCommand("IncrementDown", typeof(FloatNumericTextBox));

        /// <summary>
        /// Flag to know whether the value has changed, so the values aren't updated unless needed
        /// </summary>
        private bool isDirty;

        // Dependency properties

        /// <summary>
        ///     DependencyProperty for the <see cref="UpdateOnTextChanged" /> property.
        /// </summary>
        public static readonly DependencyProperty UpdateOnTextChangedProperty =
            DependencyProperty.Register("UpdateOnTextChanged", typeof(bool), typeof(FloatNumericTextBox),
                new UIPropertyMetadata(false, OnUpdateOnTextChangedChanged));

        public event EventHandler ValueChanged;

        static FloatNumericTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FloatNumericTextBox),
                new FrameworkPropertyMetadata(typeof(FloatNumericTextBox)));

            // Registering the handler once for the class covers every instance's pastes, including
            // keyboard and context-menu paste.
            EventManager.RegisterClassHandler(typeof(FloatNumericTextBox), DataObject.PastingEvent,
                new DataObjectPastingEventHandler(OnPasting));
        }

        /// <summary>
        ///     Default ctor.
        /// </summary>
        public FloatNumericTextBox()
        {
            Loaded += OnLoaded;
            // The two commands have no built-in key gestures here, so they run only when something
            // invokes them on this control.
            CommandBindings.Add(new CommandBinding(IncrementUp, IncrementUpExecuted, IncrementUpCanExecute));
            CommandBindings.Add(new CommandBinding(IncrementDown, IncrementDownExecuted, IncrementDownCanExecute));
        }

        // Properties

        /// <summary>
        ///     Gets or sets whether the text and <see cref="NumericValue" />field are updated when the <see cref="Text" />
        ///     property is updated
        /// </summary>
        public bool UpdateOnTextChanged
        {
            get { return (bool) GetValue(UpdateOnTextChangedProperty); }
            set
            {
                SetValue(UpdateOnTextChangedProperty, value);
            }
        }

        /// <summary>
        ///     Called when [use text value changed].
        /// </summary>
        /// <param name="newValue">if set to <c>true</c> [new value].</param>
        /// <param name="oldValue">if set to <c>true</c> [old value].</param>
        protected virtual void OnUpdateOnTextChangedChanged(bool newValue, bool oldValue)
        { }

        private static void OnUpdateOnTextChangedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is FloatNumericTextBox hnud)
            {
                hnud.OnUpdateOnTextChangedChanged((bool) e.NewValue, (bool) e.OldValue);
            }
        }

        /// <summary>
        ///     Gets or sets the max limit value of the <see cref="NumericValue" /> field.
        /// </summary>
        public float MaxValue
        {
            get { return (float) GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the min limit value of the <see cref="NumericValue" /> field.
        /// </summary>
        public float MinValue
        {
            get { return (float) GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        /// <summary>
        ///     If true the <see cref="NumericValue" /> is rounded to <see cref="DecimalPlaces" />.
        /// </summary>
        public bool RoundToSignificantDigits
        {
            get { return (bool) GetValue(RoundToSignificantDigitsProperty); }
            set { SetValue(RoundToSignificantDigitsProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the precision of the decimal places.
        /// </summary>
        public int? DecimalPlaces
        {
            get { return (int?) GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        /// <summary>
        ///     Determines whether the value is a percentage.
        ///     If set to true, the <see cref="NumericValue" /> is shown multiplied by 100, e.g. 0.052 ==> 5.2
        /// </summary>
        public bool IsPercentage
        {
            get { return (bool) GetValue(IsPercentageProperty); }
            set { SetValue(IsPercentageProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value that is assigned to <see cref="NumericValue" /> property if the input is empty string
        /// </summary>
        public float? EmptyValue
        {
            get { return (float?) GetValue(EmptyValueProperty); }
            set { SetValue(EmptyValueProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the numeric value of the text box.
        /// </summary>
        public float? NumericValue
        {
            get { return (float?) GetValue(NumericValueProperty); }
            set { SetValue(NumericValueProperty, value); }
        }

        /// <summary>
        ///     Gets or sets the value that is increased or decreased by pressing up and down arrows or by IncrementUp and
        ///     IncrementDown commnads.
        /// </summary>
        public float Increment
        {
            get { return (float) GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        // Event Handlers

        /// <summary>
        ///     Handle the pasting data. If the data is not a System.String, the <see cref="NumericValue" /> property will be
        ///     empty.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Data that does not parse as a number is swapped for an empty text object instead of
            // being cancelled, so the paste goes ahead but inserts nothing.
            if (!IsDataValid(e.DataObject))
            {
                var textdata = new DataObject();
                textdata.SetText(string.Empty);
                e.DataObject = textdata;
                e.Handled = false;
            }
        }

        /// <summary>
        /// A valid drop replaces the whole text rather than inserting at the drop point, and is
        /// then committed and reformatted at once. The event is always marked handled, so the base
        /// text box never inserts dropped data itself.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            var data = e.Data;
            if (IsDataValid(e.Data))
            {
                var txt = (string) data.GetData(DataFormats.Text);

                // Surrounding whitespace is trimmed because IsDataValid accepts text with spaces
                // around the number.
                Text = txt.Trim();
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
            }

            e.Handled = true;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            // Data that does not parse as a number shows the "no drop" cursor, so the user sees
            // the drop will be refused before releasing.
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }

            base.OnDragEnter(e);
        }

        /// <summary>
        /// On leaving the box, the typed text is committed and then redisplayed in the standard
        /// format. The selection is cleared and the caret is hidden.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            UpdateNumericValueFromText();
            UpdateTextFromNumericValue();
            SelectionStart = 0;
            SelectionLength = 0;
            CaretBrush = Brushes.Transparent;
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // On a mouse click, the text is not all selected, so the click can place the caret.
            // Keyboard focus, such as Tab, selects all so that typing replaces the value.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                SelectAll();
            }

            CaretBrush = Brushes.Black;
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Filters typed characters so the text holds only digits, at most one leading negative
        /// sign and at most one decimal separator. Both symbols come from the current culture, so
        /// the same input can be accepted or refused depending on culture. Setting Handled to true
        /// stops the character from being inserted.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                e.Handled = false;
                return;
            }

            var enteredChar = e.Text.First();

            // The Minus Sign should only be allowed in the beginning of the input and not being able to perform more than once
            var numberFormatInfo = Thread.CurrentThread.CurrentCulture.NumberFormat;
            var negativeSign = numberFormatInfo.NegativeSign;
            var indexOfNegativeSign = Text.IndexOf(negativeSign, StringComparison.OrdinalIgnoreCase);

            // sign can be entered multiple times if the entire content is selected
            if (char.IsDigit(enteredChar))
            {
                // A digit typed over a selection that covers the sign is let through, because it
                // replaces the sign instead of landing in front of it.
                if (indexOfNegativeSign >= 0 && indexOfNegativeSign >= SelectionStart &&
                    indexOfNegativeSign < SelectionStart + SelectionLength)
                {
                    e.Handled = false;
                }
                else if (Text.StartsWith(negativeSign) && CaretIndex == 0)
                {
                    // A digit typed with the caret before a leading sign is placed after the sign.
                    // This keeps the sign first. Example: text "-5", caret 0, typing "3" gives
                    // "-35" with the caret at 2.
                    Text = negativeSign + enteredChar + Text.Substring(negativeSign.Length);
                    // first +1 is because char is added next to the negativeSign and not instead of it
                    // Min is because the caret index cannot be greater than the number of characters in the TextBox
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
                var decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
                if (e.Text == decimalSeparator)
                {
                    // A separator is let through only if the text has none yet.
                    if (Text == null || !Text.Contains(decimalSeparator))
                    {
                        e.Handled = false;
                    }
                    else
                    {
                        var indexOfDecimalSeparator = Text.IndexOf(decimalSeparator, StringComparison.OrdinalIgnoreCase);
                        // A second separator is allowed only when the selection covers the
                        // existing one, because the typed one replaces it.
                        if (indexOfDecimalSeparator >= 0 && indexOfDecimalSeparator >= SelectionStart &&
                            indexOfDecimalSeparator < SelectionStart + SelectionLength)
                        {
                            e.Handled = false;
                        }
                        else
                        {
                            // Typing the separator with the caret just before the existing one
                            // moves the caret past it and inserts nothing. Example: "12.5" with
                            // the caret at 2 puts the caret at 3, so typing on continues into the
                            // decimals.
                            if (indexOfDecimalSeparator >= 0 && CaretIndex == indexOfDecimalSeparator)
                            {
                                CaretIndex = Math.Min(CaretIndex + decimalSeparator.Length, Text.Length);
                            }

                            e.Handled = true;
                        }
                    }
                }
                else if (e.Text == negativeSign)
                {
                    // The negative sign toggles instead of being inserted, wherever the caret is.
                    // On empty text it starts the text with the sign.
                    if (string.IsNullOrEmpty(Text))
                    {
                        Text = negativeSign;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(negativeSign.Length, Text.Length);
                    }
                    else if (Text.StartsWith(negativeSign))
                    {
                        // A leading sign is removed, and the caret moves left by the sign's length
                        // but not below 0.
                        var index = CaretIndex;
                        Text = Text.Substring(negativeSign.Length);
                        SelectionLength = 0;
                        CaretIndex = Math.Max(index - negativeSign.Length, 0);
                    }
                    else
                    {
                        // The sign is added at the front, and the caret moves right so it stays
                        // beside the same character.
                        var index = CaretIndex;
                        Text = negativeSign + Text;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(index + negativeSign.Length, Text.Length);
                    }

                    e.Handled = true;
                }
                else e.Handled = true;
            }
        }

        /// <summary>
        /// Enter commits and reformats the text the same way as losing focus, without moving focus.
        /// The key is marked handled so it goes no further.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
                e.Handled = true;
            }
        }

        /// <summary>
        ///     Occurs when the <see cref="FloatNumericTextBox" /> is loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The first display of a bound or default value happens here, because formatting needs
            // the instance property values.
            UpdateTextFromNumericValue();
        }

        /// <summary>
        ///     Is called when the <see cref="NumericValue" /> is changed.
        /// </summary>
        /// <param name="e"></param>
        private void OnNumericValueChanged(DependencyPropertyChangedEventArgs e)
        {
            UpdateTextFromNumericValue();
        }

        /// <summary>
        ///     Is called when the maxcimum number of <see cref="Decimal" /> places that the
        ///     <see cref="NumericValue" />  property will show.
        /// </summary>
        /// <param name="e"></param>
        private void OnDecimalPlacesChanged(DependencyPropertyChangedEventArgs e)
        {
            UpdateTextFromNumericValue();
        }

        /// <summary>
        ///     Is called when <see cref="IsPercentage" /> field is changed.
        /// </summary>
        /// <param name="e"></param>
        private void OnIsPercentageChanged(DependencyPropertyChangedEventArgs e)
        {
            // Turning percentage mode on forces whole-percent display and a step of 1. Turning it
            // off leaves both values as they are.
            if ((bool) e.NewValue)
            {
                DecimalPlaces = 0;
                Increment = 1;
            }
        }

        /// <summary>
        ///     Is called when EmptyValue field is changed.
        /// </summary>
        /// <param name="e"></param>
        private void OnEmptyValueChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        ///     Is called when RoundToSignificantDigits field is changed.
        /// </summary>
        /// <param name="e"></param>
        private void OnRoundToSignificantDigitsChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        // Private Methods

        /// <summary>
        /// Updates the <see cref="NumericValue"/> with the the new value parsed from <see cref="Text"/> and fires/raises 
        /// <see cref="NumericValue"/> property changed event.
        /// </summary>
        private void UpdateNumericValueFromText()
        {
            // Only update the NumericValue if the text has changed
            if (!isDirty) return;

            float? newValueToAssign = default;
            // Default behavior of WPF NumericUpDown is to show Minimum,
            // but we set it as empty because there is no visible warning to the user about this "change"
            if (string.IsNullOrEmpty(Text))
            {
                newValueToAssign = EmptyValue;
            }
            else
            {
                if (float.TryParse(Text, out var tempVal))
                {
                    // The parsed value is formatted and parsed again so that the stored value
                    // keeps no more decimals than the text would show.
                    var valAsStr = GetValueAsString(tempVal);

                    // The value is parsed with the latest precesion (DecimalPlaces) in case the previous
                    // value is not parsed with the latest precision value.
                    var val = float.Parse(valAsStr);
                    // In percentage mode the clamp is applied to the value as typed, before
                    // dividing by 100, so MinValue and MaxValue are compared with the percent
                    // figure. Example: MaxValue 50 and text "80" store 0.5.
                    if (IsPercentage)
                        newValueToAssign = EnsureMinMaxLimits(val) / 100f;
                    else
                        newValueToAssign = EnsureMinMaxLimits(val);
                }
                else
                {
                    // If parsing was invalid, assign the empty value.
                    newValueToAssign = EmptyValue;
                }
            }

            // Reduce the unneccessery updates of the field.
            if (newValueToAssign != NumericValue)
                NumericValue = newValueToAssign;

            // ValueChanged is raised on every commit of changed text, even when the parsed value
            // equals the current NumericValue.
            ValueChanged?.Invoke(this, EventArgs.Empty);

            // Update has been done so set the flag to false.
            isDirty = false;
        }

        /// <summary>
        /// Updates the <see cref="Text"/> string with the new value parsed from <see cref="NumericValue"/> and fires/raises 
        /// <see cref="TextBox.TextChanged"/> event.
        /// </summary>
        private void UpdateTextFromNumericValue()
        {
            // The caret position is saved before Text is replaced, then restored and limited to
            // the new length, because the new text may be shorter.
            var oldCarretIndex = CaretIndex;
            if (NumericValue == null || float.IsNaN(NumericValue.Value))
            {
                Text = string.Empty;
            }
            else if (IsPercentage)
            {
                var percentValue = NumericValue.Value * 100;
                Text = GetValueAsString(percentValue);
            }
            else
            {
                Text = GetValueAsString(NumericValue.Value);
            }

            // Text set here already reflects NumericValue, so it needs no re-parse.
            isDirty = false;

            // The check applies only when EmptyValue is 0, which is also the default for
            // NumericValue.
            if (Text == "0" && EmptyValue == 0)
            {
                // Do not set the caret to follow 0 because it will allow user to not be able type '-'
                SelectAll();
            }
            else
                CaretIndex = Math.Min(Math.Max(oldCarretIndex, 0), Text.Length);
        }


        /// <summary>
        /// Check the <see cref="IDataObject"/> if it contains valid string. 
        /// The string can be negative, positive, integer or floating number.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static bool IsDataValid(IDataObject data)
        {
            var ret = false;

            // Check is the data valid
            if (data != null)
            {
                var pasteText = data.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(pasteText?.Trim()))
                {
                    // The check uses double and the current culture. Values outside the float
                    // range therefore pass here and are clamped only later, when the text is
                    // parsed.
                    if (double.TryParse(pasteText, out var result))
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        ///     Updates the text when the <see cref="NumericValue" /> changes.
        /// </summary>
        /// <param name="d">The updated <see cref="NumericValue" /></param>
        /// <param name="e">
        ///     The <see cref="DependencyPropertyChangedEventArgs" /> instance
        ///     containing the event data.
        /// </param>
        private static void OnNumericValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hnud = (FloatNumericTextBox) d;
            hnud.OnNumericValueChanged(e);
        }

        /// <summary>
        /// Raises the <see cref="EmptyValueProperty"/> event
        /// </summary>
        /// <param name="d">The updated <see cref="EmptyValue" /></param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnEmptyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hnud = (FloatNumericTextBox) d;
            hnud.OnEmptyValueChanged(e);
        }

        /// <summary>
        /// Raises the <see cref="IsPercentageProperty"/> event.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnIsPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hnud = (FloatNumericTextBox) d;
            hnud.OnIsPercentageChanged(e);
        }

        /// <summary>
        ///     Raises the <see cref="DecimalPlacesProperty" /> event.
        /// </summary>
        /// <param name="d">The updated <see cref="DecimalPlaces" /></param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hnud = (FloatNumericTextBox) d;
            hnud.OnDecimalPlacesChanged(e);
        }

        /// <summary>
        ///     Raises the <see cref="RoundToSignificantDigitsProperty" /> event.
        /// </summary>
        /// <param name="d">The updated <see cref="RoundToSignificantDigits" /></param>
        /// <param name="e">
        ///     The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the
        ///     event data.
        /// </param>
        private static void OnRoundToSignificantDigitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hnud = (FloatNumericTextBox) d;
            hnud.OnRoundToSignificantDigitsChanged(e);
        }

        /// <summary>
        /// Each text change, whether typed or set in code, marks the value as needing a re-parse.
        /// When UpdateOnTextChanged is true, the re-parse happens at once instead of on Enter or
        /// loss of focus.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // The numeric value will be updated only when the text is changed.
            isDirty = true;

            if (UpdateOnTextChanged)
                UpdateNumericValueFromText();
        }

        /// <summary>
        ///     Determines whether <see cref="NumericValue" /> can be incremented.
        /// </summary>
        private void IncrementUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        ///     Increments the <see cref="NumericValue" />.
        /// </summary>
        private void IncrementUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // In percentage mode Increment is in displayed percent units, so the stored fraction
            // changes by Increment / 100. Example: Increment 1 adds 0.01.
            var increment = Increment;
            if (IsPercentage)
            {
                increment /= 100;
            }

            // With no current value, the step starts from zero, so the result is +Increment,
            // clamped to the limits.
            if (NumericValue == null || float.IsNaN(NumericValue.Value))
            {
                NumericValue = IsPercentage ? EnsureMinMaxLimits(Increment) / 100f : EnsureMinMaxLimits(increment);
            }
            else
            {
                var incrValue = NumericValue.Value + increment;
                if (IsPercentage)
                {
                    // Types precision is high so the value can be incremented with Increment value
                    NumericValue = EnsureMinMaxLimits(incrValue * 100f) / 100f;
                }
                else
                {
                    // This workaround has a purpose to reduce incrementing the numeric value by a number with unexpected long number of decalces.
                    // Example: Increment = 1;
                    // 12.4563 --> 13.456299999
                    // Where expected value is 12.4563 --> 13.4563
                    // With this workaround the truncated result after incrementing is (for above example): 13.456299999 --> 13.4563
                    var val = GetValueAsString(incrValue);
                    NumericValue = EnsureMinMaxLimits(float.Parse(val));
                }
            }

            // ValueChanged is raised after every step, even when the clamp leaves the value
            // unchanged.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Determines whether <see cref="NumericValue" /> can be decremented.
        /// </summary>
        private void IncrementDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        ///     Decrements the <see cref="NumericValue" />.
        /// </summary>
        private void IncrementDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // This mirrors IncrementUpExecuted with the step negated. Percentage mode likewise
            // divides Increment by 100.
            var increment = Increment;
            if (IsPercentage)
                increment /= 100;

            if (NumericValue == null || float.IsNaN(NumericValue.Value))
            {
                // With no current value, the step starts from zero, so the result is -Increment,
                // clamped to the limits.
                NumericValue = IsPercentage ? EnsureMinMaxLimits(-Increment) / 100f : EnsureMinMaxLimits(-increment);
            }
            else
            {
                var decrValue = NumericValue.Value - increment;

                if (IsPercentage)
                {
                    // Types precision is high so the value can be incremented with Increment value
                    NumericValue = EnsureMinMaxLimits(decrValue * 100f) / 100f;
                }
                else
                {
                    // This workaround has a purpose to reduce incrementing the numeric value by a number with unexpected long number of decalces.
                    // Example: Increment = 1;
                    // 12.4563 --> 13.456299999
                    // Where expected value is 12.4563 --> 13.4563
                    // With this workaround the truncated result after incrementing is (for above example): 13.456299999 --> 13.4563
                    var val = GetValueAsString(decrValue);
                    NumericValue = EnsureMinMaxLimits(float.Parse(val));
                }
            }

            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Assigns the new value to the <see cref="NumericValue" /> if specified value is between <see cref="MinValue" /> and
        ///     <see cref="MaxValue" />.
        ///     If value is lower than <see cref="MinValue" />, <see cref="MinValue" /> is assigned to <see cref="NumericValue" />.
        ///     If value is greater than <see cref="MaxValue" />, <see cref="MaxValue" /> is assigned to
        ///     <see cref="NumericValue" />.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private float EnsureMinMaxLimits(float val)
        {
            // NaN is returned as is, so that callers that check for NaN show empty text instead of
            // a clamped number.
            if (float.IsNaN(val)) return float.NaN;
            return Math.Min(MaxValue, Math.Max(MinValue, val));
        }

        /// <summary>
        ///     Gets the format for displaying the <see cref="NumericValue" /> as string.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="decimalPlaces">
        ///     The maximum count of decimal places which will be shown,
        ///     if it's null all <see cref="Decimal" /> digits will be shown.
        /// </param>
        /// <param name="roundToSignificantDigits"><c>true</c> if value should be rounded to <see cref="DecimalPlaces" /></param>
        /// <returns></returns>
        private static string GetStringFormat(float value, int? decimalPlaces, bool roundToSignificantDigits)
        {
            string shownValue;
            if (decimalPlaces != null && roundToSignificantDigits && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                shownValue = value.ToString("F" + decimalPlaces);
                var binfo = Thread.CurrentThread.CurrentCulture.NumberFormat;
                // Trimming '0' from both ends removes trailing decimal zeros. The trim stops at
                // the separator or at a nonzero digit, so integer digits such as those in "10."
                // are kept. The sign is trimmed as well so that it cannot block the trim of
                // leading zeros.
                shownValue = shownValue.Trim('0', binfo.NegativeSign.First());
                var dif = shownValue.IndexOf(binfo.NumberDecimalSeparator, StringComparison.Ordinal);
                // No separator appears when decimalPlaces is 0 or less, so no decimals are shown.
                if (dif < 0)
                {
                    return "F0";
                }

                var sdlen = shownValue.Length - dif - 1;
                return "F" + Math.Min(sdlen, decimalPlaces.Value);
            }
            else if (decimalPlaces != null && decimalPlaces <= 0)
            {
                return "F0";
            }

            // Reached when rounding is off, when decimalPlaces is null, or for NaN and infinity.
            // With a null value this gives a bare "F", which uses the culture's default number of
            // decimals.
            return "F" + decimalPlaces;
        }

        /// <summary>
        ///     Gets the value of <see cref="NumericValue" /> as string.
        /// </summary>
        /// <param name="numericValue">the current <see cref="NumericValue" /></param>
        /// <returns></returns>
        private string GetValueAsString(float numericValue)
        {
            // With no DecimalPlaces set, the value is shown with the default float formatting of
            // the current culture.
            if (DecimalPlaces == null)
                return numericValue.ToString();

            return numericValue.ToString(GetStringFormat(numericValue, DecimalPlaces, RoundToSignificantDigits));
        }
    }
}
