// Replacement for MaterialDesignThemes.Wpf, which no registry here serves: DialogHost shows its
// content as a modal dialog.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public static class DialogHost
    {
        /// <summary>
        /// Closes the dialog that holds the element it is executed on; its parameter becomes the
        /// dialog's result.
        /// </summary>
        public static RoutedCommand CloseDialogCommand { get; } = new RoutedCommand();

        /// <summary>
        /// Shows content in a modal window over the main window. The result is the
        /// CommandParameter of CloseDialogCommand, or null when the window is closed otherwise.
        /// </summary>
        public static Task<object> Show(object content)
        {
            object result = null;
            var owner = Application.Current.MainWindow;
            var dialog = new Window
            {
                Content = content,
                Owner = owner != null && owner.IsVisible ? owner : null,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
            };
            dialog.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                result = e.Parameter;
                dialog.Close();
            }));
            dialog.ShowDialog();
            return Task.FromResult(result);
        }
    }
}
