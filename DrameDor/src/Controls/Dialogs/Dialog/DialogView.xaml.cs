/*
 * Code-behind for the dialog's content view; its constructor only loads the layout defined in the
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DrameDor.Controls.Dialogs.DialogService;

namespace DrameDor.Controls.Dialogs.Dialog
{
    /// <summary>
    /// Interaction logic for DialogView.xaml
    /// </summary>
    public partial class DialogView : UserControl
    {
        public DialogView()
        {
            this.InitializeComponent();
        }
    }
}
