/*
 * Opens modal dialogs and returns the chosen DialogResult. The public overloads create a
 * DialogWindow, set its owner and build a DialogViewModel. The private overload attaches that view
 * model as DataContext, blocks in ShowDialog until the window closes, then reads the result back
 * from the view model.
 */
using System.Linq;
using System.Windows;
using DrameDor.Controls.Dialogs.Dialog;

namespace DrameDor.Controls.Dialogs.DialogService
{
    public static class DialogService
    {
        public static DialogResult OpenDialog(string title, string message, params DialogResult[] options)
        {
            var dialogWindow = new DialogWindow();
            // The owner is the first open MainWindow, or no owner if none is open.
            dialogWindow.Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            var vm = new DialogViewModel(title, message, dialogWindow, options);

            return OpenDialog(vm, dialogWindow);
        }

        public static DialogResult OpenDialog(string title, string message, Window parentWindow, params DialogResult[] options)
        {
            var dialogWindow = new DialogWindow();

            if (parentWindow != null)
            {
                dialogWindow.Owner = parentWindow;
            }

            var vm = new DialogViewModel(title, message, dialogWindow, options);

            return OpenDialog(vm, dialogWindow);
        }

        private static DialogResult OpenDialog(DialogViewModelBase vm, Window dialogWindow)
        {
            dialogWindow.DataContext = vm;
            dialogWindow.ShowDialog();
            // UserDialogResult is null unless CloseDialogWithResult ran before the window closed.
            return (dialogWindow.DataContext as DialogViewModelBase).UserDialogResult;
        }
    }
}
