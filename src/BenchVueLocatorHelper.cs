using System.Diagnostics;

namespace Keysight.BenchVue.Common.Locator
{
    public static class BenchVueLocatorHelper
    {
        /// <summary>
        /// True while a process of the shell executable, Platform\BenchVue\Keysight BenchVue.exe,
        /// runs.
        /// </summary>
        public static bool IsBenchVueShellProcessRunning()
        {
            return Process.GetProcessesByName("Keysight BenchVue").Length > 0;
        }
    }
}
