using Zalmerix.GarneRel.Monitors;
using Zalmerix.GarneRel.Properties;
using Zalmerix.Support;
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zalmerix.IO;

namespace Zalmerix.GarneRel.Monitors {
    #region Setting
    /// <summary>
    /// Serial number format error
    /// </summary>
    public class SerialFormatException : FormatException {
        /// <summary>
        /// Initializes a new instance of the Zalmerix.GarneRel.Monitors.SerialFormatException class.
        /// </summary>
        public SerialFormatException() : base(Localizer.Apply(Resources.SerialFormat, "*")) { }
        /// <summary>
        /// Initializes a new instance of the Zalmerix.GarneRel.Monitors.SerialFormatException class.
        /// </summary>
        public SerialFormatException(string format) : base(Localizer.Apply(Resources.SerialFormat, format)) { }
    }

    public struct MonitorDevicePropretyTrait {
        public string Name;
        public PropertyType PropertyType;
        public Type ValueType;
        /// <summary>
        /// convert from string
        /// </summary>
        /// <remarks>
        /// raise exception when the string specified is invalid
        /// </remarks>
        public Func<string, object> Converter;
        /// <summary>
        /// convert to string to alert the user
        /// </summary>
        public Func<object, string> Formatter;

        /// <summary>
        /// A serial entry is left out of the list because it already shows in the selector text.
        /// </summary>
        public bool DontShowInList { get { return PropertyType == PropertyType.Unknown || PropertyType == PropertyType.DeviceSerial; } }
        public bool Hidden { get { return PropertyType == PropertyType.HiddenReadOnly || PropertyType == PropertyType.HiddenReadWrite; } }
        /// <summary>
        /// The current-value property is read-only as well as the generic and hidden read-only
        /// ones.
        /// </summary>
        public bool ReadOnly { get { return PropertyType == PropertyType.CurrentValue || PropertyType == PropertyType.GenericReadOnly || PropertyType == PropertyType.HiddenReadOnly; } }
    }
    internal static class DefaultConverters {
        public static Func<string, object> IntRange(int minInclusive, int maxInclusive) {
            return s => {
                int n = int.Parse(s);
                if (minInclusive <= n && n <= maxInclusive)
                    return n;
                throw new ArgumentOutOfRangeException();
            };
        }
        public static Func<string, object> UIntRange(uint minInclusive, uint maxInclusive) {
            return s => {
                uint n = uint.Parse(s);
                if (minInclusive <= n && n <= maxInclusive)
                    return n;
                throw new ArgumentOutOfRangeException();
            };
        }
        /// <summary>
        /// Unlike the integer ranges, the upper bound is exclusive, so DoubleRange(0.01, 999.99)
        /// rejects 999.99 itself.
        /// </summary>
        public static Func<string, object> DoubleRange(double minInclusive, double maxExclusive) {
            return s => {
                double n = double.Parse(s);
                if (minInclusive <= n && n < maxExclusive)
                    return n;
                throw new ArgumentOutOfRangeException();
            };
        }
    }
    #endregion
    #region MonitorDeviceFactoryAndDescription
    /// <summary>
    /// A static class used to enumerate, list and create monitor device.
    /// </summary>
    public static class MonitorDeviceFactory {
        /// <summary>
        /// Open monitor with corresponding to specified MonitorDeviceDescription object.
        /// </summary>
        /// <param name="info">MonitorDescription object.</param>
        /// <returns>A Task object.</returns>
        /// <exception cref="ArgumentNullException">info is null.</exception>
        /// <exception cref="InvalidOperationException">Monitors needed assemblies are not loaded.</exception>
        /// <exception cref="IOException">USB communication error.</exception>
        /// <exception cref="FileNotFoundException">The file specified in path was not found.</exception>
        /// <exception cref="FormatException">Format error in Serial No. because of firmware revision or something.</exception>
        public static Task<MonitorDeviceBase> CreateAsync(MonitorDeviceDescription info) {
            try {
                // A null description or constructor gives a null task, not an exception.
                return info?.Constructor?.Invoke();
            } catch (FileNotFoundException) {
                throw;
            } catch (IOException) {
                throw;
            } catch (InvalidOperationException) {
                throw;
            } catch (Exception e) {
                throw new IOException("Unable to open device", e);
            }
        }

        /// <summary>
        /// Enumerate all the Geigers that have a corresponding MonitorDevice object available.
        /// </summary>
        /// <returns>
        /// A Task of MonitorDeviceDescription-List. Use MonitorDeviceDescription::CreateAsync
        /// to obtain the corresponding MonitorDevice.
        /// </returns>
        public static Task<List<MonitorDeviceDescription>> GetDevicesAsync() {
            return GetDevicesAsync(new MonitorDeviceDescription[] { });
        }

