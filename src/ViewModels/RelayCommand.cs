using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LantaRa.ViewModels
{
    /// <summary>
    /// Command over an action; a null predicate means always enabled. WPF re-queries CanExecute
    /// through CommandManager.RequerySuggested, so no caller raises CanExecuteChanged by hand.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();
    }

    /// <summary>
    /// Command that passes its CommandParameter, such as a NavigationTab or a folder string, to the
    /// action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute((T)parameter!);
    }

    /// <summary>
    /// Command over an async action, run as async void as WPF commands are; the view models guard
    /// overlapping runs with their own IsBusy.
    /// </summary>
    public class AsyncRelayCommand : RelayCommand
    {
        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
            : base(async () => await execute(), canExecute)
        {
        }
    }
}
