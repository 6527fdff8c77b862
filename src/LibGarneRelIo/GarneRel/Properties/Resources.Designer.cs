namespace Zalmerix.GarneRel.Properties {
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalmerix.GarneRel.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AlwaysMobileModeFalse {
            get {
                return ResourceManager.GetString("AlwaysMobileModeFalse", resourceCulture);
            }
        }

        internal static string AlwaysMobileModeTrue {
            get {
                return ResourceManager.GetString("AlwaysMobileModeTrue", resourceCulture);
            }
        }

        internal static string DeviceInUse {
            get {
                return ResourceManager.GetString("DeviceInUse", resourceCulture);
            }
        }

        internal static string DeviceNotFound {
            get {
                return ResourceManager.GetString("DeviceNotFound", resourceCulture);
            }
        }

        internal static string DontOverlapFalse {
            get {
                return ResourceManager.GetString("DontOverlapFalse", resourceCulture);
            }
        }

        internal static string DontOverlapTrue {
            get {
                return ResourceManager.GetString("DontOverlapTrue", resourceCulture);
            }
        }

        internal static string Seconds {
            get {
                return ResourceManager.GetString("Seconds", resourceCulture);
            }
        }

        internal static string SerialFormat {
            get {
                return ResourceManager.GetString("SerialFormat", resourceCulture);
            }
        }
    }
}