        /// <summary>
        /// Enumerate all the Geigers that have a corresponding MonitorDevice object available.
        /// </summary>
        /// <returns>
        /// A Task of MonitorDeviceDescription-List. Use MonitorDeviceDescription::CreateAsync
        /// to obtain the corresponding MonitorDevice.
        /// </returns>
        public static async Task<List<MonitorDeviceDescription>> GetDevicesAsync(IEnumerable<MonitorDeviceDescription> devicesAlreadyOpened) {
            // obtain Factories
            using (await locker.LockAsync()) {
                // Plugin assemblies are loaded from the entry assembly's folder only once, on the
                // first call. LoadFile on an assembly already loaded does not add a second copy of
                // its types to the list.
                if (assemblies == null) {
                    string entryPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                    string entryName = Path.GetFileName(entryPath);
                    if (Path.IsPathRooted(entryPath)) {
                        foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(entryPath), "Lib*Io.dll")) {
                            // Keeps the entry assembly from being loaded a second time if its name
                            // matches the pattern.
                            if (Path.GetFileName(dll) == entryName) continue;
                            Assembly.LoadFile(dll);
                        }
                    }
                }
                var asmArray = AppDomain.CurrentDomain.GetAssemblies();
                // Factories are rebuilt whenever the set of loaded assemblies differs from the
                // cached one, so assemblies loaded later are picked up.
                if (factories == null || assemblies == null || !assemblies.SequenceEqual(asmArray)) {
                    // Note: Marker-interface (like IMonitorDeviceFactory here) must has exported types.
                    assemblies = asmArray;
                    factories = asmArray
                        .SelectMany(a => a.GetExportedTypes())
                        .Where(a => a.GetInterface("IMonitorDeviceFactory") != null)
                        .Select(a => { try { return Activator.CreateInstance(a) as IMonitorDeviceFactory; } catch { return null; } })
                        .Where(a => a != null).ToArray();
                }
            }

            var ret = new List<MonitorDeviceDescription>();
            var tasks = new List<Task<MonitorDeviceDescription>>();

            var devices = HDevInfo.EnumDevices(HDevInfo.Guids.DEVINTERFACE_USB_DEVICE).ToList();
            // Duplicate DevicePath values in devicesAlreadyOpened make ToDictionary throw.
            var opened = devicesAlreadyOpened.ToDictionary(o => o.DevicePath);

