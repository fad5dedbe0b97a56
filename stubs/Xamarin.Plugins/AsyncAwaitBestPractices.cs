// Stand-in for AsyncAwaitBestPractices.MVVM: commands whose execution awaits a Task, asks the
// can-execute delegate first, and hands exceptions to the handler given at construction.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM
{
    public interface IAsyncCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }

    public interface IAsyncCommand<T> : ICommand
    {
        void RaiseCanExecuteChanged();
    }

    public class AsyncCommand : IAsyncCommand
    {
        readonly Func<object, Task> execute;
        readonly Func<object, bool> canExecute;
        readonly Action<Exception> onException;

        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null)
            : this(execute == null ? null : (Func<object, Task>)(parameter => execute()), canExecute, onException)
        {
        }

        protected AsyncCommand(Func<object, Task> execute, Func<object, bool> canExecute, Action<Exception> onException)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
            this.onException = onException;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                Awaiting.Run(() => execute(parameter), onException);
        }
    }

    public class AsyncCommand<T> : AsyncCommand, IAsyncCommand<T>
    {
        public AsyncCommand(Func<T, Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null)
            : base(execute == null ? null : (Func<object, Task>)(parameter => execute((T)parameter)), canExecute, onException)
        {
        }
    }

    static class Awaiting
    {
        /// <summary>
        /// Awaits the command's Task. An exception goes to the handler when there is one;
        /// without one it is thrown on the caller's context, as from any async event handler.
        /// </summary>
        public static async void Run(Func<Task> execute, Action<Exception> onException)
        {
            try
            {
                await execute();
            }
            catch (Exception exception) when (onException != null)
            {
                onException(exception);
            }
        }
    }
}
