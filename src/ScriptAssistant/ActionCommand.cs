using System;
using System.Windows.Input;

namespace ScriptAssistant
{
    /// <summary>
    /// A command that is always executable and runs the given action.
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A null action passed to the constructor only fails here, at execution time.
        /// </summary>
        public void Execute(object parameter) => _action();

        /// <summary>
        /// CanExecute is constant, so there is never a change to raise; subscriptions are accepted
        /// and dropped.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
