using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Zalmerix.GarneRel.Properties
{
    /// <summary>
    /// ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class Resources
    {
        private static ResourceManager? resourceMan;
        private static CultureInfo? resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        /// このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Zalmerix.GarneRel.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// リソース検索に使用するカルチャを取得または設定します。
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo? Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        public static string AccessDenied => ResourceManager.GetString("AccessDenied", resourceCulture);
        public static string AlwaysMobileMode => ResourceManager.GetString("AlwaysMobileMode", resourceCulture);
        public static string Apply => ResourceManager.GetString("Apply", resourceCulture);
        public static string AppName => ResourceManager.GetString("AppName", resourceCulture);
        public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);
        public static string Change => ResourceManager.GetString("Change", resourceCulture);
        public static string Close => ResourceManager.GetString("Close", resourceCulture);
        public static string ConfirmEraseAll => ResourceManager.GetString("ConfirmEraseAll", resourceCulture);
        public static string ConnectionRefused => ResourceManager.GetString("ConnectionRefused", resourceCulture);
        public static string CurrentValue => ResourceManager.GetString("CurrentValue", resourceCulture);
        public static string DeviceInUse => ResourceManager.GetString("DeviceInUse", resourceCulture);
        public static string DeviceInUse1 => ResourceManager.GetString("DeviceInUse1", resourceCulture);
        public static string DeviceLost => ResourceManager.GetString("DeviceLost", resourceCulture);
        public static string DeviceManager => ResourceManager.GetString("DeviceManager", resourceCulture);
        public static string DeviceNotFound => ResourceManager.GetString("DeviceNotFound", resourceCulture);
        public static string DeviceSerial => ResourceManager.GetString("DeviceSerial", resourceCulture);
        public static string DeviceTime => ResourceManager.GetString("DeviceTime", resourceCulture);
        public static string DoneEraseAll => ResourceManager.GetString("DoneEraseAll", resourceCulture);
        public static string DontOverlap => ResourceManager.GetString("DontOverlap", resourceCulture);
        public static string Dump => ResourceManager.GetString("Dump", resourceCulture);
        public static string EndOfStream => ResourceManager.GetString("EndOfStream", resourceCulture);
        public static string EraseAll => ResourceManager.GetString("EraseAll", resourceCulture);
        public static string FileNotFound => ResourceManager.GetString("FileNotFound", resourceCulture);
        public static string FirmVer => ResourceManager.GetString("FirmVer", resourceCulture);
        public static string InputNewValue => ResourceManager.GetString("InputNewValue", resourceCulture);
        public static string InternalError => ResourceManager.GetString("InternalError", resourceCulture);
        public static string IOError => ResourceManager.GetString("IOError", resourceCulture);
        public static string KValue => ResourceManager.GetString("KValue", resourceCulture);
        public static string Open => ResourceManager.GetString("Open", resourceCulture);
        public static string OpenSavedFile => ResourceManager.GetString("OpenSavedFile", resourceCulture);
        public static string OperationCanceled => ResourceManager.GetString("OperationCanceled", resourceCulture);
        public static string OperationTimedOut => ResourceManager.GetString("OperationTimedOut", resourceCulture);
        public static string RecordPeriod => ResourceManager.GetString("RecordPeriod", resourceCulture);
        public static string Reload => ResourceManager.GetString("Reload", resourceCulture);
        public static string Rescan => ResourceManager.GetString("Rescan", resourceCulture);
        public static string ROValue => ResourceManager.GetString("ROValue", resourceCulture);
        public static string RWValue => ResourceManager.GetString("RWValue", resourceCulture);
        public static string SaveComplete => ResourceManager.GetString("SaveComplete", resourceCulture);
        public static string Seconds => ResourceManager.GetString("Seconds", resourceCulture);
        public static string SetSerial => ResourceManager.GetString("SetSerial", resourceCulture);
        public static string ShowHiddenProperties => ResourceManager.GetString("ShowHiddenProperties", resourceCulture);
        public static string SyncTime => ResourceManager.GetString("SyncTime", resourceCulture);
        public static string TheseLibrariesAreIncluded => ResourceManager.GetString("TheseLibrariesAreIncluded", resourceCulture);
        public static string TimeSynchronized => ResourceManager.GetString("TimeSynchronized", resourceCulture);
        public static string ValueStored => ResourceManager.GetString("ValueStored", resourceCulture);
    }
}
