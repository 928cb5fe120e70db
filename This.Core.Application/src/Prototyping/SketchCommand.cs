/*
 * Pairs an ICommand with a display header taken from the command's own text. When no text is
 * available, the header falls back to the command's full type name.
 */
using System;
using This.Commands;
using This.Internal;
using System.Windows.Input;

namespace This.Prototyping {
    public class SketchCommand {
        public ICommand Command { get; set; }
        public string Header { get; set; }

        /// <summary>
        /// From a CommandBinding, only RoutedUICommand text is considered.
        /// </summary>
        public SketchCommand(CommandBinding commandBinding) {
            Guard.ThrowArgumentNullException(commandBinding);

            string header = null;

            this.Command = commandBinding.Command;

            if(this.Command is RoutedUICommand command)
                header = command.Text;

            // Null or empty text falls back to the type name: a RoutedUICommand whose Text is ""
            // gets the header "System.Windows.Input.RoutedUICommand".
            if (String.IsNullOrEmpty(header)) 
                header = this.Command.GetType().ToString();

            this.Header = header;
        }

        public SketchCommand(ICommand command) {
            Guard.ThrowArgumentNullException(command);

            string header = null;

            this.Command = command;

            // HeaderedCommand is checked first, so its Header wins over RoutedUICommand text if a
            // command is both.
            if(this.Command is HeaderedCommand headeredCommand)
                header = headeredCommand.Header;
            else if(this.Command is RoutedUICommand)
                header = ((RoutedUICommand)this.Command).Text;

            if(String.IsNullOrEmpty(header))
                header = this.Command.GetType().ToString();

            this.Header = header;
        }
    }
}
