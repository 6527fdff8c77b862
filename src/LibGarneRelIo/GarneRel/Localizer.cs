using Zalmerix.GarneRel.Properties;
using System;
using System.Text;

namespace Zalmerix.GarneRel {
    /// <summary>
    /// Provides localized strings
    /// </summary>
    /// <remarks>This is a wrapper of <see cref="Zalmerix.GarneRel.Properties.Resources"/> to make XAML localizable and protect uninitialized resources</remarks>
    internal class Localizer : Resources {
        /// <summary>
        /// Gets the localized string of an input key, or the input key itself.
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The localized string, or - if there's no localized, the input itself</returns>
        public static string Get(string key) {
            // A null key is looked up as the empty string so GetString does not throw; a key with
            // no resource comes back unchanged, so a null key still returns null.
            return ResourceManager.GetString(key ?? "") ?? key;
        }

        /// <summary>
        /// Gets a string in which the placholder of an input string replaced with a localized string of the key
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="arg">The placeholder</param>
        /// <returns>Thd string in which the placeholder etc replaced as described above</returns>
        public static string Get(string key, string arg) {
            // Both the format and the argument go through Get, so an argument that is not a
            // resource key is inserted as given. Every "%1" is replaced, not only the first.
            return Get(key).Replace("%1", Get(arg));
        }

        /// <summary>
        /// replaces placeholders with applied arg of localized strings
        /// </summary>
        /// <param name="text">Format</param>
        /// <param name="arg">Arg</param>
        /// <returns>Filled placeholder (string)</returns>
        public static string Apply(string text, string arg) {
            // Unlike Get(key, arg), text is used as given and only the argument is looked up; a
            // null text throws.
            return text.Replace("%1", Localizer.Get(arg));
        }
    }
}
