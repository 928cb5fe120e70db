/*
 * Base view model for dialogs, holding the title, the message and the window it controls.
 * CloseDialogWithResult stores the result first, then sets the window's DialogResult to true,
 * which ends the modal ShowDialog call and closes the window.
 */
using System.Windows;

namespace DrameDor.Controls.Dialogs.DialogService
{
    public abstract class DialogViewModelBase
    {
        private Window window;

        public DialogResult UserDialogResult { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }

        public DialogViewModelBase(string title, string message, Window dialogWindow)
        {
            window = dialogWindow;
            Title = title;
            Message = message;
        }

        public void CloseDialogWithResult(DialogResult result)
        {
            UserDialogResult = result;
            if (window != null)
            {
                window.DialogResult = true;
            }
        }
    }
}
