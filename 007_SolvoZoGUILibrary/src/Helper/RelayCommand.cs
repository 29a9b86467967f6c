/*
 * Adapts a delegate to ICommand for WPF bindings. A null action is rejected at construction, and a
 * null predicate makes the command always executable.
 */
using System;
using System.Windows.Input;


namespace SolvoZo.GUILibrary.Helper
{
  public class RelayCommand : ICommand
  {
    private readonly Action<object> action;
    private readonly Predicate<object> canExecute;

    public RelayCommand(Action<object> execute) : this(execute, null)
    {
    }

    public RelayCommand(Action<object> action, Predicate<object> canExecute)
    {
      if (action == null) throw new ArgumentNullException("action");

      this.action = action;
      this.canExecute = canExecute;
    }


    public bool CanExecute(object parameter)
    {
      return canExecute == null || canExecute(parameter);
    }


    /// <summary>
    /// Subscribers are handed to CommandManager.RequerySuggested, so WPF re-polls CanExecute on its
    /// own. This class never raises the event itself.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }


    public void Execute(object parameter)
    {
      action(parameter);
    }
  }
}
