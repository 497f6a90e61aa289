/*
 * Wraps a parameterless action and optional guard as a WPF command; command parameters are
 * ignored, and enablement is re-queried through the global CommandManager signal.
 */
using System.Windows.Input;

namespace HiNC_2025_win_desktop.Common;

/// <summary>
/// RelayCommand - implements ICommand for MVVM command binding.
/// </summary>
public class RelayCommand : ICommand {
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null) {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no guard the command stays enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
