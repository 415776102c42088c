// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.RelayCommand): a command that
// runs a delegate. With useCommandManager the WPF command manager re-queries CanExecute.
using System.Windows.Input;

namespace ArcGIS.Desktop.Framework
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<bool>? _canExecute;
        private readonly bool _useCommandManager;
        private EventHandler? _canExecuteChanged;

        public RelayCommand(Action execute, Func<bool>? canExecute = null, bool useCommandManager = false, bool disableOnRun = false)
            : this(_ => execute(), canExecute, useCommandManager, disableOnRun)
        {
        }

        public RelayCommand(Action execute, bool useCommandManager)
            : this(execute, null, useCommandManager)
        {
        }

        /// <param name="disableOnRun">a view option of the host; the stand-in ignores it.</param>
        public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null, bool useCommandManager = false, bool disableOnRun = false)
        {
            _execute = execute;
            _canExecute = canExecute;
            _useCommandManager = useCommandManager;
        }

        public event EventHandler? CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                if (_useCommandManager)
                    AddRequery(value);
            }
            remove
            {
                _canExecuteChanged -= value;
                if (_useCommandManager)
                    RemoveRequery(value);
            }
        }

        // Apart so that WPF is reached only when a WPF view binds the command.
        private static void AddRequery(EventHandler? handler) => CommandManager.RequerySuggested += handler;
        private static void RemoveRequery(EventHandler? handler) => CommandManager.RequerySuggested -= handler;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
