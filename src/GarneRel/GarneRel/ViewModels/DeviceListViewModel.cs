/*
 * Keeps the list of detected monitor devices and the subset that is currently open, for a WPF
 * view. Both ListCollectionViews wrap the same _deviceListSource list: DeviceList shows every
 * entry, and OpenedDevices filters it down to entries whose IsOpened is true. DoUpdateDeviceList
 * reconciles the list against MonitorDeviceFactory.GetDevicesAsync, and DoOpenDeviceAsync opens
 * the selected entry and makes it the active one. Every new entry is subscribed to
 * DevicePropertyChanged, so an entry that reports itself closed starts another list update. The
 * two commands share one execution state, so CommandBusy is true while either one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Zalmerix.Support;
using Zalmerix.GarneRel.Monitors;
using MaterialDesignThemes.Wpf;

namespace Zalmerix.GarneRel.ViewModels
{
    using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

    // Actually, DeviceListViewModel is NOT a PropertyChangedEventHandler.
    class DeviceListViewModel : ViewModelBase, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Cached event args, so raising a change notification does not allocate a new object each
        /// time.
        /// </summary>
        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_CommandBusy = new System.ComponentModel.PropertyChangedEventArgs("CommandBusy");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_ActiveDevice = new System.ComponentModel.PropertyChangedEventArgs("ActiveDevice");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_ShowHiddenProperties = new System.ComponentModel.PropertyChangedEventArgs("ShowHiddenProperties");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            e_DeviceList = new System.ComponentModel.PropertyChangedEventArgs("DeviceList");

        bool _showHiddenProperties;

        /// <summary>
        /// Runs DoUpdateDeviceList through ProtectAsync, so known failures are shown as messages.
        /// </summary>
        public IAsyncCommand UpdateDeviceListCommand { get; }
        public IAsyncCommand OpenDeviceCommand {get;}

        /// <summary>
        /// コマンド実行中かどうかを返す
        /// </summary>
        public bool CommandBusy => sharedExecutionState.Busy;

        /// <summary>
        /// The user's selection; SelectedTarget is its current item.
        /// </summary>
        public ListCollectionView DeviceList { get;}
        public DeviceViewViewModel SelectedTarget =>
                DeviceList.CurrentItem as DeviceViewViewModel;
        public IEnumerable<DeviceViewViewModel> TypedOpenedDevices => OpenedDevices.OfType<DeviceViewViewModel>();
        /// <summary>
        /// Filtered view of the same source; its CurrentItem is ActiveDevice.
        /// </summary>
        public ListCollectionView OpenedDevices { get; }
        public DeviceViewViewModel ActiveDevice =>
                OpenedDevices.CurrentItem as DeviceViewViewModel;

        /// <summary>
        /// Changing the value calls Refresh on each device entry, because each entry's property
        /// rows read this flag in a filter that is not live.
        /// </summary>
        public bool ShowHiddenProperties
        {
            get => _showHiddenProperties;
            set
            {
                if (_showHiddenProperties == value)
                    return;
                _showHiddenProperties = value;
                RaisePropertyChanged(e_ShowHiddenProperties);
                foreach (var v in _deviceListSource)
                    v.Refresh();
            }
        }

        /// <summary>
        /// Shared by both commands, so neither can start while the other is running.
        /// </summary>
        ISharedExecutionState sharedExecutionState = AsyncCommandBase<object>.CreateSharedState();
        List<DeviceViewViewModel> _deviceListSource = new List<DeviceViewViewModel>();

        public DeviceListViewModel(ISnackbarMessageQueue queue) : base(queue)
        {
            DeviceList = new ListCollectionView(_deviceListSource);
            OpenedDevices = new ListCollectionView(_deviceListSource);
            // Live filtering on IsOpened drops an entry from this view as soon as it raises an
            // IsOpened change.
            OpenedDevices.Filter = o => (o as DeviceViewViewModel)?.IsOpened ?? false;
            OpenedDevices.LiveFilteringProperties.Add("IsOpened");
            OpenedDevices.IsLiveFiltering = true;

            // Any change in the shared state re-raises CommandBusy, because that property only
            // forwards sharedExecutionState.Busy.
            sharedExecutionState.PropertyChanged += (object o, PropertyChangedEventArgs e) =>
            {
                RaisePropertyChanged(e_CommandBusy);
            };
            UpdateDeviceListCommand = new AsyncCommand(
                                            ProtectAsync(DoUpdateDeviceList),
                                            sharedExecutionState);
            // Can run only when a selected entry exists and is not open.
            OpenDeviceCommand = new AsyncCommand(
                                            ProtectAsync(DoOpenDeviceAsync),
                                            CanOpenCurrentTarget,
                                            sharedExecutionState);
        }

        /// <summary>
        /// The error-level Obsolete attribute stops code from calling this constructor; only the
        /// designer can. No commands are created here.
        /// </summary>
        [System.ComponentModel.DesignOnly(true)]
        [Obsolete("Designer support only", true)]
        public DeviceListViewModel() : base(null)
        {
            DeviceList = new ListCollectionView(_deviceListSource);
            DeviceList.MoveCurrentToFirst();

            OpenedDevices = new ListCollectionView(_deviceListSource);
            OpenedDevices.MoveCurrentToFirst();
            OpenedDevices.Filter = o => (o as DeviceViewViewModel).Data != null;
            OpenedDevices.LiveFilteringProperties.Add("Data");
            OpenedDevices.IsLiveFiltering = true;
        }

        /// <summary>
        /// Goes through the command, so the update takes part in the shared busy state and in
        /// ProtectAsync error handling.
        /// </summary>
        public Task UpdateDeviceListAsync()
        {
            return UpdateDeviceListCommand.ExecuteAsync(null);
        }

        async Task DoUpdateDeviceList()
        {
            // The descriptions of the devices that are already open are passed in with the
            // request.
            var descriptions = await MonitorDeviceFactory.GetDevicesAsync(
                                TypedOpenedDevices.Select(d => d.Info));
            var newlist = descriptions.Select(m => new DeviceViewViewModel(this, m))
                                .ToList();

            // Existing entries keyed by DevicePath; ToDictionary throws if two entries share a
            // path, so paths must be unique. Example: old paths A, B and new paths A, C give: A
            // keeps its old view model, C is added, B is removed.
            var old = _deviceListSource.ToDictionary(d => d.DevicePath);

            foreach (var x in newlist)
            {
                DeviceViewViewModel o;
                // A matching path keeps the existing view model, with its open device and
                // subscription. The newly built one for that path is dropped.
                if (old.TryGetValue(x.DevicePath, out o))
                {
                    old.Remove(x.DevicePath);
                }
                else
                {
                    x.PropertyChanged += DevicePropertyChanged;
                    // The view is changed on its Dispatcher thread, because a collection view
                    // belongs to that thread. AddNewItem plus CommitNew adds the item to the
                    // shared source list.
                    await DeviceList.Dispatcher.InvokeAsync(() =>
                    {
                        DeviceList.AddNewItem(x);
                        DeviceList.CommitNew();
                    });
                }
            }
            // Entries left in old are no longer reported. They are unsubscribed first, so a later
            // IsOpened change from them does not start another update.
            foreach (var x in old.Values)
            {
                x.PropertyChanged -= DevicePropertyChanged;
                await DeviceList.Dispatcher.InvokeAsync(() => DeviceList.Remove(x));
            }
            // The source is a plain List, which sends no change notifications, so the second view
            // must be refreshed to see additions and removals made through DeviceList.
            await OpenedDevices.Dispatcher.InvokeAsync(() => OpenedDevices.Refresh());
        }

        public async Task DoOpenDeviceAsync()
        {
            // target is kept across the await, so the device that was opened becomes current even
            // if the selection changes meanwhile.
            if (CanOpenCurrentTarget())
            {
                // The target is kept across the await, so the device that was opened becomes
                // current even if the selection changed meanwhile.
                var target = SelectedTarget;
                await target.OpenDeviceCommand.ExecuteAsync(null);
                // The refresh puts the newly opened entry into the filtered view before it is made
                // current, which sets ActiveDevice.
                OpenedDevices.Refresh();
                OpenedDevices.MoveCurrentTo(target);
            }
        }

        /// <summary>
        /// Runs only when an entry reports IsOpened becoming false, such as after its device
        /// closes. It then rebuilds the list.
        /// </summary>
        async void DevicePropertyChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOpened")
            {
                if ((sender as DeviceViewViewModel)?.IsOpened == false)
                    await UpdateDeviceListAsync();
            }
        }

        /// <summary>
        /// No selection gives null ?? true, which is negated to false. A selected closed entry
        /// gives true, and an open one gives false.
        /// </summary>
        bool CanOpenCurrentTarget() => !(SelectedTarget?.IsOpened ?? true);

        public void Dispose()
        {
            sharedExecutionState.Dispose();
        }

        /// <summary>
        /// Always NaN.
        /// </summary>
        public double ProgressValue => Double.NaN;
    }
}
