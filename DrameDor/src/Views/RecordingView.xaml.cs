/*
 * Code-behind for the recording surface: a left mouse click or the Enter key moves keyboard focus
 * onto the control itself.
 */
using This.ViewModels;
using System.Windows;
using System.Windows.Input;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Services;
using System.Windows.Controls;

namespace DrameDor.Views {
    /*
     * XAML Canvus for painting etc. to go on
     */
    public partial class RecordingView : UserControl {
        public RecordingView() {
            InitializeComponent();
            KeyDown += ProcessKeyDown;
            MouseDown += ProcessMouseDown;
        }

        /// <summary>
        /// Only the left button takes focus; other buttons leave focus where it is.
        /// </summary>
        private void ProcessMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                Focus();
            }
        }

        private void ProcessKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                Focus();
            }
        }
    }
}
