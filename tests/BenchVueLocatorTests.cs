/*
 * Builds a fresh folder tree under the temp path for each test, copies the locator's own library
 * into chosen subfolders, and checks what the locator does with them: reading its JSON config,
 * cataloguing folders, resolving assembly names, stepping through fallback resolve types, parsing
 * boolean words and logging. TestLocator exposes the protected members so the tests can call them
 * directly. ReadConfig writes the config file before the locator reads it. Catalogue points the
 * install directory at the temp root and empties the local directory list, and Initialize must
 * follow before Resolve. Dispose removes the tree and the config file after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    /// <summary>
    /// Reaches the protected members of the locator.
    /// </summary>
    public class TestLocator : BenchVueLocator
    {
        public string InstallDir { set { BenchVueDirectoryFullPath = value; } }
        public List<AssemblyInfo> Catalogue { get { return AssemblyInfos; } }
        public void Read() { ReadConfigFile(); }
        public void Initialize() { InitializeAssemblyResolver(); }
        public string Resolve(string name) { return ResolveAssembly(name); }
        public void Fallback() { FallbackOnAssemblyResolve(); }
        public bool Boolean(string value) { return ToBoolean(value); }
        public void Write(string message) { Log(message); }
    }

    /// <summary>
    /// One class, so the tests that share LightLog.Filename and the config file run one at a time.
    /// </summary>
    public class BenchVueLocatorTests : IDisposable
    {
        /// <summary>
        /// Copies of this file carry the same assembly name as LibraryFullName, so Resolve can be
        /// checked against real paths.
        /// </summary>
        static readonly string Library = typeof(BenchVueLocator).Assembly.Location;
        static readonly string LibraryFullName = typeof(BenchVueLocator).Assembly.FullName;
        /// <summary>
        /// A Guid names the folder, and xUnit makes a new instance for every test, so no test sees
        /// another test's files.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Placed beside the library because ReadConfig gives the locator only the file name.
        /// </summary>
        readonly string config = Path.Combine(Path.GetDirectoryName(Library), "Test.config.json");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so tests that never wrote a
            // config still dispose cleanly.
            Directory.Delete(root, true);
            File.Delete(config);
        }

        TestLocator ReadConfig(string json)
        {
            File.WriteAllText(config, json);
            var locator = new TestLocator { ConfigFilename = Path.GetFileName(config) };
            locator.Read();
            return locator;
        }

        string Copy(params string[] folders)
        {
            // Path.Combine joins the folder names, so ("Common", "1.0") becomes root/Common/1.0;
            // the full path of the copy is returned for comparison.
            var dir = Directory.CreateDirectory(Path.Combine(root, Path.Combine(folders))).FullName;
            var file = Path.Combine(dir, Path.GetFileName(Library));
            File.Copy(Library, file);
            return file;
        }

        TestLocator Catalogue(TestLocator locator)
        {
            locator.InstallDir = root;
            // The test's local folders are then only the ones it adds itself.
            locator.ClearLocalAssemblyDirectories();
            return locator;
        }

        [Fact]
        public void ConfigSetsItsKeys()
        {
            // Mixed forms such as "f", "TRUE" and "1" check that boolean values are read as words,
            // and the fallback array keeps its given order.
            var locator = ReadConfig(@"{""IncludeCommon"": ""f"", ""IncludeInternal"": ""TRUE"", ""AllowFallbackResolveType"": ""1"",
                ""AssemblyResolveType"": ""Directory"", ""AssemblyResolveFallbackOrder"": [""Directory"", ""UserPrompt""],
                ""LocalAssemblyDirectories"": [""libs"", ""more""]}");
            Assert.False(locator.IncludeCommon);
            Assert.True(locator.IncludeInternal);
            Assert.True(locator.AllowFallbackResolveType);
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);
            Assert.Equal(new[] { AssemblyResolveType.Directory, AssemblyResolveType.UserPrompt }, locator.AssemblyResolveFallbackOrder);
            Assert.Equal(new[] { "libs", "more" }, locator.LocalAssemblyDirectories);
        }

        [Fact]
        public void ConfigOfAnotherTypeIsIgnored()
        {
            // A header naming another config type makes the locator skip every key, so the
            // defaults remain.
            var locator = ReadConfig(@"{""Header"": {""Type"": ""Other.config""}, ""IncludeInternal"": ""true"", ""AssemblyResolveType"": ""Directory""}");
            Assert.False(locator.IncludeInternal);
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);
        }

        [Fact]
        public void ConfigStopsAtAnUnknownResolveType()
        {
            LightLog.Filename = Path.Combine(root, "log.txt");
            // "directory" does not match the enum's casing, so reading stops with a logged
            // exception. IsLogEnabled comes earlier in the file and is already set, which is why
            // the log exists, while the fallback order keeps its default of three entries.
            var locator = ReadConfig(@"{""IsLogEnabled"": ""true"", ""AssemblyResolveType"": ""directory"", ""AssemblyResolveFallbackOrder"": [""Directory""]}");
            Assert.True(locator.IsLogEnabled);
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);
            Assert.Equal(3, locator.AssemblyResolveFallbackOrder.Length);
            Assert.Contains("Exception reading Locator config file", File.ReadAllText(LightLog.Filename));
        }

        [Fact]
        public void LocalFolderWinsOverCommon()
        {
            var local = Copy("app", "Dependencies");
            Copy("Common");
            var locator = Catalogue(new TestLocator());
            locator.AddLocalAssemblyDirectory(Path.GetDirectoryName(local));
            locator.Initialize();
            // The copy in the added local folder wins over the one under Common, and an unknown
            // name gives null.
            Assert.Equal(local, locator.Resolve(LibraryFullName));
            Assert.Null(locator.Resolve("Unknown.Library"));
        }

        [Fact]
        public void VersionFolderUnderCommonIsPicked()
        {
            var one = Copy("Common", "1.0");
            var two = Copy("Common", "2.0");
            var locator = Catalogue(new TestLocator { BenchVueVersion = "2.0" });
            locator.Initialize();
            Assert.Equal(two, locator.Resolve(LibraryFullName));
            // Changing the version after Initialize switches the result without cataloguing again.
            locator.BenchVueVersion = "1.0";
            Assert.Equal(one, locator.Resolve(LibraryFullName));
        }

        [Fact]
        public void PlatformShellFolderIsNotCatalogued()
        {
            Copy("Platform", "BenchVue");
            var tools = Copy("Platform", "Tools");
            var locator = Catalogue(new TestLocator { IncludeCommon = false, IncludePlatform = true });
            locator.Initialize();
            // Only the Tools copy is listed, because the shell folder Platform\BenchVue is passed
            // over.
            Assert.Equal(new[] { tools }, locator.Catalogue.Select(entry => entry.PathName));
        }

        [Fact]
        public void FallbackStepsThroughTheOrder()
        {
            var locator = new TestLocator();
            // AllowFallbackResolveType is false here, so the type stays EnvironmentVariable.
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);
            locator.AllowFallbackResolveType = true;
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);
            // From EnvironmentVariable, the three allowed calls end at UserPrompt.
            locator.Fallback();
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.UserPrompt, locator.AssemblyResolveType);
        }

        [Fact]
        public void ToBooleanKnowsItsWords()
        {
            var locator = new TestLocator();
            foreach (var word in new[] { "true", "T", "1" })
                Assert.True(locator.Boolean(word));
            // An empty string and any word outside the known set, such as "yes", read as false.
            foreach (var word in new[] { "false", "f", "0", "", "yes" })
                Assert.False(locator.Boolean(word));
        }

        [Fact]
        public void LogWritesOnlyWhenEnabled()
        {
            LightLog.Filename = Path.Combine(root, "log.txt");
            var locator = new TestLocator();
            // While logging is disabled, no file is created; the braces also check that messages
            // are not used as format strings.
            locator.Write("hidden {T}");
            Assert.False(File.Exists(LightLog.Filename));
            locator.IsLogEnabled = true;
            locator.Write("first");
            locator.Write("List{T}");
            var lines = File.ReadAllLines(LightLog.Filename);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("first", lines[0]);
            Assert.EndsWith("List{T}", lines[1]);
        }

        [Fact]
        public void HelperSeesTheShellProcess()
        {
            // Assumes no shell process is running before the test starts.
            Assert.False(BenchVueLocatorHelper.IsBenchVueShellProcessRunning());
            var shell = Path.Combine(root, "Keysight BenchVue");
            // The process name comes from the file name, so a copy of sleep named like the shell
            // matches the lookup; this needs a Unix /bin/sleep.
            File.Copy("/bin/sleep", shell);
            using (var process = Process.Start(shell, "30"))
            {
                try
                {
                    Assert.True(BenchVueLocatorHelper.IsBenchVueShellProcessRunning());
                }
                finally
                {
                    // Runs in finally so a failed assert does not leave the process alive for its
                    // 30 seconds, and WaitForExit makes the last check see it gone.
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Assert.False(BenchVueLocatorHelper.IsBenchVueShellProcessRunning());
        }
    }
}
