/*
 * Wraps async delegates as WPF commands that expose their running task through a
 * NotifyTaskCompletion and stay disabled while they run. Execute calls the subclass's
 * ExecuteAsync. That method first awaits PrepareExecuteTask to take the optional shared lock and
 * mark the command busy, then passes the delegate's task to ExecuteTaskAsync to be watched, and
 * finally disposes the lock. Commands given the same state from CreateSharedState run one at a
 * time through its lock and read Busy from it. The cancellable variants also drive a canceller
 * command whose token goes to the delegate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Zalmerix.Support
{
    /// <summary>
    /// T is the result type carried by the typed watcher; the commands without a result use object.
    /// </summary>
    public abstract class AsyncCommandBase<T> : IAsyncCommand, ICommand, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Null when no state, or a state of another type, was given; every lock step below is then
        /// skipped.
        /// </summary>
        AsyncCommandBase<T>.SharedExecutionState _sharedState;
        readonly Func<bool> _canExecute;
        /// <summary>
        /// Placeholder made fresh for each run by PrepareExecuteTask and completed in the finally
        /// of ExecuteTaskAsync.
        /// </summary>
        TaskCompletionSource<T> tcs;

        public abstract Task ExecuteAsync(object parameter);

        // 共通状態作成メソッド
        public static ISharedExecutionState CreateSharedState()
        {
            // The returned state is meant to be passed to several command constructors so that
            // they share one lock.
            return new SharedExecutionState();
        }

        // 共通状態プロパティ
        public ISharedExecutionState SharedState
        {
            get { return _sharedState; }
        }

        protected AsyncCommandBase(Func<bool> canExecute, ISharedExecutionState sharedState)
        {
            // Starts with an already-completed typed watcher, so Busy is false and the subclasses'
            // typed Execution cast succeeds before the first run.
            Execution = new NotifyTaskCompletion<T>(Task.FromResult(default(T)));   // ダミーの値で初期化しておく
            _canExecute = canExecute;
            // The cast keeps only the nested SharedExecutionState type that CreateSharedState
            // returns; for null or any other implementation, _sharedState is null and runs take no
            // lock.
            _sharedState = sharedState as SharedExecutionState;
        }

        /// <summary>
        /// A canExecute that returns true still gives false while Busy is true, so the control
        /// stays disabled during a run or while the shared lock is held.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // 排他有無と条件メソッドのチェック
            return (_canExecute == null || _canExecute()) && !Busy;
        }

        // コマンド実行要求
        public async void Execute(object parameter)
        {
            // ICommand requires a void Execute, so the task cannot be returned here; code that
            // needs to await the run calls ExecuteAsync directly.
            await ExecuteAsync(parameter);
        }

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so WPF requeries CanExecute whenever
        /// InvalidateRequerySuggested is called, not per command.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Besides asking WPF to requery CanExecute, it raises Execution and Busy so bindings to
        /// those refresh; it is called when a run starts, when it ends and when the shared lock is
        /// released.
        /// </summary>
        protected void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
            RaisePropertyChanged(e_Execution);
            RaisePropertyChanged(e_Busy);
        }

        public NotifyTaskCompletion Execution { get; private set; }

        /// <summary>
        /// Must be awaited before the delegate is invoked; the returned disposer, null when there
        /// is no shared state, must be disposed after ExecuteTaskAsync to give the lock back.
        /// </summary>
        protected async Task<IDisposable> PrepareExecuteTask()
        {
            // Take out the execution lock if possibe.
            IDisposable lockDisposer = null;
            // RaiseCanExecuteChanged is the release callback, so this command's CanExecute and
            // Busy are refreshed once the lock is freed.
            var lockTask = _sharedState?.LockAsync(RaiseCanExecuteChanged);
            if (lockTask != null)
            {
                lockDisposer = await lockTask;
            }

            // Until the real task is handed over, Execution watches this unfinished placeholder,
            // so Busy is true while the delegate's synchronous part runs.
            tcs = new TaskCompletionSource<T>();
            Execution = new NotifyTaskCompletion<T>(tcs.Task);

            // Set busy
            RaiseCanExecuteChanged();

            return lockDisposer;
        }

        /// <summary>
        /// t is the task the delegate has already returned, so the delegate's synchronous part is
        /// finished by the time this runs.
        /// </summary>
        protected async Task ExecuteTaskAsync(Task t)
        {
            try
            {
                // A task with the command's result type gets the typed watcher that the generic
                // commands' Execution casts to.
                Execution = t is Task<T> typed ? new NotifyTaskCompletion<T>(typed) : new NotifyTaskCompletion(t);
                // The watcher swallows the task's exception, so a faulted or canceled delegate
                // ends here normally and its outcome is read from Execution.
                await Execution.TaskCompletion;
            }
            catch
            {
                RaiseCanExecuteChanged();
                throw;
            }
            finally
            {
                // Notify the completion.
                tcs.SetResult(default(T));
                // Completes the placeholder from PrepareExecuteTask, so a binding still holding
                // that earlier Execution sees it finish.
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Takes cached argument objects such as e_Busy, so no new object is allocated for each
        /// notification.
        /// </summary>
        protected void RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // 排他動作中か否かの取得プロパティ
        public bool Busy
        {
            get
            {
                // The current run counts as busy until its watched task completes.
                if (Execution.IsNotCompleted)
                {
                    return true;
                }
                // Otherwise the command is busy only if the shared state reports Busy, which can
                // come from another command using the same lock; without shared state this is
                // false.
                return _sharedState?.Busy ?? false;
            }
        }

        /// <summary>
        /// Cached once and reused for every notification of these two properties.
        /// </summary>
        static readonly System.ComponentModel.PropertyChangedEventArgs e_Execution = new System.ComponentModel.PropertyChangedEventArgs("Execution");
        static readonly System.ComponentModel.PropertyChangedEventArgs e_Busy = new System.ComponentModel.PropertyChangedEventArgs("Busy");

        /// <summary>
        /// Lock holder shared by several commands; each acquire and each release raises Busy on
        /// this object as well.
        /// </summary>
        class SharedExecutionState : ISharedExecutionState, IDisposable, System.ComponentModel.INotifyPropertyChanged
        {
            AsyncLock locker = new AsyncLock();

            /// <summary>
            /// Explicit interface form with no callback: acquiring and releasing raise only this
            /// state's Busy notification.
            /// </summary>
            Task<IDisposable> ISharedExecutionState.LockAsync()
            {
                return this.locker.LockAsync().ContinueWith<IDisposable>(t =>
                {
                    this.PropertyChanged?.Invoke(this, e_Busy);
                    return new Wrap(() => { this.PropertyChanged?.Invoke(this, e_Busy); }, t.Result);
                });
            }

            /// <summary>
            /// Resolves once the lock is acquired and raises Busy then; the returned disposer
            /// releases the lock, runs onDisposed, and raises Busy again.
            /// </summary>
            public Task<IDisposable> LockAsync(Action onDisposed)
            {
                return this.locker.LockAsync().ContinueWith<IDisposable>(t =>
                {
                    this.PropertyChanged?.Invoke(this, e_Busy);
                    return new Wrap(() => { onDisposed(); this.PropertyChanged?.Invoke(this, e_Busy); }, t.Result);
                });
            }

            public void Dispose()
            {
                locker.Dispose();
            }

            /// <summary>
            /// 排他動作中か否かの取得プロパティ
            /// </summary>
            public bool Busy { get { return locker.Busy; } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Separate cache for the nested class, raised with this state object as sender.
            /// </summary>
            static readonly System.ComponentModel.PropertyChangedEventArgs e_Busy = new System.ComponentModel.PropertyChangedEventArgs("Busy");

            /// <summary>
            /// Disposer that runs an extra action after disposing an inner disposer.
            /// </summary>
            class Wrap : IDisposable
            {
                Action _a;
                IDisposable _d;

                public Wrap(Action a, IDisposable d)
                {
                    _a = a;
                    _d = d;
                }

                public void Dispose()
                {
                    // The inner disposer is released before the action runs, so the callbacks and
                    // Busy notifications come only after the release.
                    _d?.Dispose();
                    _a();
                }
            }

        }
    }


    /// <summary>
    /// 引数無しの非同期コマンド
    /// </summary>
    /// <remarks>コマンド実行時に引数を取らない非同期コマンドクラス。</remarks>
    public class AsyncCommand : AsyncCommandBase<object>
    {
        /// <summary>実行メソッドへのデリゲート</summary>
        readonly Func<Task> _command;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        public AsyncCommand(Func<Task> command) : this(command, null, null) { }

        /// <summary>
        /// キャンセルなしのコンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        public AsyncCommand(Func<Task> command, Func<bool> canExecute) : this(command, canExecute, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public AsyncCommand(Func<Task> command, ISharedExecutionState sharedState) : this(command, null, sharedState) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public AsyncCommand(Func<Task> command, Func<bool> canExecute, ISharedExecutionState sharedState) : base(canExecute, sharedState)
        {
            _command = command;
        }


        /// <summary>コマンド実行メソッド</summary>
        /// <param name="parameter">コマンドパラメータ</param>
        public override async Task ExecuteAsync(object parameter)
        {
            // _command() is invoked only after the lock is taken, and the using block ends only
            // after ExecuteTaskAsync finishes, so the lock is held for the whole run; a null
            // disposer is skipped by using.
            using (await PrepareExecuteTask())
            await ExecuteTaskAsync(_command());
        }

        /// <summary>
        /// Task.Delay(0) returns a completed task, so executing Empty finishes at once; the one
        /// static instance is shared by all users.
        /// </summary>
        static public AsyncCommand Empty { get; } = new AsyncCommand(() => Task.Delay(0));
    }


    /// <summary>
    /// 非同期実行とキャンセルの機能付き非同期コマンド
    /// </summary>
    public class CancellableAsyncCommand : AsyncCommandBase<object>
    {
        /// <summary>実行メソッドへのデリゲート</summary>
        readonly Func<CancellationToken, Task> _command;

        /// <summary>中止コマンド</summary>
        readonly AsyncCommandCancellerCommand _cancelCommand;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task> command) : this(command, null, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task> command, Func<bool> canExecute) : this(command, canExecute, null) { }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task> command, ISharedExecutionState sharedState) : this(command, null, sharedState) { }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task> command, Func<bool> canExecute, ISharedExecutionState sharedState) : base(canExecute, sharedState)
        {
            _command = command;
            // Each command owns its own canceller, exposed as CancelCommand.
            _cancelCommand = new AsyncCommandCancellerCommand();
        }


        /// <summary>コマンド実行メソッド</summary>
        /// <param name="parameter">コマンドパラメータ</param>
        public override async Task ExecuteAsync(object parameter)
        {
            using (await PrepareExecuteTask())
            {
                // Starting is signalled before the token is read and passed to the delegate, and
                // InProgress is raised after it.
                _cancelCommand.NotifyCommandStarting();
                RaisePropertyChanged(e_InProgress);
                try
                {
                    await ExecuteTaskAsync(_command(_cancelCommand.Token));
                }
                finally
                {
                    // Placed in finally so the canceller is reset and InProgress refreshed even
                    // when the run throws; this happens before the using block releases the lock.
                    _cancelCommand.NotifyCommandFinished();
                    RaisePropertyChanged(e_InProgress);
                }
            }
        }


        /// <summary>キャンセルコマンドの取得プロパティ</summary>
        public ICommand CancelCommand { get { return _cancelCommand; } }

        /// <summary>コマンドの実行中か否かの取得プロパティ</summary>
        public bool InProgress { get { return _cancelCommand.InProgress; } }


        /// <summary>
        /// Cached arguments for InProgress, raised when a run starts and when it finishes.
        /// </summary>
        static readonly System.ComponentModel.PropertyChangedEventArgs e_InProgress = new System.ComponentModel.PropertyChangedEventArgs("InProgress");
    }


    /// <summary>
    /// Task実行結果を伝える非同期コマンド
    /// </summary>
    /// <typeparam name="TResult">Task実行結果の型</typeparam>
    public class AsyncCommand<TResult> : AsyncCommandBase<TResult>
    {
        /// <summary>実行メソッドへのデリゲート</summary>
        readonly Func<Task<TResult>> _command;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        public AsyncCommand(Func<Task<TResult>> command) : this(command, null, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        public AsyncCommand(Func<Task<TResult>> command, Func<bool> canExecute) : this(command, canExecute, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public AsyncCommand(Func<Task<TResult>> command, ISharedExecutionState sharedState) : this(command, null, sharedState) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public AsyncCommand(Func<Task<TResult>> command, Func<bool> canExecute, ISharedExecutionState sharedState) : base(canExecute, sharedState)
        {
            _command = command;
        }


        /// <summary>コマンド実行メソッド</summary>
        /// <param name="parameter">コマンドパラメータ</param>
        public override async Task ExecuteAsync(object parameter)
        {
            // The delegate returns Task<TResult>, so ExecuteTaskAsync picks the typed watcher,
            // which makes the cast in Execution below valid.
            using (await PrepareExecuteTask())
            await ExecuteTaskAsync(_command());
        }


        /// <summary>Task実行結果を返却するプロパティ</summary>
        public new NotifyTaskCompletion<TResult> Execution { get { return (NotifyTaskCompletion<TResult>)base.Execution; } }
    }

    /// <summary>
    /// 非同期実行とキャンセルの機能付き非同期コマンド
    /// </summary>
    /// <typeparam name="TResult">Task実行結果の型</typeparam>
    public class CancellableAsyncCommand<TResult> : AsyncCommandBase<TResult>, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>実行メソッドへのデリゲート</summary>
        readonly Func<CancellationToken, Task<TResult>> _command;

        /// <summary>中止コマンド</summary>
        readonly AsyncCommandCancellerCommand _cancelCommand;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task<TResult>> command) : this(command, null, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task<TResult>> command, Func<bool> canExecute) : this(command, canExecute, null) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task<TResult>> command, ISharedExecutionState sharedState) : this(command, () => true, sharedState) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command">実行メソッドへの参照</param>
        /// <param name="canExecute">有効無効判定メソッドへの参照</param>
        /// <param name="sharedState">共通状態管理の参照</param>
        public CancellableAsyncCommand(Func<CancellationToken, Task<TResult>> command, Func<bool> canExecute, ISharedExecutionState sharedState) : base(canExecute, sharedState)
        {
            _command = command;
            // A separate canceller for each instance, so cancelling one command does not touch
            // another.
            _cancelCommand = new AsyncCommandCancellerCommand();
        }

        /// <summary>Task実行結果を返却するプロパティ</summary>
        public new NotifyTaskCompletion<TResult> Execution { get { return (NotifyTaskCompletion<TResult>)base.Execution; } }

        /// <summary>コマンド実行メソッド</summary>
        /// <param name="parameter">コマンドパラメータ</param>
        public override async Task ExecuteAsync(object parameter)
        {
            using (await PrepareExecuteTask())
            {
                _cancelCommand.NotifyCommandStarting();
                RaisePropertyChanged(e_InProgress);
                try
                {
                    // The delegate receives the canceller's token for this run; its Task<TResult>
                    // gives the typed watcher that Execution casts to.
                    await ExecuteTaskAsync(_command(_cancelCommand.Token));
                }
                finally
                {
                    _cancelCommand.NotifyCommandFinished();
                    RaisePropertyChanged(e_InProgress);
                }
            }
        }

        /// <summary>キャンセルコマンドの取得プロパティ</summary>
        public ICommand CancelCommand { get { return _cancelCommand; } }

        /// <summary>コマンドの実行中か否かの取得プロパティ</summary>
        public bool InProgress { get { return _cancelCommand.InProgress; } }


        /// <summary>
        /// Cached arguments for InProgress, raised when a run starts and when it finishes.
        /// </summary>
        static readonly System.ComponentModel.PropertyChangedEventArgs e_InProgress = new System.ComponentModel.PropertyChangedEventArgs("InProgress");
    }
}
