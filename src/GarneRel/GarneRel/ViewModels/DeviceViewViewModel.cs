/*
 * Represents one monitor device entry. It holds its description (Info) and, while the device is
 * open, a MonitorDeviceBase with its properties shown as DevicePropertyViewModel rows in Data.
 * Opening goes through DoOpenDeviceAsync, which calls Info.Constructor; DoOpenDevice then
 * subscribes to the device's events and builds the rows. When the device raises DeviceClosed,
 * RedirectDeviceClosed cancels OnClosedCanceller, clears Data and the device, and raises IsOpened,
 * which the parent list reacts to. Most commands share one execution state; Close and SetSerial
 * are outside it. The class also implements IProgress<double>, so a data download reports into
 * ProgressValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Zalmerix.IO;
using Zalmerix.GarneRel.Monitors;
using Zalmerix.GarneRel.Properties;
using Zalmerix.Support;

namespace Zalmerix.GarneRel.ViewModels
{
    internal class DeviceViewViewModel : ViewModelBase, IDisposable, IProgress<double>
    {
        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_CommandBusy = new System.ComponentModel.PropertyChangedEventArgs("CommandBusy");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_IsOpened = new System.ComponentModel.PropertyChangedEventArgs("IsOpened");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_ShowHiddenProperties = new System.ComponentModel.PropertyChangedEventArgs("ShowHiddenProperties");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_Data = new System.ComponentModel.PropertyChangedEventArgs("Data");

        /// <summary>
        /// Cached separately from Info, so a serial change reported by the device is shown without
        /// replacing Info.
        /// </summary>
        private string _deviceSerial;
        private MonitorDeviceBase device;
        private ListCollectionView _data;
        private DeviceListViewModel parent;

        /// <summary>
        /// コマンド実行中かどうかを返す
        /// </summary>
        public bool CommandBusy => SharedExecutionState.Busy;

        /// <summary>
        /// Cancelled when the device closes. A new source is created on each open.
        /// </summary>
        public CancellationToken OnClosedCanceller => cancelSourceOnClosed.Token;

        public MonitorDeviceDescription Info { get; private set; }

        public string ProductName => Info.ProductName;

        public string DeviceSerial
        {
            get => _deviceSerial;
            private set
            {
                // An unchanged value raises nothing. A change also raises DisplayFullName, which
                // is built from this serial.
                if (_deviceSerial == value)
                    return;
                _deviceSerial = value;
                RaisePropertyChanged();
                RaisePropertyChanged("DisplayFullName");
            }
        }

        public string DevicePath => Info.DevicePath;

        public string DisplayFullName => ProductName + "(" + DeviceSerial + ")";

        public ICommand CloseDeviceCommand { get; }

        /// <summary>
        /// データファイルを保存するコマンド
        /// </summary>
        public IAsyncCommand SaveDumpCommand { get; }

        /// <summary>
        /// デバイスに保存された全データを消去するコマンド
        /// </summary>
        public IAsyncCommand EraseAllCommand { get; }

        /// <summary>
        /// デバイスの値をリロードするコマンド
        /// </summary>
        public IAsyncCommand ReloadCommand { get; }

        /// <summary>
        /// デバイスの識別のため、デバイスのシリアルをGUI上の表示名として設定するコマンド
        /// </summary>
        public IAsyncCommand SetSerialCommand { get; }

        public IAsyncCommand OpenDeviceCommand { get; }

        public ISharedExecutionState SharedExecutionState { get; } =
            AsyncCommandBase<object>.CreateSharedState();
        CancellationTokenSource cancelSourceOnClosed = new CancellationTokenSource();

        double _progressValue = Double.NaN;

        /// <summary>
        /// parent may be null, as in the designer constructor. In that case MessageQueue is null
        /// and ShowHiddenProperties is true.
        /// </summary>
        private DeviceViewViewModel(DeviceListViewModel parent) : base(parent?.MessageQueue)
        {
            this.parent= parent;

            // Disposes the device only; the device and Data fields are cleared later by
            // RedirectDeviceClosed, SetIsOpened(false) or Dispose.
            CloseDeviceCommand = new DelegateCommand(
                                () => device?.Dispose(),
                                () => IsOpened);
            // Save and erase are enabled only when the open device supports recorded-data
            // download; with no device, the is test is false.
            SaveDumpCommand = new AsyncCommand(
                                    ProtectAsync(DoSaveDump),
                                    () => device is IRecordedDataDownloadable,
                                    SharedExecutionState);

            EraseAllCommand = new AsyncCommand(
                                    ProtectAsync(DoEraseAll),
                                    () => device is IRecordedDataDownloadable,
                                    SharedExecutionState);

            // Calls the device directly, so it needs an opened device.
            ReloadCommand = new AsyncCommand(
                                    ProtectAsync(() => device.ReloadValuesAsync()),
                                    SharedExecutionState);
            // Forwards to the commit command of the serial property row. When there is no such row
            // it completes with null and CanExecute is false. It has no shared execution state, so
            // it does not raise CommandBusy.
            SetSerialCommand = new AsyncCommand(
                                    ProtectAsync(() => FindSetSerialCommand()?.ExecuteAsync(null)
                                                       ?? Task.FromResult<object>(null)),
                                    () => FindSetSerialCommand()?.CanExecute(null) ?? false);
            OpenDeviceCommand = new AsyncCommand(
                                     ProtectAsync(DoOpenDeviceAsync),
                                     CanOpenCurrentTarget,
                                     SharedExecutionState);
            SharedExecutionState.PropertyChanged += (object o, System.ComponentModel.PropertyChangedEventArgs e) =>
            {
                RaisePropertyChanged(e_CommandBusy);
            };
        }

        [System.ComponentModel.DesignOnly(true)]
        [Obsolete("Designer support only", true)]
        public DeviceViewViewModel( ) : this(null)
        {
        }

        public DeviceViewViewModel(DeviceListViewModel parent, MonitorDeviceDescription info) : this(parent)
        {
            UpdateDeviceInfo(info);
        }

        /// <summary>
        /// Wraps a device that is already open instead of building one from info.
        /// </summary>
        public DeviceViewViewModel(DeviceListViewModel parent, MonitorDeviceDescription info, MonitorDeviceBase dev)
            : this(parent, info)
        {
            DoOpenDevice(dev);
        }

        // IsOpened are requested from LiveFiltering,
        // it should be lightweight and side effect free.
        public bool IsOpened
        {
            get => device != null;
            set
            {
                // However, it should act normally if a set request specified.
                SetIsOpened(value);
            }
        }

        /// <summary>
        /// async void, so every exception is caught here. True opens the device only when closed.
        /// False clears the field before Dispose, so anything that runs during disposal already
        /// sees IsOpened as false.
        /// </summary>
        private async void SetIsOpened(bool value)
        {
            try
            {
                if (value)
                {
                    if (!IsOpened)
                        await ProtectAsync(DoOpenDeviceAsync).Invoke();
                }
                else
                {
                    var d = device;
                    if (d != null)
                    {
                        device = null;
                        d.Dispose();
                    }
                }
            }
            catch
            {
                // VS says, this methos should not throw any exception.
            }
        }

        /// <summary>
        /// Live filtering is off, so the rows are filtered against ShowHiddenProperties only when
        /// Refresh runs. Position -1 leaves no row selected. InvalidateRequerySuggested makes WPF
        /// re-check CanExecute, including CloseDeviceCommand.
        /// </summary>
        void DoOpenDevice(MonitorDeviceBase device)
        {
            this.device = device;
            this.device.DeviceClosed += RedirectDeviceClosed;
            this.device.PropertyChanged += Device_PropertyChanged;

            Data = new ListCollectionView(
                    device.DevicePropertyTraits.Select(x => new DevicePropertyViewModel(this, x))
                    .ToList());
            Data.IsLiveFiltering = false;
            Data.Filter = o => (o as DevicePropertyViewModel)?.IsShown(ShowHiddenProperties) ?? false;
            Data.MoveCurrentToPosition(-1);
            RaisePropertyChanged(e_IsOpened);
            CommandManager.InvalidateRequerySuggested();
        }

        async Task DoOpenDeviceAsync()
        {
            if (CanOpenCurrentTarget())
            {
                try
                {
                    // A fresh token source for this session, because the previous one was
                    // cancelled when the device closed.
                    cancelSourceOnClosed = new CancellationTokenSource();
                    DoOpenDevice(await Info.Constructor());
                }
                finally
                {
                    // Raised in finally, so bindings and the parent's live filter re-check
                    // IsOpened even when Info.Constructor throws. On success the event is raised
                    // twice, once here and once in DoOpenDevice.
                    RaisePropertyChanged(e_IsOpened);
                }
            }
        }

        /// <summary>
        /// The event carries only the property name, so the current value is read back from the
        /// device before the matching row is updated.
        /// </summary>
        async void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            object value = await (sender as MonitorDeviceBase).GetDevicePropertyAsync(e.PropertyName);
            // TypedData is null once the device has closed; the change is then dropped.
            DevicePropertyViewModel m = TypedData
                ?.FirstOrDefault(d => d.Name == e.PropertyName);
            if (m != null)
                m.SetDeviceValue(value);
            // A serial change from the device also updates the display name.
            if (e.PropertyName == "DeviceSerial")
                DeviceSerial = value.ToString();
        }

        /// <summary>
        /// The token is cancelled first, so work tied to OnClosedCanceller stops. A non-null device
        /// Exception means the close came with an error, and DeviceLost is shown. finally resets
        /// the state even if showing the message fails.
        /// </summary>
        async void RedirectDeviceClosed(object sender, System.EventArgs e)
        {
            try
            {
                cancelSourceOnClosed.Cancel();
                if ((device?.Exception) != null)
                    await ShowMessage(Resources.DeviceLost);
            }
            finally
            {
                Data = null;
                device = null;
                // The parent's DevicePropertyChanged sees IsOpened false and updates the device
                // list.
                RaisePropertyChanged(e_IsOpened);
            }
        }

        public void Dispose()
        {
            device?.Dispose();
            device = null;
            SharedExecutionState.Dispose();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Nothing is erased unless the user confirms with OK.
        /// </summary>
        async Task DoEraseAll()
        {
            if (!(device is IRecordedDataDownloadable rd))
            {
                return;
            }

            if (await MessageDialog.Show(Resources.ConfirmEraseAll, MessageBoxButton.OKCancel)
                == MessageBoxResult.OK)
            {
                await rd.EraseStoredDataAsync();
                await MessageDialog.Show(Resources.DoneEraseAll, MessageBoxButton.OK);
            }
        }

        async Task DoSaveDump()
        {
            if (!(device is IRecordedDataDownloadable rd))
            {
                return;
            }

            // FilterIndex is 1-based, so the CSV filter is preselected. The default name is the
            // device serial.
            var dialog = new SaveFileDialog {
                FilterIndex = 1,
                FileName = device.DeviceSerial + ".csv",
                Filter = "CSV(*.csv)|*.csv|(*.*)|*.*",
            };
            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // The whole download happens before the file is created, reporting progress
                // through this object's Report.
                var lines = (await rd.DownloadAsync(this)).ToList();
                using (UnbufferedFileStream stream = new UnbufferedFileStream(
                                                            dialog.FileName
                                                            , FileMode.Create
                                                            , FileAccess.Write
                                                            , FileShare.None
                                                            , FileOptions.Asynchronous))
                using (StreamWriter sw = new StreamWriter(stream
                                                        , Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage)))
                {
                    sw.NewLine = "\r\n";
                    foreach (var j in lines)
                        await sw.WriteLineAsync(j);
                }
                // Shows a snackbar whose action opens the saved file with the shell. No notice
                // appears when MessageQueue is null.
                MessageQueue?.Enqueue(
                    Resources.SaveComplete,
                    Resources.OpenSavedFile,
                    () => System.Diagnostics.Process.Start(dialog.FileName));
            }
        }

        /// <summary>
        /// Checks the device type from Info, so it works before the device is opened.
        /// </summary>
        public bool DownloadAvailable => typeof(IRecordedDataDownloadable).IsAssignableFrom(Info.MonitorDeviceObjectType);

        /// <summary>
        /// Reads SourceCollection, so rows hidden by the filter are included. It is null while no
        /// device is open.
        /// </summary>
        IEnumerable<DevicePropertyViewModel> TypedData => _data?.SourceCollection.OfType<DevicePropertyViewModel>();
        public ListCollectionView Data
        {
            get => _data;
            private set
            {
                if (_data == value)
                    return;
                _data = value;
                RaisePropertyChanged(e_Data);
            }
        }

        /// <summary>
        /// With no open device, both calls return a completed task whose result is null.
        /// </summary>
        public Task<object> GetDevicePropertyAsync(string name)
            => device?.GetDevicePropertyAsync(name) ?? Task.FromResult<object>(null);
        public Task SetDevicePropertyAsync(string name, object value)
            => device?.SetDevicePropertyAsync(name, value) ?? Task.FromResult<object>(null);

        /// <summary>
        /// Uses the first DeviceSerial property row as the one that sets the serial; order
        /// follows DevicePropertyTraits.
        /// </summary>
        IAsyncCommand FindSetSerialCommand() =>
            TypedData?.FirstOrDefault(x => x != null
                                   && x.PropertyType == PropertyType.DeviceSerial)
                     ?.CommitValueCommand;

        private bool CanOpenCurrentTarget() => device == null;

        public bool ShowHiddenProperties => parent?.ShowHiddenProperties ?? true;

        /// <summary>
        /// Called by the parent when ShowHiddenProperties changes, so the filter runs again and
        /// bindings to this flag update.
        /// </summary>
        public void Refresh()
        {
            Data?.Refresh();
            RaisePropertyChanged(e_ShowHiddenProperties);
        }

        /// <summary>
        /// Returns this, so construction can be chained.
        /// </summary>
        public DeviceViewViewModel UpdateDeviceInfo(MonitorDeviceDescription info)
        {
            this.Info = info;
            DeviceSerial = info.DeviceSerial;
            return this;
        }

        public void Report(double value)
        {
            ProgressValue = value;
        }

        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                // NaN never equals itself, so setting NaN again still raises ProgressValue.
                if (_progressValue != value)
                {
                    _progressValue = value;
                    RaisePropertyChanged("ProgressValue");
                }
            }
        }
    }
}
