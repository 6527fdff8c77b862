using System.Threading.Tasks;
using System.Windows;
using Zalmerix.Support;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// メッセージダイアログ
    /// </summary>
    public static class MessageDialog
    {
        /// <summary>
        /// Held by the dialog that is open, ValueCommitDialog's included, so one dialog is open at a
        /// time.
        /// </summary>
        public static AsyncLock DialogLock { get; } = new AsyncLock();

        /// <summary>
        /// Shows text with the buttons on the UI thread, from any thread, and gives the button that
        /// was chosen.
        /// </summary>
        public static async Task<MessageBoxResult> Show(string text, MessageBoxButton button)
        {
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                using (await DialogLock.LockAsync())
                {
                    return MessageBox.Show(text, Properties.Resources.AppName, button);
                }
            });
        }
    }
}
