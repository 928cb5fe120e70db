/*
 * A ToggleButton that adds ten Brush dependency properties, HighlightColor1 through
 * HighlightColor10, which a style or template can bind to. The class holds no logic of its own.
 * Each property is just a CLR wrapper over GetValue and SetValue, so values from XAML, styles,
 * bindings or animations all go through the WPF property system. The static constructor points the
 * default style key at this type, so lookup uses a style keyed to ColorChangeToggleButton instead
 * of the plain ToggleButton style.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace DrameDor.Controls
{

    public class ColorChangeToggleButton : ToggleButton
    {
        /// <summary>
        /// Registered under the name HighlightColor1, and the string must match the wrapper name
        /// for XAML and bindings to resolve it. The default is one black SolidColorBrush, created
        /// at registration and shared by every button that leaves the property unset.
        /// </summary>
        public static readonly DependencyProperty HighlightColor1Property = DependencyProperty.Register("HighlightColor1", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        /// <summary>
        /// XAML and bindings set the value through SetValue directly and bypass this getter and
        /// setter, so logic added here would not run for them.
        /// </summary>
        public Brush HighlightColor1
        {
            get { return (Brush)GetValue(HighlightColor1Property); }
            set { SetValue(HighlightColor1Property, value); }
        }
        public static readonly DependencyProperty HighlightColor2Property = DependencyProperty.Register("HighlightColor2", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor2
        {
            get { return (Brush)GetValue(HighlightColor2Property); }
            set { SetValue(HighlightColor2Property, value); }
        }
        /// <summary>
        /// Same registration pattern as the first, with its own shared black default.
        /// </summary>
        public static readonly DependencyProperty HighlightColor3Property = DependencyProperty.Register("HighlightColor3", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor3
        {
            get { return (Brush)GetValue(HighlightColor3Property); }
            set { SetValue(HighlightColor3Property, value); }
        }
        public static readonly DependencyProperty HighlightColor4Property = DependencyProperty.Register("HighlightColor4", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor4
        {
            get { return (Brush)GetValue(HighlightColor4Property); }
            set { SetValue(HighlightColor4Property, value); }
        }
        public static readonly DependencyProperty HighlightColor5Property = DependencyProperty.Register("HighlightColor5", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor5
        {
            get { return (Brush)GetValue(HighlightColor5Property); }
            set { SetValue(HighlightColor5Property, value); }
        }
        public static readonly DependencyProperty HighlightColor6Property = DependencyProperty.Register("HighlightColor6", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor6
        {
            get { return (Brush)GetValue(HighlightColor6Property); }
            set { SetValue(HighlightColor6Property, value); }
        }
        public static readonly DependencyProperty HighlightColor7Property = DependencyProperty.Register("HighlightColor7", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor7
        {
            get { return (Brush)GetValue(HighlightColor7Property); }
            set { SetValue(HighlightColor7Property, value); }
        }
        public static readonly DependencyProperty HighlightColor8Property = DependencyProperty.Register("HighlightColor8", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor8
        {
            get { return (Brush)GetValue(HighlightColor8Property); }
            set { SetValue(HighlightColor8Property, value); }
        }
        public static readonly DependencyProperty HighlightColor9Property = DependencyProperty.Register("HighlightColor9", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor9
        {
            get { return (Brush)GetValue(HighlightColor9Property); }
            set { SetValue(HighlightColor9Property, value); }
        }
        /// <summary>
        /// Last of the ten, built exactly like the others.
        /// </summary>
        public static readonly DependencyProperty HighlightColor10Property = DependencyProperty.Register("HighlightColor10", typeof(Brush), typeof(ColorChangeToggleButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public Brush HighlightColor10
        {
            get { return (Brush)GetValue(HighlightColor10Property); }
            set { SetValue(HighlightColor10Property, value); }
        }
        /// <summary>
        /// Runs once before first use of the type. Without this override the control would resolve
        /// ToggleButton's default style.
        /// </summary>
        static ColorChangeToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorChangeToggleButton), new FrameworkPropertyMetadata(typeof(ColorChangeToggleButton)));
        }
    }
}
