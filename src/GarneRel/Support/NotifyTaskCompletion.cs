/*
 * Wraps a Task so WPF bindings can read its status and error and get PropertyChanged when it ends;
 * the generic form also exposes its result. The constructor stores the task and, unless the task
 * has already finished, starts WatchTaskAsync. WatchTaskAsync awaits the task, swallows its
 * exception and raises the properties for the outcome. TaskCompletion is the task to await for
 * that watching to end, and the watched task's own exception never surfaces through it. The
 * generic subclass adds Result and raises it whenever IsSuccessfullyCompleted is raised.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Zalmerix.Support
{
    /// <summary>
    /// 実行Taskの監視を行うクラス
    /// </summary>
    /// <remarks>ViewModelにてTaskの監視を行いたい場合に使用する。<br/>
    /// WPFでのbindingで使用する場合はINotifyPropertyChangedを使用する。
    /// </remarks>
    public class NotifyTaskCompletion : INotifyPropertyChanged
    {
        /// <summary>実行Task</summary>
        public Task Task { get; private set; }

        /// <summary>実行Taskの終了待ち合わせ用Task</summary>
        public Task TaskCompletion { get; private set; }


        // 以下、各状態のプロパティ

        public TaskStatus Status { get { return Task.Status; } }

        public bool IsCompleted { get { return Task.IsCompleted; } }

        public bool IsNotCompleted { get { return !Task.IsCompleted; } }

        /// <summary>
        /// True only for RanToCompletion; it stays false while the task is running and after a
        /// cancel or fault.
        /// </summary>
        public bool IsSuccessfullyCompleted { get { return Task.Status == TaskStatus.RanToCompletion; } }

        public bool IsCanceled { get { return Task.IsCanceled; } }

        public bool IsFaulted { get { return Task.IsFaulted; } }

        public AggregateException Exception { get { return Task.Exception; } }

        /// <summary>
        /// The first inner exception of the AggregateException, or null unless the task faulted.
        /// </summary>
        public Exception InnerException { get { return Exception?.InnerException; } }

        /// <summary>
        /// Returns an empty string, not null, when there is no error, so bindings show nothing.
        /// </summary>
        public string ErrorMessage { get { return InnerException?.Message ?? ""; } }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NotifyTaskCompletion(Task task)
        {
            // null was transefred
            if (task == null)
            {
                // A null task is replaced by a placeholder that never completes, so the watcher
                // stays IsNotCompleted and TaskCompletion never finishes.
                var tcs = new TaskCompletionSource<int>();
                TaskCompletion = Task = tcs.Task;
                return;
            }

            Task = task;
            // An already-finished task raises no notifications; Task.WhenAll() with no arguments
            // gives a completed task to await.
            TaskCompletion = task.IsCompleted ? Task.WhenAll() : WatchTaskAsync(task);
        }


        /// <summary>
        /// Task監視メソッド
        /// </summary>
        /// <param name="task"></param>
        private async Task WatchTaskAsync(Task task)
        {
            // Exceptions are swallowed here; the outcome is read from Task through the status
            // properties.
            try { await task; } catch { }
            // The handlers are read once, after the task ends, so only those subscribed by then
            // are notified.
            var propertyChanged = PropertyChanged;
            if (propertyChanged == null)
            {
                return;
            }

            propertyChanged(this, e_Status);
            propertyChanged(this, e_IsCompleted);
            propertyChanged(this, e_IsNotCompleted);
            // Only the flag for the actual outcome is raised, and for a fault the four error
            // properties are raised along with it.
            if (task.IsCanceled)
            {
                propertyChanged(this, e_IsCanceled);
            }
            else if (task.IsFaulted)
            {
                propertyChanged(this, e_IsFaulted);
                propertyChanged(this, e_Exception);
                propertyChanged(this, e_InnerException);
                propertyChanged(this, e_ErrorMessage);
            }
            else
            {
                propertyChanged(this, e_IsSuccessfullyCompleted);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Takes cached arguments such as the e_ fields below, so no new object is allocated for
        /// each notification.
        /// </summary>
        protected void RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        static readonly PropertyChangedEventArgs e_Status = new PropertyChangedEventArgs("Status");
        static readonly PropertyChangedEventArgs e_IsCompleted = new PropertyChangedEventArgs("IsCompleted");
        static readonly PropertyChangedEventArgs e_IsNotCompleted = new PropertyChangedEventArgs("IsNotCompleted");
        static readonly PropertyChangedEventArgs e_IsCanceled = new PropertyChangedEventArgs("IsCanceled");
        static readonly PropertyChangedEventArgs e_IsFaulted = new PropertyChangedEventArgs("IsFaulted");
        static readonly PropertyChangedEventArgs e_Exception = new PropertyChangedEventArgs("Exception");
        static readonly PropertyChangedEventArgs e_InnerException = new PropertyChangedEventArgs("InnerException");
        static readonly PropertyChangedEventArgs e_ErrorMessage = new PropertyChangedEventArgs("ErrorMessage");
        static readonly PropertyChangedEventArgs e_IsSuccessfullyCompleted = new PropertyChangedEventArgs("IsSuccessfullyCompleted");
    }


    /// <summary>
    /// 実行Taskの監視を行うクラス（Task実行結果を返却する）
    /// </summary>
    /// <typeparam name="TResult">Task実行結果の型</typeparam>
    /// <remarks>ViewModelにてTaskの監視を行いたい場合に使用する。<br/>
    /// WPFでのbindingで使用する場合はINotifyPropertyChangedを使用する。
    /// </remarks>
    public sealed class NotifyTaskCompletion<TResult> : NotifyTaskCompletion
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <remarks>A null task is replaced by a never-completing Task&lt;TResult&gt;, as the base does.</remarks>
        public NotifyTaskCompletion(Task<TResult> task) : base(task ?? new TaskCompletionSource<TResult>().Task)
        {
            // Result is announced together with IsSuccessfullyCompleted, so it is not raised after
            // a cancel, after a fault, or for a task that was already finished.
            this.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == nameof(IsSuccessfullyCompleted))
                {
                    RaisePropertyChanged(e_Result);
                }
            };
        }

        /// <summary>実行Task</summary>
        /// <remarks>親クラスのTaskをHideする</remarks>
        new public Task<TResult> Task { get { return (Task<TResult>)base.Task; } }

        /// <summary>実行Taskの値</summary>
        public TResult Result { get { return Task.Status == TaskStatus.RanToCompletion ? Task.Result : default(TResult); } }

        /// <summary>
        /// Cached arguments for Result, raised from the handler added in the constructor.
        /// </summary>
        static readonly PropertyChangedEventArgs e_Result = new PropertyChangedEventArgs("Result");
    }
}
