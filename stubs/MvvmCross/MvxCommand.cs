// Stand-in for MvvmCross (library not served here): commands. CanExecuteChanged goes through the
// IMvxCommandHelper registered in IoC (the app registers MvxStrongCommandHelper). An async
// command counts its running executions; without concurrent executions a second Execute is
// ignored and CanExecute is false while one runs, and Cancel cancels the token the running
// executions were given.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Commands
{
    public interface IMvxCommandHelper
    {
        event EventHandler CanExecuteChanged;
        void RaiseCanExecuteChanged(object sender);
    }

    public class MvxStrongCommandHelper : IMvxCommandHelper
    {
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged(object sender) => CanExecuteChanged?.Invoke(sender, EventArgs.Empty);
    }

    public interface IMvxCommand : ICommand
    {
        void RaiseCanExecuteChanged();
        void Execute();
    }

    public interface IMvxCommand<T> : ICommand
    {
        void Execute(T parameter);
    }

    public interface IMvxAsyncCommand : IMvxCommand
    {
        Task ExecuteAsync(object parameter = null);
        void Cancel();
    }

    public interface IMvxAsyncCommand<T> : IMvxCommand<T>
    {
        Task ExecuteAsync(T parameter);
    }

    public abstract class MvxCommandBase
    {
        private readonly IMvxCommandHelper _helper;

        protected MvxCommandBase()
        {
            try
            {
                _helper = Mvx.IoCProvider.Resolve<IMvxCommandHelper>();
            }
            catch (Exception)
            {
                // With no helper registered, this stub falls back to a strong-reference helper,
                // where MvvmCross falls back to its weak-reference one.
                _helper = new MvxStrongCommandHelper();
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add => _helper.CanExecuteChanged += value;
            remove => _helper.CanExecuteChanged -= value;
        }

        // Raised on the UI thread, as MvvmCross does, since the bound views are changed there.
        public void RaiseCanExecuteChanged() => MvvmCross.Base.MvxMainThread.Post(() => _helper.RaiseCanExecuteChanged(this));

        protected static T Cast<T>(object parameter) => parameter is T typed ? typed : default;
    }

    public class MvxCommand : MvxCommandBase, IMvxCommand
    {
        private readonly Action _execute;

        /// <summary>
        /// This stub takes no canExecute function, so CanExecute is always true; MvvmCross's
        /// MvxCommand accepts one and consults it.
        /// </summary>
        public MvxCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute() => true;

        public bool CanExecute(object parameter) => true;

        public void Execute() => _execute();

        public void Execute(object parameter) => _execute();
    }

    public class MvxCommand<T> : MvxCommandBase, IMvxCommand<T>
    {
        private readonly Action<T> _execute;

        public MvxCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(T parameter) => _execute(parameter);

        public void Execute(object parameter) => _execute(Cast<T>(parameter));
    }

    public abstract class MvxAsyncCommandBase : MvxCommandBase
    {
        private readonly bool _allowConcurrentExecutions;
        private readonly object _gate = new object();
        private CancellationTokenSource _cancellation;
        private int _running;

        protected MvxAsyncCommandBase(bool allowConcurrentExecutions)
        {
            _allowConcurrentExecutions = allowConcurrentExecutions;
        }

        public bool IsRunning => _running > 0;

        public void Cancel()
        {
            lock (_gate)
                _cancellation?.Cancel();
        }

        protected bool MayStart => _allowConcurrentExecutions || !IsRunning;

        protected async Task Run(Func<CancellationToken, Task> execute)
        {
            CancellationToken token;
            lock (_gate)
            {
                if (!MayStart)
                    return;
                if (_running++ == 0)
                    _cancellation = new CancellationTokenSource();
                token = _cancellation.Token;
            }
            RaiseCanExecuteChanged();
            try
            {
                await execute(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                lock (_gate)
                {
                    if (--_running == 0)
                    {
                        _cancellation.Dispose();
                        _cancellation = null;
                    }
                }
                RaiseCanExecuteChanged();
            }
        }
    }

    public class MvxAsyncCommand : MvxAsyncCommandBase, IMvxAsyncCommand
    {
        private readonly Func<CancellationToken, Task> _execute;
        private readonly Func<bool> _canExecute;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : this(token => execute(), canExecute, allowConcurrentExecutions)
        {
        }

        public MvxAsyncCommand(Func<CancellationToken, Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute() => MayStart && (_canExecute?.Invoke() ?? true);

        public bool CanExecute(object parameter) => CanExecute();

        public async void Execute() => await ExecuteAsync();

        public async Task ExecuteAsync(object parameter = null)
        {
            if (CanExecute())
                await Run(_execute);
        }

        public void Execute(object parameter) => Execute();
    }

    public class MvxAsyncCommand<T> : MvxAsyncCommandBase, IMvxAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;

        /// <summary>
        /// This stub takes no canExecute function, never allows concurrent executions and passes no
        /// cancellation token to the execution; MvvmCross's MvxAsyncCommand&lt;T&gt; takes both
        /// options and has overloads that pass the token.
        /// </summary>
        public MvxAsyncCommand(Func<T, Task> execute)
            : base(false)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => MayStart;

        // Run starts nothing while an execution is running.
        public Task ExecuteAsync(T parameter) => Run(token => _execute(parameter));

        public async void Execute(T parameter) => await ExecuteAsync(parameter);

        public void Execute(object parameter) => Execute(Cast<T>(parameter));
    }
}