            // we have only 10 seconds to examine devices
            var cancel = new CancellationTokenSource(10000);
            foreach (var desc in devices) {
                MonitorDeviceDescription item;
                if (opened.TryGetValue(desc.InstanceId, out item)) {
                    // Devices already open are not probed again; a copy of their earlier
                    // description is returned so their port is not touched.
                    tasks.Add(Task.FromResult(new MonitorDeviceDescription(item.MonitorDeviceObjectType, item.ProductName, item.DeviceSerial, item.DevicePath, item.Constructor)));
                    continue;
                }
                try {
                    var request = factories
                        .FirstOrDefault(r => r.IsCreatable(desc))
                        ?.CreateAsync(desc, cancel.Token);
                    tasks.Add(request);
                } catch { }
            }
            foreach (var task in tasks.Where(x => x != null))
                try {
                    // A probe that fails is left out of the result and does not stop the others.
                    ret.Add(await task);
                } catch { }
            return ret;
        }

        #region DllLoader
        private static AsyncLock locker = new AsyncLock();
        private static Assembly[] assemblies;
        private static IMonitorDeviceFactory[] factories;
        #endregion
    }

    /// <summary>
    /// Immutable Description of Monitor Device. 
    /// </summary>
    public class MonitorDeviceDescription {
        /// <summary>
        /// Product Name. For human interface.
        /// </summary>
        public string ProductName { get; }

        /// <summary>
        /// Serial Number. For human interface.
        /// </summary>
        public string DeviceSerial { get; }

        /// <summary>
        /// DevicePath.
        /// </summary>
        public string DevicePath { get; }

        /// <summary>
        /// The type of MonitorDevice constructed by Constructor. The constructor converts MonitorDeviceDescription to object. 
        /// </summary>
        public Type MonitorDeviceObjectType { get; }

        /// <summary>
        /// For a human interface.
        /// </summary>
        public string TextForSelector { get {
                // An empty serial is shown as the localized "in use" text.
                return ProductName + "(" + (string.IsNullOrEmpty(DeviceSerial) ? Resources.DeviceInUse : DeviceSerial) +")";
            }
        }

        /// <summary>
        /// Constructor method of MonitorDevice. Returns a Task object that represent the construction.
        /// Resulting Task object represents whole proccess of enumeration, initialization and other
        /// processes in MonitorDevice::MonitorDevice.
        /// </summary>
        public Func<Task<MonitorDeviceBase>> Constructor { get; }

        /// <devdoc>
        /// Ony used internally. *Simply* constructs this object. No need to make accessibles from client.
        /// </devdoc>
        internal MonitorDeviceDescription(Type type, string productName, string deviceSerial, string devicePath, Func<Task<MonitorDeviceBase>> constructor) {
            MonitorDeviceObjectType = type;
            ProductName = productName;
            DeviceSerial = deviceSerial;
            DevicePath = devicePath;
            Constructor = constructor;
        }
    }
    #endregion

    /// <summary>
    /// [Abstract Class] Base of monitor devices
    /// </summary>
    public abstract class MonitorDeviceBase : IDisposable, INotifyPropertyChanged {
        #region Exclusive Control
        /// <summary>
        /// Any of subclasses must override this with returning product name.
        /// </summary>
        public abstract string ProductName { get; }

        /// <summary>
        /// Any of subclasses must override this with returning serial number.
        /// </summary>
        public abstract string DeviceSerial { get; }

        /// <summary>
        /// Any of subclasses must override this with returning a path of device. Either HID or USB-CDC.
        /// </summary>
        public abstract string DevicePath { get; }
        #endregion

        #region Settings
        /// <summary>
        /// Any of subclasses must override this with returning descriptions of properties.
        /// </summary>
        public abstract IEnumerable<MonitorDevicePropretyTrait> DevicePropertyTraits { get; }

        /// <summary>
        /// Gets a setting property.
        /// </summary>
        /// <param name="name">name of item</param>
        /// <devdoc>
        /// Because of importance of protecting uninitialized values, I chose Task objects.
        /// For synchronous reflections, use databinding of WPF (or INotifyPropertyChanged),
        /// with protecting multiple accesses from different thread.
        /// </devdoc>
        public abstract Task<object> GetDevicePropertyAsync(string name);

        /// <summary>
        /// Any of subclasses must override this with returning a function that sets item.
        /// </summary>
        /// <devdoc>
        /// Because of importance of protecting unintended behaviours, I chose Task objects.
        /// For synchronous reflections, use databinding of WPF (or INotifyPropertyChanged),
        /// with protecting multiple accesses from different thread.
        /// </devdoc>
        public abstract Task SetDevicePropertyAsync(string name, object value);
        #endregion

        /// <summary>
        /// Any of subclasses must override this with returning a Task that updates all internal status
        /// by downloading current values.
        /// </summary>
        public abstract Task ReloadValuesAsync();

        private Exception _exc;
        /// <summary>
        /// After some exceptions, "Exception" holds a Exception object and the device is disposed.
        /// </summary>
        /// <remarks>
        /// "Exception" can be changed by a UI Action, or many internal exceptions.
        /// </remarks>
        public Exception Exception {
            get { return _exc; }
            // Setting any value, including null, disposes the device and so raises DeviceClosed.
            protected set {
                _exc = value;
                Dispose();
            }
        }
        #region OverridablePartOfIDispsoable
        // Overridable part of IDisposable
        protected virtual void Dispose(bool disposing) {
        }

        /// <summary>
        /// Any monitor object is disposable. Danger: still some accesses may remain if accessed from another thread.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Runs after the subclass cleanup; RaiseDeviceClosed fires at most once, so later
            // Dispose calls are silent.
            RaiseDeviceClosed();
        }
        #endregion

        #region Notify
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private int closedEventFired;
        /// <summary>
        /// Subclass must remember to call this on disposing, even if it's in another context.
        /// </summary>
        protected void RaiseDeviceClosed() {
            // The flag is set atomically, so two threads closing at the same moment raise the
            // event once.
            if (Interlocked.Exchange(ref closedEventFired, 1) == 0) {
                DeviceClosed?.Invoke(this, new EventArgs());
            }
        }
        /// <summary>
        /// Raised when the device can no longer be used, for example because of Dispose.
        /// </summary>
        /// <remarks>
        /// This event can be raised from another thread, perhaps.
        /// </remarks>
        public event EventHandler DeviceClosed;
        #endregion
    }
}
