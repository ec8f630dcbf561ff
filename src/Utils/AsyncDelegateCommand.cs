/*
 * Wraps an asynchronous delegate as an ICommand that is always executable.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JalveRen.Utils
{
    /// <summary>
    /// Command that runs an asynchronous action.
    /// </summary>
    public class AsyncDelegateCommand : ICommand
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        private readonly Func<object, Task> execute;

        public AsyncDelegateCommand(Func<object, Task> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are dropped and the event is never raised, so bound controls never re-query
        /// CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Returns to the caller at the first incomplete await, so a second Execute can start while
        /// the first still runs. Exceptions are logged and swallowed.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                await execute(parameter);
            }
            catch (Exception e)
            {
                // an exception must not escape an async void method
                LOGGER.Error(e, "command failed");
            }
        }
    }
}
