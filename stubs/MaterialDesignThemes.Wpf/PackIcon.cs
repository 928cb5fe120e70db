// Stand-in for MaterialDesignThemes.Wpf (not served): PackIcon with the icon kinds that
// DrameDor's XAML uses, each drawn as a plain text glyph.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only these ten kinds exist here, unlike the package's long list of kinds, and each is drawn
    /// as one Unicode character in the TextBlock's font rather than as the package's vector path.
    /// </summary>
    public enum PackIconKind
    {
        None,
        Alert,
        ArrowLeft,
        CheckCircle,
        Close,
        CloseCircle,
        VolumeHigh,
        WindowMaximize,
        WindowMinimize,
        WindowRestore
    }

    public class PackIcon : TextBlock
    {
        private static readonly Dictionary<PackIconKind, string> glyphs = new Dictionary<PackIconKind, string>
        {
            [PackIconKind.None] = "",
            [PackIconKind.Alert] = "\u26A0",
            [PackIconKind.ArrowLeft] = "\u2190",
            [PackIconKind.CheckCircle] = "\u2714",
            [PackIconKind.Close] = "\u2715",
            [PackIconKind.CloseCircle] = "\u2297",
            [PackIconKind.VolumeHigh] = "\u266A",
            [PackIconKind.WindowMaximize] = "\u25A1",
            [PackIconKind.WindowMinimize] = "\u2013",
            [PackIconKind.WindowRestore] = "\u2750",
        };

        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.None, (d, e) => ((PackIcon)d).Text = glyphs[(PackIconKind)e.NewValue]));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
