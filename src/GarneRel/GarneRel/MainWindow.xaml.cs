/*
 * Code-behind for a window that shows a device list from a DeviceListViewModel, which reports
 * through the snackbar queue, and fills it once the window has loaded. Its title text joins the
 * application name with the assembly version, and selections in the device list are cleared at
 * once. A Device Manager icon button, drawn at the current DPI scale on load and on each
 * DpiChanged, starts Device Manager elevated.
 */
using MaterialDesignThemes.Wpf;
using Zalmerix.Support;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private PerMonitorDpiEnabler dpi;

        public MainWindow()
        {
            InitializeComponent();
            this.dpi = new PerMonitorDpiEnabler(this);
            // Rebuilds the icon at the new scale whenever DpiChanged is raised.
            this.dpi.DpiChanged += (o, e) => this.ReloadIcons();
            this.DataContext = new ViewModels.DeviceListViewModel(this.MainSnackbar.MessageQueue!);
        }

        private void LaunchDevMgr(object sender, RoutedEventArgs e)
        {
            try
            {
                var psinfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "devmgmt.msc",
                    Verb = "runas",
                    UseShellExecute = true,
                };
                // A declined elevation or failed start is caught and ignored; any returned process
                // object is disposed at once.
                System.Diagnostics.Process.Start(psinfo)?.Dispose();
            }
            catch { }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ReloadIcons();
            await ((ViewModels.DeviceListViewModel)this.DataContext).UpdateDeviceListAsync();
        }

        private void ReloadIcons()
        {
            // Device Manager Icon
            try
            {
                if (this.devmgrIconButton.Content is Image button)
                {
                    using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.SystemDirectory + "\\devmgmt.msc"))
                    {
                        // Icon size in device pixels is the image height times the scale, e.g.
                        // height 20 at scale 1.25 gives 25 by 25.
                        using (var scaledIcon = new System.Drawing.Icon(icon, new System.Drawing.Size((int)(button.Height * dpi.ScaleFactorXY.X), (int)(button.Height * dpi.ScaleFactorXY.Y))))
                        {
                            button.Source = Imaging.CreateBitmapSourceFromHIcon(scaledIcon.Handle, System.Windows.Int32Rect.Empty, null);
                        }
                    }
                    // The button is made visible only after its icon was built; on any failure it
                    // keeps its XAML visibility.
                    devmgrIconButton.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        private void ShowAboutDialog(object sender, RoutedEventArgs e)
        {
            var d = new AboutDialog();
            d.ShowDialog(this);
        }

        private void DevList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting to -1 clears the selection, so the list never keeps one; the second
            // SelectionChanged this raises finds the index already -1.
            if (sender is Selector selector) selector.SelectedIndex = -1;
        }

        public string TitleText => $"{Properties.Resources.AppName} {Assembly.GetExecutingAssembly().GetName().Version}";
    }
}
