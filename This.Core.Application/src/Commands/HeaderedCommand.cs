using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace This.Commands
{
    /// <summary>
    /// Base for commands with a display header and optional key gestures; CanExecute and Execute
    /// forward to the derived overrides.
    /// </summary>
    public abstract class HeaderedCommand : ICommand
    {
        List<KeyGesture> keyGestures;

        public string Header { get; private set; }

        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        public virtual event EventHandler CanExecuteChanged;

        public HeaderedCommand(string header)
        {
            Header = header;
        }

        /// <summary>
        /// Created on first access, so reading this allocates an empty list; HasKeyGestures checks
        /// the field and does not.
        /// </summary>
        public List<KeyGesture> KeyGestures
        {
            get
            {
                if (keyGestures == null)
                    keyGestures = new List<KeyGesture>();
                return keyGestures;
            }
        }

        /// <summary>
        /// Null, not an empty string, when there are no gestures; otherwise the gestures are joined
        /// with ", " in the current UI culture.
        /// </summary>
        public string KeyGesturesHeader
        {
            get
            {
                if (!HasKeyGestures)
                    return null;
                return String.Join(", ",
                    keyGestures.Select(k => k.GetDisplayStringForCulture(CultureInfo.CurrentUICulture)));
            }
        }

        internal bool HasKeyGestures { get { return (keyGestures != null && keyGestures.Count > 0); } }

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public bool CanExecute(object parameter)
        {
            return OnCanExecute(parameter);
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public void Execute(object parameter)
        {
            OnExecute(parameter);
        }

        /// <summary>
        /// Raises the <see cref="ICommand.CanExecuteChanged"/> event.
        /// </summary>
        public virtual void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected abstract bool OnCanExecute(object parameter);

        protected abstract void OnExecute(object parameter);
    }
}
