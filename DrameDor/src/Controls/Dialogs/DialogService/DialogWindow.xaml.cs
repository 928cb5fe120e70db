using System.Windows;

namespace DrameDor.Controls.Dialogs.DialogService
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary>
        /// Shows whatever dialog view model DialogService sets as its DataContext.
        /// </summary>
        public DialogWindow()
        {
            this.InitializeComponent();
        }
    }
}
