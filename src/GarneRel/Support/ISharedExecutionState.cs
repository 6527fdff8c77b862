using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Zalmerix.Support
{
    /// <summary>
    /// 複数のコマンドで共有する排他状態
    /// </summary>
    /// <remarks>Busy の変化は PropertyChanged で通知される。</remarks>
    public interface ISharedExecutionState : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Waits for the shared lock; disposing the result releases it.
        /// </summary>
        Task<IDisposable> LockAsync();

        /// <summary>排他動作中か否か</summary>
        bool Busy { get; }
    }
}
