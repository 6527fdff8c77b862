using System;
using System.Threading;
using System.Windows.Input;

namespace Zalmerix.Support
{
    /// <summary>
    /// 非同期コマンドの中止コマンド
    /// </summary>
    /// <remarks>実行すると、実行中のコマンドに渡した Token を取り消す。</remarks>
    public class AsyncCommandCancellerCommand : ICommand
    {
        CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// The token of the current run. Read it after NotifyCommandStarting, which gives a new
        /// one when the last run was cancelled.
        /// </summary>
        public CancellationToken Token => cts.Token;

        /// <summary>コマンドの実行中か否か</summary>
        public bool InProgress { get; private set; }

        public void NotifyCommandStarting()
        {
            InProgress = true;
            if (cts.IsCancellationRequested)
            {
                cts = new CancellationTokenSource();
            }
            CommandManager.InvalidateRequerySuggested();
        }

        public void NotifyCommandFinished()
        {
            InProgress = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only a run in progress that is not cancelled yet can be cancelled.
        /// </summary>
        public bool CanExecute(object parameter) => InProgress && !cts.IsCancellationRequested;

        public void Execute(object parameter)
        {
            cts.Cancel();
            CommandManager.InvalidateRequerySuggested();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
