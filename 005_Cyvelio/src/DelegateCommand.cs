/*
 * Wraps delegates as a WPF ICommand: Execute calls the action if one was given, and with no
 * predicate the command counts as always executable.
 */
using System;
using System.Windows.Input;

namespace Cyvelio {
    public sealed class DelegateCommand : ICommand {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecuteMethod = null) {
            this.execute = execute;
            this.canExecute = canExecuteMethod;
        }

        public bool CanExecute(object parameter) {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter) {
            if ( execute != null )
                execute(parameter);
        }

        #region ICommand Members

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so WPF re-asks CanExecute whenever it
        /// suggests a requery, with no manual raise.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        #endregion
    }
}
