using SmartTweezers_BT_Util.Properties;
using System.Windows;

namespace SmartTweezers_BT_Util
{
    /// <summary>
    /// Starts MainWindow. The tab flags are read once from the saved settings, and the window
    /// takes its first tab visibility from them.
    /// </summary>
    public partial class App : Application
    {
        public static bool ShowDeviceTab = Settings.Default.ShowSetDevice;
        public static bool ShowTraceExchange = Settings.Default.ShowTraceExchange;
    }
}
