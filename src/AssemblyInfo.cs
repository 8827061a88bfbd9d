using System.Reflection;

namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// One catalogued .dll or .exe, filled by DoWalkAssemblyFolderRecursive.
    /// </summary>
    public class AssemblyInfo
    {
        public string NameWithExtension { get; set; }
        public string NameWithoutExtension { get; set; }
        public string Path { get; set; }
        public string PathName { get; set; }
        /// <summary>
        /// The version folder under Common, or null when the file lies in none.
        /// </summary>
        public string BenchVueVersion { get; set; }
        /// <summary>
        /// Read from the file by ResolveAssembly on its first name match.
        /// </summary>
        public AssemblyName AssemblyName { get; set; }
    }
}
