/*
 * A TextBox whose template can bind to HasText, Placeholder and SearchIconPathStyle, and may
 * supply a PART_ClearButton that empties the text. OnTextChanged recomputes HasText after every
 * edit, so clearing through the button also turns HasText back to false. The static constructor
 * registers the three dependency properties and overrides the default style key, so the theme
 * style keyed by SearchBox is applied.
 */
using System.Windows;
using System.Windows.Controls;

namespace This.Controls {
  public class SearchBox : TextBox {
    public bool HasText {
      get { return (bool) GetValue(HasTextProperty); }
      set { SetValue(HasTextProperty, value); }
    } //prop.HasText

    protected virtual void OnHasTextChanged(bool newValue, bool oldValue) {}
    private static void OnHasTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      if (sender is SearchBox item) item.OnHasTextChanged((bool) e.NewValue, (bool) e.OldValue);
    } //OnHasTextChanged


    public Style SearchIconPathStyle {
      get { return (Style) GetValue(SearchIconPathStyleProperty); }
      set { SetValue(SearchIconPathStyleProperty, value); }
    } //prop.SearchIconPathStyle

    protected virtual void OnSearchIconPathStyleChanged(Style newValue, Style oldValue) {}
    private static void OnSearchIconPathStyleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      if (sender is SearchBox item) item.OnSearchIconPathStyleChanged((Style) e.NewValue, (Style) e.OldValue);
    } //OnSearchIconPathStyleChanged


    public string Placeholder {
      get { return (string) GetValue(PlaceholderProperty); }
      set { SetValue(PlaceholderProperty, value); }
    } //prop.Placeholder

    protected virtual void OnPlaceholderChanged(string newValue, string oldValue) {}
    private static void OnPlaceholderChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      if (sender is SearchBox item) item.OnPlaceholderChanged((string) e.NewValue, (string) e.OldValue);
    } //OnPlaceholderChanged


    /// <summary>
    /// HasText starts false and Placeholder starts as "Suche" until a style, binding or setter
    /// changes them.
    /// </summary>
    static SearchBox() {
      HasTextProperty = DependencyProperty.Register("HasText", typeof(bool), typeof(SearchBox),
                                                    new UIPropertyMetadata(false, OnHasTextChanged));
      SearchIconPathStyleProperty = DependencyProperty.Register("SearchIconPathStyle", typeof(Style), typeof(SearchBox),
                                                                new UIPropertyMetadata(null, OnSearchIconPathStyleChanged));
      PlaceholderProperty = DependencyProperty.Register("Placeholder", typeof(string), typeof(SearchBox),
                                                        new UIPropertyMetadata("Suche", OnPlaceholderChanged));
      // Without this override the control would keep using the TextBox default style key.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBox),
                                               new FrameworkPropertyMetadata(typeof(SearchBox)));
    } //ctor

    public override void OnApplyTemplate() {
      base.OnApplyTemplate();

      // Detaching from the previous button first keeps a re-applied template from leaving the
      // handler on the old button or attaching it twice.
      if (clearButton != null) clearButton.Click -= OnClearButton;
      // A template without this part yields null, and the clear feature is then simply absent.
      clearButton = GetTemplateChild("PART_ClearButton") as Button;
      if (clearButton != null) clearButton.Click += OnClearButton;
    } //meth.OnApplyTemplate

    private void OnClearButton(object sender, RoutedEventArgs e) {
      Text = string.Empty;
    } //meth.OnClearButton


    protected override void OnTextChanged(TextChangedEventArgs e) {
      base.OnTextChanged(e);

      // Null and empty text both count as no text.
      HasText = !string.IsNullOrEmpty(Text);
    } //meth.OnTextChanged


    private Button clearButton;


    public static readonly DependencyProperty HasTextProperty;

    public static readonly DependencyProperty SearchIconPathStyleProperty;

    public static readonly DependencyProperty PlaceholderProperty;
  } //SearchBox
} //ns
