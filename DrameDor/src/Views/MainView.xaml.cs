/*
 * Returns keyboard focus to this control itself whenever it receives a left mouse button press or
 * the Escape key. Both handlers are attached in the constructor after InitializeComponent, to the
 * control's own KeyDown and MouseDown events.
 */
using System.Windows;
using System.Windows.Input;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : System.Windows.Controls.UserControl
    {
        public MainView()
        {
            InitializeComponent();

            KeyDown += ProcessKeyDown;
            MouseDown += ProcessMouseDown;
        }

        private void ProcessMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                Focus();
            }
        }

        private void ProcessKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Focus();
            }
        }
    }
}
