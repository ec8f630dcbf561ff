/*
 * Wraps a parameterless action as an always-executable ICommand. The command parameter is ignored,
 * and the action's exceptions reach the caller of Execute.
 */
using System;
using System.Windows.Input;

namespace JalveRen.Utils
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
