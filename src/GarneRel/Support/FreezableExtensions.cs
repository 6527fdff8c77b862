/*
 * Freezes a Freezable and returns the same instance, for inline use.
 */
using System.Windows;

namespace Zalmerix.Support
{
    public static class FreezableExtensions
    {
        public static T MakeFrozen<T>(this T f) where T : Freezable { f.Freeze(); return f; }
    }
}
