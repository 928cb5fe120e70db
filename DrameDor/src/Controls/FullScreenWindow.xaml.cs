/*
 * A window that opens borderless and maximized; these are set before InitializeComponent, so XAML
 * attributes can still override them.
 */
using System.Windows;

namespace DrameDor.Controls
{

    /// <summary>
    /// Interaction logic for FullScreenWindow.xaml
    /// </summary>
    public partial class FullScreenWindow : Window
    {
        public FullScreenWindow()
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            InitializeComponent();
        }
    }
}
