/*
 * Adapts an action and an optional predicate to the WPF ICommand interface.
 */
using System;
using System.Windows.Input;

namespace Cyvelio
{
    public sealed class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public DelegateCommand(
          Action<object> execute,
          Func<object, bool> canExecuteMethod = null)
        {
            this.execute = execute;
            this.canExecute = canExecuteMethod;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return (this.canExecute == null) || this.canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            if (this.execute != null)
                this.execute(parameter);
        }

        /// <summary>
        /// Handlers join CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
        /// input and focus events. The class cannot raise the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
