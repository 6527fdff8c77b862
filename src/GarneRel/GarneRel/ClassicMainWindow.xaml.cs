/*
 * Code-behind for a window whose data context is a DeviceListViewModel that reports through the
 * window's snackbar queue. Once the window has loaded, it draws its icons and asks that view model
 * to fill the device list. Two buttons start Device Manager with elevation: a text button carrying
 * the shield image, and an icon button holding the Device Manager icon. Icons are rebuilt at the
 * current DPI scale on load and on every DpiChanged. The icon button replaces the text button only
 * when its icon could be built.
 */
using MaterialDesignThemes.Wpf;
using Zalmerix.GarneRel.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// ClassicMainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ClassicMainWindow : Window
    {
        /// <summary>
        /// Supplies ScaleFactorXY for icon sizes and raises DpiChanged; it must exist before
        /// Window_Loaded calls ReloadIcons.
        /// </summary>
        private PerMonitorDpiEnabler dpi;

        public ClassicMainWindow()
        {
            this.InitializeComponent();
            this.dpi = new PerMonitorDpiEnabler(this);
            this.dpi.DpiChanged += this.MainWindow_DpiChanged;
            // Window_Loaded casts DataContext back to DeviceListViewModel, so it must stay that
            // type.
            this.DataContext = new DeviceListViewModel(this.MainSnackbar.MessageQueue!);
        }

        private void MainWindow_DpiChanged(object? sender, DpiChangedEventArgs e)
        {
            this.ReloadIcons();
        }

        private void LaunchDevMgr(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "runas" verb with shell execute asks Windows to start the snap-in elevated;
                // if the start fails or elevation is declined, the exception is caught and nothing
                // else happens.
                var psinfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "devmgmt.msc",
                    Verb = "runas",
                    UseShellExecute = true,
                };
                // Start can return null for a shell start, hence the null-conditional dispose; the
                // window keeps no handle to the process.
                System.Diagnostics.Process.Start(psinfo)?.Dispose();
            }
            catch { }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ReloadIcons();
            await ((DeviceListViewModel)this.DataContext).UpdateDeviceListAsync();
        }

        /// <summary>
        /// Icon sizes are in device pixels: a 16-high image at scale 1.5 asks for a 24 by 24 icon.
        /// Each part has its own catch, so a failure in one still lets the other run.
        /// </summary>
        private void ReloadIcons()
        {
            // Shield icon for admin
            try
            {
                var shield = (this.devmgrTextButton.Content as Panel)?.Children?.OfType<Image>().FirstOrDefault();
                if (shield != null)
                {
                    using (var shieldIcon = new System.Drawing.Icon(System.Drawing.SystemIcons.Shield, new System.Drawing.Size((int)(shield.Height * dpi.ScaleFactorXY.X), (int)(shield.Height * dpi.ScaleFactorXY.Y))))
                    {
                        shield.Source = Imaging.CreateBitmapSourceFromHIcon(shieldIcon.Handle, System.Windows.Int32Rect.Empty, null);
                    }
                    // Made visible only once a shield image existed and its source was set.
                    devmgrTextButton.Visibility = Visibility.Visible;
                }
            }
            catch { }

            // Device Manager Icon
            try
            {
                if (this.devmgrIconButton.Content is Image button)
                {
                    using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.SystemDirectory + "\\devmgmt.msc"))
                    {
                        using (var scaledIcon = new System.Drawing.Icon(icon, new System.Drawing.Size((int)(button.Height * dpi.ScaleFactorXY.X), (int)(button.Height * dpi.ScaleFactorXY.Y))))
                        {
                            button.Source = Imaging.CreateBitmapSourceFromHIcon(scaledIcon.Handle, System.Windows.Int32Rect.Empty, null);
                        }
                    }
                    // With the icon button shown, the text button is collapsed again, even if the
                    // shield step just made it visible; if this step fails, the text button stays
                    // as the shield step left it.
                    this.devmgrIconButton.Visibility = Visibility.Visible;
                    this.devmgrTextButton.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void ShowAboutDialog(object sender, RoutedEventArgs e)
        {
            var d = new AboutDialog();
            d.ShowDialog(this);
        }
    }
}
