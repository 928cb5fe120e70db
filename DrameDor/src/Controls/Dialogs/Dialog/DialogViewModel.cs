/*
 * View model for a dialog's option buttons. It keeps the options to show. Its ResultCommand, given
 * a DialogResult parameter, raises ButtonClicked and then closes the dialog through the base class
 * with that result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;

namespace DrameDor.Controls.Dialogs.Dialog
{
    public class DialogViewModel : DialogViewModelBase
    {
        public ICommand ResultCommand { get; set; }

        /// <summary>
        /// Starting with an empty handler means raising the event needs no null check when nothing
        /// has subscribed.
        /// </summary>
        public event EventHandler ButtonClicked = (a, b) => { };

        public ObservableCollection<DialogResult> Options { get; set; }

        public DialogViewModel(string title, string message, Window dialogWindow, params DialogResult[] options ) : base(title, message, dialogWindow)
        {
            
            // A null or empty options array falls back to a single Ok option, so Options is never
            // empty after construction.
            if (options == null || !options.Any())
            {
                options = new[] { DialogResult.Ok };
            }

            Options = new ObservableCollection<DialogResult>(options);

            ResultCommand = new SimpleCommand(
                (result) =>
                {
                    // Parameters that are not a DialogResult are ignored, and the dialog stays
                    // open.
                    if (result is DialogResult resultAsEnum)
                    {
                        ButtonClicked(this, new GenericEventArgs<DialogResult>(resultAsEnum));
                        CloseDialogWithResult(resultAsEnum);
                    }
                }
                , null);
        }
    }
}
