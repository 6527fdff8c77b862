using System.Windows;
using System.Windows.Media;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// Follows the DPI of the monitor that a window is on. The program's manifest declares
    /// per-monitor awareness, so Windows tells the window when it comes to a monitor of another DPI.
    /// </summary>
    public class PerMonitorDpiEnabler
    {
        readonly Window window;

        public PerMonitorDpiEnabler(Window window)
        {
            this.window = window;
            window.DpiChanged += (sender, e) => DpiChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Raised when the window's DPI has changed.
        /// </summary>
        public event DpiChangedEventHandler DpiChanged;

        /// <summary>
        /// The window's current scale, for example 1.5 at 144 DPI.
        /// </summary>
        public Vector ScaleFactorXY
        {
            get
            {
                var dpi = VisualTreeHelper.GetDpi(window);
                return new Vector(dpi.DpiScaleX, dpi.DpiScaleY);
            }
        }
    }
}
