/*
 * Appends each message as one line to the file named by Filename, opening and closing the file on
 * every call.
 */
using System.IO;

namespace Keysight.BenchVue.Common.Locator
{
    public static class LightLog
    {
        public static string Filename = "Log.txt";
        public static void Log(string msg)
        {
            using (StreamWriter writer = new StreamWriter(Filename, true))
            {
                writer.WriteLine(msg);
            }
        }
    }
}
