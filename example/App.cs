using System;
using System.Windows;
using Keysight.BenchVue.Common.Locator;

namespace LocatorExample
{
    /// <summary>
    /// The shortest WPF application that starts the locator. WPF runs on Windows only.
    /// </summary>
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Before any type from a catalogued library is touched.
            BenchVueLocator.Instance.OnStartup();
            base.OnStartup(e);
        }

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }
    }
}
