/*
 * Provides an integer-only text box whose typed text and nullable NumericValue are kept in step.
 * OnPreviewTextInput, OnPasting and the drag handlers filter input, and every text change marks
 * the box dirty. A dirty text is committed to NumericValue on Enter, on focus loss, on drop, or on
 * each change when UpdateOnTextChanged is set. Committed text is parsed, clamped to
 * MinValue/MaxValue and written back. Each NumericValue change rewrites Text through
 * UpdateTextFromNumericValue. The IncrementUp and IncrementDown commands step the value by
 * Increment, and ValueChanged is raised after each commit and step.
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
    public class IntNumericTextBox : TextBox
    {
        const int maxDecimalPlaces = 8;

        #region CLR properties

        /// <summary>
        /// Step used by both increment commands; IncrementDown subtracts it. Default 1.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(int), typeof(IntNumericTextBox), new FrameworkPropertyMetadata(1));
        /// <summary>
        /// Null means no value and renders as empty text. Every change runs OnNumericValueChanged,
        /// which rewrites Text from the new value.
        /// </summary>
        public static readonly DependencyProperty NumericValueProperty = DependencyProperty.Register(
            "NumericValue", typeof(int?), typeof(IntNumericTextBox), 
            new FrameworkPropertyMetadata((int?)null,FrameworkPropertyMetadataOptions.Journal,OnNumericValueChanged));
        /// <summary>
        /// Value committed when the text is empty or does not parse as an int. With the default
        /// null, clearing the box clears NumericValue.
        /// </summary>
        public static readonly DependencyProperty EmptyValueProperty = DependencyProperty.Register(
            "EmptyValue", typeof(int?), typeof(IntNumericTextBox), 
            new FrameworkPropertyMetadata((int?)null,
               OnEmptyValueChanged));
        /// <summary>
        /// Applied only by EnsureMinMaxLimits, that is when text is committed or a command steps
        /// the value; a value assigned straight to NumericValue is not clamped.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(int), typeof(IntNumericTextBox), new FrameworkPropertyMetadata(int.MinValue));
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(int), typeof(IntNumericTextBox), new FrameworkPropertyMetadata(int.MaxValue));

        #endregion

        #region CLR routed commands

        public static readonly RoutedCommand IncrementUp = new RoutedCommand("IncrementUp", typeof(IntNumericTextBox));
        public static readonly RoutedCommand IncrementDown = new RoutedCommand("IncrementDown", typeof(IntNumericTextBox));

        #endregion

        /// <summary>
        /// When true, every text change is committed at once instead of waiting for Enter, focus
        /// loss or a drop.
        /// </summary>
        public static readonly DependencyProperty UpdateOnTextChangedProperty = DependencyProperty.Register(
            "UpdateOnTextChanged", typeof(bool), typeof(IntNumericTextBox), new UIPropertyMetadata(false, OnUpdateOnTextChangedChanged));

        static IntNumericTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IntNumericTextBox), new FrameworkPropertyMetadata(typeof(IntNumericTextBox)));

            // Registered once as a class handler, so the paste filter applies to every instance.
            EventManager.RegisterClassHandler(typeof(IntNumericTextBox),
                        DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPasting));
        }

        public IntNumericTextBox()
        {
            // Renders the initial NumericValue into Text once the control is loaded.
            Loaded += OnLoaded;

            // Set up command bindings
            CommandBindings.Add(new CommandBinding(IncrementUp,
                new ExecutedRoutedEventHandler(IncrementUpExecuted),
                new CanExecuteRoutedEventHandler(IncrementUpCanExecute)));
            CommandBindings.Add(new CommandBinding(IncrementDown,
                new ExecutedRoutedEventHandler(IncrementDownExecuted),
                new CanExecuteRoutedEventHandler(IncrementDownCanExecute)));
        }

        #region CLR properties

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
            IntNumericTextBox target = sender as IntNumericTextBox;
            if (target != null)
                target.OnUpdateOnTextChangedChanged((bool)e.NewValue, (bool)e.OldValue);
        }

        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public int MinValue
        {
            get { return (int)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public int? EmptyValue
        {
            get { return (int?)GetValue(EmptyValueProperty); }
            set { SetValue(EmptyValueProperty, value); }
        }

        public int? NumericValue
        {
            get { return (int?)GetValue(NumericValueProperty); }
            set { SetValue(NumericValueProperty, value); }
        }

        public int Increment
        {
            get { return (int)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Invalid data is swapped for an empty text object, so the paste inserts nothing. Valid
        /// data is pasted as is at the caret, so the combined text is only checked when the value
        /// is next committed.
        /// </summary>
        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // When the user pastes data into the control,
            // we customize the data before it is actually pasted
            if (!IsDataValid(e.DataObject))
            {
                // Create new data object
                var d = new DataObject();
                d.SetText(string.Empty);
                // Assign new data object as paste parameter
                e.DataObject = d;
                e.Handled = false;
            }
        }

        /// <summary>
        /// A valid drop replaces the whole text with the trimmed data and commits it straight away.
        /// Handled is set in every case and the base handler is not called, so invalid drops change
        /// nothing.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            IDataObject data = e.Data;
            if (IsDataValid(e.Data))
            {
                string rdata = (string)data.GetData(DataFormats.Text);
                Text = rdata.Trim();
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Shows the no-drop cursor for data that IsDataValid rejects.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
            base.OnDragEnter(e);
        }

        /// <summary>
        /// The value is committed when focus leaves, and the caret is hidden. The base handler is
        /// called afterwards.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            UpdateNumericValueFromText();
            UpdateTextFromNumericValue();
            // Collapses any selection, so a later refocus starts from a clean state.
            SelectionStart = 0;
            SelectionLength = 0;
            CaretBrush = Brushes.Transparent;
            base.OnLostFocus(e);
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Keyboard focus selects the whole value so typing replaces it; when focus comes with
            // a left-button press, the selection is left to the click.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                SelectAll();
            }
            CaretBrush = Brushes.Black;
            base.OnGotFocus(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                e.Handled = false;
                return;
            }
            // Only the first character of the composition is checked. The sign comes from the
            // current culture, the same culture Int32.TryParse uses later.
            char ch = e.Text.First();
            var numberFormatInfo = Thread.CurrentThread.CurrentCulture.NumberFormat;
            string negativeSign = numberFormatInfo.NegativeSign;
            int nsindex = Text.IndexOf(negativeSign, StringComparison.OrdinalIgnoreCase);
            if (char.IsDigit(ch))
            {
                // A digit typed over a selection that contains the sign is let through, so it
                // replaces both the selection and the sign.
                if (nsindex >= 0 && nsindex >= SelectionStart && nsindex < SelectionStart + SelectionLength)
                {
                    e.Handled = false;
                    return;
                }
                // Keeps the sign in front: with text "-5" and caret 0, typing 3 gives "-35" with
                // the caret at 2.
                if (Text.StartsWith(negativeSign) && CaretIndex == 0)
                {
                    Text = negativeSign + ch.ToString() + Text.Substring(negativeSign.Length);
                    CaretIndex = Math.Min(negativeSign.Length + 1, Text.Length);
                    e.Handled = true;
                    return;
                }
                e.Handled = false;
            }
            else
            {
                var decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
                // The sign key toggles the sign wherever the caret is, and only when MinValue
                // allows negatives. For example, "12" with caret 2 becomes "-12" with caret 3, and
                // pressing it again gives "12" with caret 2. Every other non-digit character is
                // blocked.
                if (MinValue < 0 && e.Text == negativeSign)
                {
                    if (String.IsNullOrEmpty(Text))
                    {
                        Text = negativeSign;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(negativeSign.Length, Text.Length);
                        e.Handled = true;
                        return;
                    }
                    else if (Text.StartsWith(negativeSign))
                    {
                        // remove minus sign
                        int caretIndex = CaretIndex;
                        Text = Text.Substring(negativeSign.Length);
                        SelectionLength = 0;
                        CaretIndex = Math.Max(caretIndex-negativeSign.Length, 0);
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        int caretIndex = CaretIndex;
                        Text = negativeSign + Text;
                        SelectionLength = 0;
                        CaretIndex = Math.Min(caretIndex+negativeSign.Length, Text.Length);
                        e.Handled = true;
                        return;
                    }

                }
                else
                    e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Enter commits and reformats the text, and the key is marked handled.
            if (e.Key == Key.Enter)
            {
                UpdateNumericValueFromText();
                UpdateTextFromNumericValue();
                e.Handled = true;
            }
        }

        #region Dependency property events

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

        #endregion

        /// <summary>
        /// Set by OnTextChanged, and cleared only after a commit, so a commit with unchanged text
        /// does nothing.
        /// </summary>
        private bool isDirty;

        /// <summary>
        /// Turns the dirty text into NumericValue: empty or unparsable text gives EmptyValue, and a
        /// parsed number is clamped. With MinValue 0 and MaxValue 100, "150" commits 100. "abc", a
        /// lone "-" or an out-of-range "99999999999" all commit EmptyValue.
        /// </summary>
        private void UpdateNumericValueFromText()
        {
            if (!isDirty)
                return;

            int? newValue = null;
            if (String.IsNullOrEmpty(Text))
            {
                newValue = EmptyValue;
            }
            else
            {
                int iVal;
                if (Int32.TryParse(Text, out iVal))
                {
                    // Formats with GetStringFormat and parses back; with the "G" format this gives
                    // the same integer, which is then clamped.
                    string str = iVal.ToString(GetStringFormat(iVal));
                    int newval = Int32.Parse(str);
                    newValue = EnsureMinMaxLimits(newval);
                }
                else
                {
                    newValue = EmptyValue;
                }
            }
            if (NumericValue != newValue)
                NumericValue = newValue;

            // Raised on every dirty commit, even when NumericValue ends up unchanged.
            ValueChanged?.Invoke(this,EventArgs.Empty);

            // Cleared last: setting NumericValue rewrites Text, and OnTextChanged marks the box
            // dirty again, so clearing earlier would leave it dirty.
            isDirty = false;
        }

        public event EventHandler ValueChanged;

        /// <summary>
        /// Keeps the caret at its old index, limited to the new text length, so reformatting "007"
        /// to "7" moves a caret at 3 to 1.
        /// </summary>
        private void UpdateTextFromNumericValue()
        {
            int caretIndex = CaretIndex;
            Text = (NumericValue.HasValue)
                ? NumericValue.Value.ToString(GetStringFormat(NumericValue))
                : string.Empty;
            // When zero is also the empty value, the whole "0" is selected so the next digit
            // replaces it.
            if (Text == "0" && EmptyValue == 0)
                SelectAll();
            else
                CaretIndex = Math.Min(Math.Max(caretIndex, 0), Text.Length);
        }

        /// <summary>
        /// True only for text data that is not blank and parses as an int; surrounding whitespace
        /// is accepted. Range is not checked here: out-of-range values are clamped on commit.
        /// </summary>
        private static bool IsDataValid(IDataObject data)
        {
            // This method checks the data on the clipboard/dragdrop to see if it consist of a
            // valid integer numeric value.

            bool isValid = false;

            if (data != null)
            {
                // Get data in text format
                string text = data.GetData(DataFormats.Text) as string;

                // Check if the validity of the data remove leading/trailing white spaces
                if (!String.IsNullOrEmpty(text?.Trim()))
                {
                    int iVal;
                    if (Int32.TryParse(text, out iVal))
                    {
                        // Set variable accordingly
                        isValid = true;
                    }
                }
            }

            return isValid;
        }

        #endregion

        #region Dependency property defintions and callbacks

        private static void OnNumericValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IntNumericTextBox numeric = (IntNumericTextBox)d;
            numeric.OnNumericValueChanged(e);
        }

        private static void OnEmptyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IntNumericTextBox numeric = (IntNumericTextBox)d;
            numeric.OnEmptyValueChanged(e);
        }
        #endregion

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Marks the box dirty before any optional commit, because the commit returns early
            // unless the box is dirty.
            isDirty = true;
            if (UpdateOnTextChanged)
                UpdateNumericValueFromText();
        }

        #region Command handlers
        private void IncrementUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void IncrementUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int increment = Increment;
            // With no value, stepping starts from zero: Increment 1 and MinValue 5 give 5.
            if (!NumericValue.HasValue)
            {
                NumericValue = EnsureMinMaxLimits(increment);
            }
            else
            {
                int newvalue = NumericValue.Value + increment;
                string str = newvalue.ToString(GetStringFormat(newvalue));
                NumericValue = EnsureMinMaxLimits(Int32.Parse(str));
            }
            ValueChanged?.Invoke(this,EventArgs.Empty);
        }

        private void IncrementDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void IncrementDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int increment = Increment;
            if (!NumericValue.HasValue)
            {
                NumericValue = EnsureMinMaxLimits(-increment);
            }
            else
            {
                int newvalue = NumericValue.Value -increment;
                string str = newvalue.ToString(GetStringFormat(newvalue));
                NumericValue = EnsureMinMaxLimits(Int32.Parse(str));
            }
            ValueChanged?.Invoke(this,EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Max is applied last, so it wins if MinValue exceeds MaxValue: with Min 10 and Max 5, a
        /// value of 7 gives 5.
        /// </summary>
        private int EnsureMinMaxLimits(int val)
        {
            return Math.Min(MaxValue, Math.Max(MinValue, val));
        }
        /// <summary>
        /// Returns "G" for every value, null included.
        /// </summary>
        private static string GetStringFormat(int? value)
        {
            return "G";
        }
    }
}
