using System.Threading.Tasks;
using System.Windows.Input;

namespace Zalmerix.Support
{
    /// <summary>
    /// 非同期コマンド
    /// </summary>
    /// <remarks>ICommand.Execute では終わりを待てないため、待てる実行メソッドを併せ持つ。</remarks>
    public interface IAsyncCommand : ICommand
    {
        /// <summary>コマンド実行メソッド</summary>
        Task ExecuteAsync(object parameter);
    }
}
