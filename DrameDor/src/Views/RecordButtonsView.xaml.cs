/*
 * Code-behind for the record buttons view; it only loads the layout defined in XAML and has no
 * logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Serilog;
using DrameDor.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for RecordButtonsView.xaml
    /// </summary>
    public partial class RecordButtonsView : UserControl
    {
        public RecordButtonsView()
        {
            InitializeComponent();
        }
    }
}
