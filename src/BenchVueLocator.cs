/*
 * Finds the BenchVue install folder and attaches an AppDomain.AssemblyResolve handler that loads
 * assemblies the runtime cannot find, searching local folders beside the executable and folders
 * under the install. OnStartup fixes the call order: a JSON config beside this assembly overrides
 * the constructor defaults, DetermineBenchVueInstallDir picks the install folder,
 * InitializeAssemblyResolver walks the search roots into AssemblyInfos, and only then is the
 * handler attached. Each failed load is matched by file name, version folder, culture, public key
 * and architecture, and the first entry that passes is loaded. Settings live on the shared
 * singleton, so code must change them before OnStartup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Keysight.BenchVue.Common.Locator.Resources.Strings;
using Microsoft.Win32;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// Settings and the cached catalogue live on the one instance reached through Instance; the
    /// constructor is protected, so outside code cannot build a second one.
    /// </summary>
    public class BenchVueLocator
    {
        #region Singleton
        private static object syncRoot = new Object();
        private static volatile BenchVueLocator instance;
        /// <summary>
        /// Double-checked locking: the unlocked test avoids taking the lock once the instance
        /// exists, the second test under the lock stops two threads that both saw null from each
        /// building one, and volatile makes the finished object visible to other threads.
        /// </summary>
        public static BenchVueLocator Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BenchVueLocator();
                    }
                }

                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Catalogue of .exe and .dll files found under AssemblySearchPaths, in walk order;
        /// WalkAssemblyFolders rebuilds it and ResolveAssembly reads it, where the first match
        /// wins.
        /// </summary>
        protected List<AssemblyInfo> AssemblyInfos;
        /// <summary>
        /// Roots walked in order: existing local folders first, then Common, Internal and Platform
        /// under the install folder, as enabled.
        /// </summary>
        protected string[] AssemblySearchPaths;
        /// <summary>
        /// Path endings whose folders, and everything below them, the walk skips; set only when
        /// IncludePlatform is on, otherwise null.
        /// </summary>
        protected string[] IgnoredFolders;

        #region Properties

        /// <summary>
        /// Looked up beside this locator assembly, not beside the entry executable.
        /// </summary>
        public string ConfigFilename { get; set; }
        #region Config Properties

        /// <summary>
        /// Compared with the version folder under Common during matching; while it is null, only
        /// catalogue entries without such a folder can match.
        /// </summary>
        public string BenchVueVersion { get; set; }

        public bool RequiresBenchVueRunning { get; set; }

        /// <summary>
        /// Used by the Directory resolve type; a relative value is taken from the entry
        /// executable's folder.
        /// </summary>
        public string BenchVueDirectory { get; set; }
        public AssemblyResolveType AssemblyResolveType { get; set; }
        /// <summary>
        /// Order followed by FallbackOnAssemblyResolve; a type missing from it, or last in it, has
        /// no successor.
        /// </summary>
        public AssemblyResolveType[] AssemblyResolveFallbackOrder { get; set; }
        /// <summary>
        /// Folder names, relative to the entry executable's folder, searched before the install
        /// folder; any that do not exist are dropped at initialization.
        /// </summary>
        public List<string> LocalAssemblyDirectories { get; set; }

        /// <summary>
        /// Each flag adds the install's subfolder of the same name to the search roots; only Common
        /// is on by default.
        /// </summary>
        public bool IncludeCommon { get; set; }
        public bool IncludeInternal { get; set; }
        public bool IncludePlatform { get; set; }
        #endregion

        /// <summary>
        /// False until InitializeAssemblyResolver finishes; the resolve handler returns null while
        /// it is false.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Cleared when the folder prompt throws; after that DetermineBenchVueInstallDir returns at
        /// once and the resolve handler returns null for every request.
        /// </summary>
        protected bool IsResolveTypeValid = true;
        
        /// <summary>
        /// Defaults to false; then a failing resolve type does not move on, so the search for the
        /// install folder ends after the configured type alone.
        /// </summary>
        public bool AllowFallbackResolveType
        {
            get; 
            set;
        }

        #region Logging

        /// <summary>
        /// Defaults to false, so nothing is written until code or the config file turns it on.
        /// </summary>
        public bool IsLogEnabled { get; set; }

        /// <summary>
        /// When set, failures to resolve names containing .resources are logged too.
        /// </summary>
        public bool IsLogVerbose { get; set; }

        public string LogFilename { get; set; }
        #endregion

        /// <summary>
        /// Install folder chosen by DetermineBenchVueInstallDir; the install search roots are built
        /// beneath it, and OnStartup stops if it is still null or empty.
        /// </summary>
        protected string BenchVueDirectoryFullPath { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once through Instance and sets every default that ReadConfigFile may later
        /// override.
        /// </summary>
        protected BenchVueLocator()
        {
            ConstructAssemblyResolverManager();

            RequiresBenchVueRunning = true;

            IncludeCommon = true;

            ConfigFilename = "Keysight.BenchVue.Common.Locator.config.json";

            LocalAssemblyDirectories = new List<string>();
            // Default local folder, later resolved against the entry executable's folder.
            AddLocalAssemblyDirectory("Dependencies");

            BenchVueVersion = null;

            AssemblyResolveType = AssemblyResolveType.EnvironmentVariable;

            // Two levels above the entry executable's folder.
            BenchVueDirectory = @"..\..\";
            AssemblyResolveFallbackOrder = new[]
            {
                AssemblyResolveType.EnvironmentVariable,
                AssemblyResolveType.Directory,
                AssemblyResolveType.UserPrompt
            };

       
            // Example: an entry executable MyApp.exe logs to MyApp.Locator.log under
            // Keysight\BenchVue\Logs in the user's local application data folder.
            var logFilename = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + ".Locator.log";
            LogFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Keysight\BenchVue\Logs", logFilename);
        }
        #endregion


        /// <summary>
        /// Call once at application start, before any type from a catalogued library is touched. On
        /// any failure it shows the message and shuts the application down; "Successfully attached."
        /// is logged only after the resolver is attached.
        /// </summary>
        public void OnStartup()
        {
            try
            {
                // In a designer, startup does nothing, so no install folder is needed there.
                if (IsInDesignMode)
                    return;

                // Set before the first Log so every line goes to this run's file; IsLogEnabled
                // still holds the value set in code here, so these first lines appear only if it
                // was turned on before OnStartup.
                LightLog.Filename = LogFilename;
    
                Log("-------------- OnStartup -----------------");

                // The config must be read before the install folder is sought, because it can
                // change the resolve type, fallback order and directory.
                ReadConfigFile();

                DetermineBenchVueInstallDir();

                Log("AssemblyResolveType: " + AssemblyResolveType);
                Log("BenchVueDirectory: " + BenchVueDirectory);
                Log("BenchVueDirectoryFullPath: " + BenchVueDirectoryFullPath);

                // Reached when every resolve type that was tried failed, for example with fallback
                // off and the BenchVueInstallDir variable unset.
                if (string.IsNullOrEmpty(BenchVueDirectoryFullPath))
                    throw new Exception("[BenchVueLocator] Unable to determine BenchVueDirectory");
                
                if (RequiresBenchVueRunning)
                    CheckBenchVueIsInstalledAndRunning();

                // The catalogue is built before the handler is attached, so the first resolve
                // request already sees the full list.
                InitializeAssemblyResolver();
                Log("Initialized.  Assemblies found and cached info " + AssemblyInfos.Count);
                
                AttachAssemblyResolver();
                Log("Successfully attached.");
            }
            catch (Exception e)
            {
                // Any exception above ends here: the message is logged and shown, then WPF
                // shutdown is requested.
                Log(Strings.NotInstalled +"\n\n" + e.Message);
                MessageBox.Show(Strings.NotInstalled + "\n\n" + e.Message);
                Application.Current.Shutdown();
            }
        }
        protected void ReadConfigFile()
        {
            // Located beside this locator assembly; a missing file leaves every default in place
            // and is not logged.
            var assemblyFullName = Assembly.GetExecutingAssembly().Location;
            var assemblyDirectory = Path.GetDirectoryName(assemblyFullName);
            var configFilename = Path.Combine(assemblyDirectory, ConfigFilename);
            if (File.Exists(configFilename))
            {
                Log("Reading config file: " + configFilename);
                try
                {
                    var jsonText = File.ReadAllText(configFilename);
                    var json = new JavaScriptSerializer();
                    // JavaScriptSerializer yields a dictionary for a JSON object, object[] for an
                    // array and string for a string; the casts below rely on that, so a value of
                    // another JSON type throws and the catch skips that key and every later one.
                    var configFile = (Dictionary<string, object>)json.DeserializeObject(jsonText);
                    
                    var valid = true;
                    // The header is optional; when present, a Type other than the locator config
                    // type, compared case-insensitively, makes the whole file ignored.
                    if (configFile.ContainsKey("Header"))
                    {
                        var header = (Dictionary<string, object>)configFile["Header"];
                        if (header.ContainsKey("Type"))
                        {
                            var type = (string)header["Type"];
                            valid = type.ToLowerInvariant() == "Keysight.BenchVue.Common.Locator.config".ToLowerInvariant();
                        }
                        if (header.ContainsKey("Version"))
                        {
                            var version = (string)header["Version"];
                            // The version is only parsed, not stored or compared: a malformed
                            // value throws, and the catch then skips the file before any setting
                            // is applied.
                            new Version(version);
                        }
                    }
                    if (valid)
                    {
                        // Keys are applied in this order and are independent; a missing key keeps
                        // the current value.
                        if (configFile.ContainsKey("BenchVueVersion")) BenchVueVersion = (string)configFile["BenchVueVersion"];

                        // Booleans must be JSON strings such as "true", "T" or "1", read through
                        // ToBoolean.
                        if (configFile.ContainsKey("IncludeCommon")) IncludeCommon = ToBoolean((string)configFile["IncludeCommon"]);
                        if (configFile.ContainsKey("IncludeInternal")) IncludeInternal = ToBoolean((string)configFile["IncludeInternal"]);
                        if (configFile.ContainsKey("IncludePlatform")) IncludePlatform = ToBoolean((string)configFile["IncludePlatform"]);

                        if (configFile.ContainsKey("RequiresBenchVueRunning")) RequiresBenchVueRunning = ToBoolean((string)configFile["RequiresBenchVueRunning"]);
                        if (configFile.ContainsKey("AllowFallbackResolveType")) AllowFallbackResolveType = ToBoolean((string)configFile["AllowFallbackResolveType"]);
                        if (configFile.ContainsKey("BenchVueDirectory")) BenchVueDirectory = (string)configFile["BenchVueDirectory"];

                        // A new name here affects only later reads; this file has already been
                        // read.
                        if (configFile.ContainsKey("ConfigFilename")) ConfigFilename = (string)configFile["ConfigFilename"];
                        if (configFile.ContainsKey("IsLogEnabled")) IsLogEnabled = ToBoolean((string)configFile["IsLogEnabled"]);
                        if (configFile.ContainsKey("IsLogVerbose")) IsLogVerbose = ToBoolean((string)configFile["IsLogVerbose"]);
                        if (configFile.ContainsKey("LocalAssemblyDirectories"))
                        {
                            var o = (object[]) configFile["LocalAssemblyDirectories"];
                            var lst = new List<string>();
                            foreach (var i in o)
                                lst.Add((string)i);
                            LocalAssemblyDirectories = lst;
                        }



                        if (configFile.ContainsKey("AssemblyResolveType"))
                        {
                            var enumString = (string)configFile["AssemblyResolveType"];
                            // Enum.Parse is case-sensitive; an unknown name throws and stops the
                            // reading of the remaining keys.
                            AssemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), enumString);
                        }

                        if (configFile.ContainsKey("AssemblyResolveFallbackOrder"))
                        {
                            // Replaces the whole order; duplicates are kept, and
                            // FallbackOnAssemblyResolve then uses the first occurrence.
                            var o = (object[])configFile["AssemblyResolveFallbackOrder"];
                            var lst = new List<AssemblyResolveType>();
                            foreach (var i in o)
                                lst.Add((AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), (string)i));
                            AssemblyResolveFallbackOrder = lst.ToArray();
                        }

                        if (configFile.ContainsKey("LocalAssemblyDirectories"))
                        {
                            var o = (object[])configFile["LocalAssemblyDirectories"];
                            ClearLocalAssemblyDirectories();
                            foreach (var i in o)
                                AddLocalAssemblyDirectory((string)i);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Settings applied before the failing key stay in effect.
                    Log("Exception reading Locator config file: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Case-insensitive; "true", "t" and "1" give true, and any other text gives false.
        /// </summary>
        protected bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                    return true;
                case "t":
                    return true;
                case "1":
                    return true;
                case "0":
                    return false;
                case "false":
                    return false;
                case "f":
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the search roots from settings and then the catalogue; it must run after
        /// DetermineBenchVueInstallDir because the install roots are combined with
        /// BenchVueDirectoryFullPath.
        /// </summary>
        protected void InitializeAssemblyResolver()
        {
            IsInitialized = false;

            var localDirs = new List<string>();
            foreach (var entry in LocalAssemblyDirectories)
            {
                var dir = Path.Combine(EntryExeDirectory, entry);
                // A folder that does not exist now is dropped and not checked again.
                if (Directory.Exists(dir))
                {
                    localDirs.Add(dir);
                }
            }

            var searchPaths = new List<string>();
            // Local folders come first, so a local copy whose name matches and passes the tests is
            // found before one under the install folder.
            searchPaths.AddRange(localDirs);
            if (IncludeCommon)
                searchPaths.Add(Path.Combine(BenchVueDirectoryFullPath, "Common"));

            if (IncludeInternal)
                searchPaths.Add(Path.Combine(BenchVueDirectoryFullPath, "Internal"));

            if (IncludePlatform)
            {
                searchPaths.Add(Path.Combine(BenchVueDirectoryFullPath, "Platform"));
                // Keeps the walk out of these Platform subfolders and everything below them.
                IgnoredFolders = new[]
                {
                    Path.Combine("Platform", "BenchVue"),
                    Path.Combine("Platform", "Service"),
                    Path.Combine("Platform", "Video")
                };
            }

            AssemblySearchPaths = searchPaths.ToArray();
            InitAssemblyResolverManager();
            IsInitialized = true;
        }

        /// <summary>
        /// Folder of the process's entry executable, the base for local folders and for a relative
        /// BenchVueDirectory.
        /// </summary>
        public string EntryExeDirectory
        {
            get
            {
                var file = Assembly.GetEntryAssembly().Location;
                var dir = Path.GetDirectoryName(file);
                return dir;
            }
        }

        /// <summary>
        /// Acts only when the BenchVue shell process is not running: if the executable exists under
        /// Platform\BenchVue, the user is told to launch BenchVue first, otherwise that it is not
        /// installed, and in both cases WPF shutdown is requested.
        /// </summary>
        protected void CheckBenchVueIsInstalledAndRunning()
        {
            var isRunning = BenchVueLocatorHelper.IsBenchVueShellProcessRunning();
            var isInstalled = false;
            var isBenchVueExeAvailable = false;

            if (!isRunning)
            {
                var sourceExecutableFile = Path.Combine(BenchVueDirectoryFullPath, @"Platform\BenchVue\Keysight BenchVue.exe");
                if (File.Exists(sourceExecutableFile))
                {
                    isInstalled = true;
                    isBenchVueExeAvailable = true;
                }

                if (!isInstalled)
                {
                    MessageBox.Show(Strings.NotInstalled);
                    Application.Current.Shutdown();
                }
                
                if (isBenchVueExeAvailable)
                {
                    MessageBox.Show(Strings.LaunchBenchVueFirst);
                    Application.Current.Shutdown();
                }
            }
        }

        #region Install directory
        /// <summary>
        /// Loop tries resolve types in sequence: each failure calls FallbackOnAssemblyResolve, and
        /// the loop repeats only while fallback is allowed and the pass moved the type. A pass that
        /// leaves the type where it began, such as one whose step is last in the order and fails or
        /// whose prompt is cancelled, ends the loop with no folder found.
        /// </summary>
        protected void DetermineBenchVueInstallDir()
        {
            // Example: with AllowFallbackResolveType false and BenchVueInstallDir unset, the first
            // pass logs the failure, the type stays EnvironmentVariable, the Directory and
            // UserPrompt checks are skipped, the loop ends, and BenchVueDirectoryFullPath stays
            // null.
            AssemblyResolveType passStart;
            do
            {
                // Recorded so the loop condition can tell whether this pass moved to another
                // resolve type.
                passStart = AssemblyResolveType;
                if (!IsResolveTypeValid)
                    return;
                // Check to ensure we have a valid installed directory
                if (AssemblyResolveType == AssemblyResolveType.EnvironmentVariable)
                {
                    try
                    {
                        // Read from the machine environment only, so a user or process variable of
                        // the same name is not seen.
                        var environmentVariable = Environment.GetEnvironmentVariable("BenchVueInstallDir", EnvironmentVariableTarget.Machine);
                        if (string.IsNullOrEmpty(environmentVariable) || !Directory.Exists(environmentVariable))
                        {
                            Log("[BenchVueLocator] EnvironmentVariable: Unable to find common directory");
                            // Fallback changes AssemblyResolveType, so the Directory or UserPrompt
                            // check below can still run in this same pass.
                            FallbackOnAssemblyResolve();
                        }
                        else
                        {
                            BenchVueDirectoryFullPath = environmentVariable;
                            // break leaves the do-while at once, skipping the later checks and the
                            // loop condition.
                            break;
                        }

                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        FallbackOnAssemblyResolve();
                    }
                }

                if (AssemblyResolveType == AssemblyResolveType.Directory)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(BenchVueDirectory))
                            throw new Exception("[BenchVueLocator] BenchVueDirectory: BenchVueDirectory is not set.");
                        string dir;
                        // Example: with the default ..\..\ and the entry executable in
                        // C:\Apps\Tools\MyApp, the folder is C:\Apps\Tools\MyApp\..\..\, which is
                        // C:\Apps; the path is stored with the dots left in.
                        if (!Path.IsPathRooted(BenchVueDirectory))
                        {
                            dir = Path.Combine(EntryExeDirectory, BenchVueDirectory);
                        }
                        else
                            dir = BenchVueDirectory;
                        if (!Directory.Exists(dir))
                        {
                            Log("[BenchVueLocator] Directory: Unable to find common directory. " +dir);
                            FallbackOnAssemblyResolve();
                        }
                        else
                        {
                            BenchVueDirectoryFullPath = dir;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        FallbackOnAssemblyResolve();
                    }
                }

                if (AssemblyResolveType == AssemblyResolveType.UserPrompt)
                {
                    try
                    {
                        // OK is the default button; Cancel skips the folder dialog and leaves the
                        // type unchanged.
                        var result = MessageBox.Show(Strings.UnableToFindBenchVueLocatePrompt, Strings.UnableToFindBenchVueLocatePromptCaption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.OK);

                        if (result == MessageBoxResult.OK)
                        {
                            var folderBrowserDialog = new FolderBrowserDialog();
                            // The prompt asks for the install's Common folder, so the install
                            // folder is the parent of the picked folder.
                            if (folderBrowserDialog.ShowDialog() == DialogResult.OK &&
                                !string.IsNullOrEmpty(folderBrowserDialog.SelectedPath) &&
                                Directory.Exists(folderBrowserDialog.SelectedPath))
                            {
                                // Example: picking C:\Apps\Common gives C:\Apps.
                                BenchVueDirectoryFullPath = Path.GetDirectoryName(folderBrowserDialog.SelectedPath);
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.ToString());
                        // No fallback is taken here; the type stays UserPrompt and the cleared
                        // flag makes any further pass return immediately.
                        IsResolveTypeValid = false;
                    }
                }
            } while (AllowFallbackResolveType && AssemblyResolveType != passStart);
        }
        /// <summary>
        /// Reads the default of the designer's IsInDesignMode property for DependencyObject; WPF
        /// designers override that default to true, and at run time it is false.
        /// </summary>
        protected bool IsInDesignMode
        {
            get { return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue; }
        }

        /// <summary>
        /// The message is passed through string.Format only when args are given, so braces in a
        /// path or exception text are written as they are. Lines are written only when IsLogEnabled.
        /// </summary>
        protected void Log(string message, params object[] args)
        {
            // The line is formatted even when logging is off; only the write depends on
            // IsLogEnabled.
            string logLine = string.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(),
                args.Length == 0 ? message : string.Format(message, args));


            if (IsLogEnabled)
                LightLog.Log(logLine);
        }

        #endregion
        #region AssemblyResolver
        /// <summary>
        /// The runtime raises AssemblyResolve only after its own probing fails, so assemblies it
        /// can find on its own still load normally.
        /// </summary>
        public void AttachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Removes one subscription; after this, loads the runtime cannot satisfy on its own fail
        /// again.
        /// </summary>
        public void DettachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }


        /// <summary>
        /// Returning null lets the runtime fall back to any other handlers and otherwise fail the
        /// load.
        /// </summary>
        protected Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (IsInDesignMode)
                return null;
            
            if (!IsResolveTypeValid)
            {
                Log("No assembly resolver setup");
                return null;
            }
            try
            {
                var requestedAssemblyFullName = args.Name;

                if (IsInitialized)
                {
                    var resolvedAssemblyPath = ResolveAssembly(requestedAssemblyFullName);

                    if (!string.IsNullOrEmpty(resolvedAssemblyPath))
                    {
                        Log("Resolved " + requestedAssemblyFullName + "   File: " + resolvedAssemblyPath);
                        // LoadFile loads from this exact path rather than by probing.
                        return Assembly.LoadFile(resolvedAssemblyPath);
                    }
                    else
                    {
                        // Names containing .resources are logged only in verbose mode; other
                        // misses are marked with *****.
                        var isResource = requestedAssemblyFullName.ToLowerInvariant().Contains(".resources");
                        if (IsLogVerbose || !isResource)
                            Log((!isResource ? "***** " : "") +"Unable to resolve " + requestedAssemblyFullName);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from matching or loading, such as reading metadata of a file that is
                // not a .NET assembly, are logged and end in null.
                Log(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Moves AssemblyResolveType to the entry after its first occurrence in the fallback order.
        /// Example: with the order EnvironmentVariable, Directory, UserPrompt, current Directory
        /// gives index 2, UserPrompt; current UserPrompt gives index 3, out of range, so the type
        /// is unchanged, as it is when the type is absent (index -1) or fallback is off.
        /// </summary>
        protected void FallbackOnAssemblyResolve()
        {
            if (AllowFallbackResolveType && AssemblyResolveFallbackOrder != null)
            {
                var index = -1;
                for (var i = 0; i < AssemblyResolveFallbackOrder.Length; i++)
                {
                    if( AssemblyResolveFallbackOrder[i] == AssemblyResolveType)
                    {
                        index = i + 1;
                        break;
                    }
                }
                if (index >= 0 && index < AssemblyResolveFallbackOrder.Length)
                {
                    AssemblyResolveType = AssemblyResolveFallbackOrder[index];
                }
            }
        }

        /// <summary>
        /// Takes effect only if called before InitializeAssemblyResolver; the name is relative to
        /// the entry executable's folder.
        /// </summary>
        public void AddLocalAssemblyDirectory(string directory)
        {
            LocalAssemblyDirectories.Add(directory);
        }
        /// <summary>
        /// Removes the first entry equal by ordinal, case-sensitive comparison.
        /// </summary>
        public void RemoveLocalAssemblyDirectory(string directory)
        {
            LocalAssemblyDirectories.Remove(directory);
        }
        /// <summary>
        /// ReadConfigFile calls this before adding its own list, so that list replaces the default
        /// Dependencies entry.
        /// </summary>
        public void ClearLocalAssemblyDirectories()
        {
            LocalAssemblyDirectories.Clear();
        }

        #region AssemblyResolverManager from BenchVueAssemblyResolverManager
        #region Properties

        /// <summary>
        /// Captured from the entry assembly in InitAssemblyResolverManager and passed on by the
        /// one-argument ResolveAssembly.
        /// </summary>
        protected string CurrentAssemblyFullName { get; set; }
        protected PortableExecutableKinds CurrentAssemblyPortableExecutableKind { get; set; }
        protected ImageFileMachine CurrentAssemblyImageFileMachine { get; set; }

        /// <summary>
        /// Which parts of a requested name must equal the cached name; ResolveAssembly combines
        /// them with what the request actually carries.
        /// </summary>
        protected bool MatchVersion { get; set; }
        protected bool MatchBenchVueVersion { get; set; }
        protected bool MatchCulture { get; set; }
        protected bool MatchPublicKey { get; set; }


        #endregion

        #region Constructors
        /// <summary>
        /// Called first in the constructor; assembly version matching is off, so by default any
        /// version of a file whose name matches can be accepted.
        /// </summary>
        private void ConstructAssemblyResolverManager()
        {
            MatchBenchVueVersion = true;
            MatchVersion = false;
            MatchCulture = true;
            MatchPublicKey = true;
        }
        #endregion

        /// <summary>
        /// Sets up search directories and walks folders caching assembly info
        /// </summary>
        protected void InitAssemblyResolverManager()
        {
            // Applies only when no search roots exist yet; it then defaults to Common two folders
            // above the entry executable.
            if(AssemblySearchPaths == null)
            {
                var dir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"..\..\");
                AssemblySearchPaths = new []
                {
                    Path.Combine(dir, "Common"),
                };
            }

            var assembly = Assembly.GetEntryAssembly();
            CurrentAssemblyFullName = assembly.FullName;
            var module = assembly.ManifestModule;
            PortableExecutableKinds portableExecutableKind;
            ImageFileMachine imageFileMachine;
            // GetPEKind reports the entry module's PE kind and target machine.
            module.GetPEKind(out portableExecutableKind, out imageFileMachine);
            CurrentAssemblyPortableExecutableKind = portableExecutableKind;
            CurrentAssemblyImageFileMachine = imageFileMachine;
            WalkAssemblyFolders();
        }


        /// <summary>
        /// Starts a fresh catalogue on every call; a root that throws is logged and the remaining
        /// roots are still walked, in order.
        /// </summary>
        protected void WalkAssemblyFolders()
        {
            AssemblyInfos = new List<AssemblyInfo>();
            foreach (var folder in AssemblySearchPaths)
            {
                try
                {
                    DoWalkAssemblyFolderRecursive(folder);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }
            }
        }  
        /// <summary>
        /// Depth-first: a folder's files are catalogued before its subfolders, so a shallower copy
        /// of a name comes earlier and is tried first in ResolveAssembly.
        /// </summary>
        protected void DoWalkAssemblyFolderRecursive(string path)
        {
            var skipPath = false;
            if (IgnoredFolders != null)
            {
                foreach (var folder in IgnoredFolders)
                {
                    // Compared case-insensitively with the end of the path, so a path ending in
                    // Platform\Service is skipped along with everything below it.
                    if (path.ToLowerInvariant().EndsWith(folder.ToLowerInvariant()))
                    {
                        skipPath = true;
                        break;
                    }
                }
            }

            // A missing folder is passed over quietly.
            if (Directory.Exists(path) && !skipPath)
            {
                var files = Directory.GetFiles(path);
                foreach(var file in files)
                {
                    var extension = Path.GetExtension(file).ToLowerInvariant();
                    // Files are chosen by extension only; whether a file is a .NET assembly is
                    // found out when ResolveAssembly first reads it.
                    if (extension == ".exe" || extension == ".dll")
                    {
                        var entry = new AssemblyInfo();
                        entry.NameWithExtension = Path.GetFileName(file);
                        entry.NameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                        entry.Path = path;
                        entry.PathName = file;
                        // Metadata is read lazily, on the first request whose name matches this
                        // file.
                        entry.AssemblyName = null;
                        try
                        {
                            // The version comes from the folder path; if reading it throws, the
                            // entry keeps no version and so passes the BenchVueVersion check.
                            entry.BenchVueVersion = GetBenchVueVersion(path);
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }
                        AssemblyInfos.Add(entry);
                    }
                }


                var subDirs = Directory.GetDirectories(path);
                foreach(var subDir in subDirs)
                {
                    try
                    {
                        DoWalkAssemblyFolderRecursive(subDir);
                    }
                    catch(Exception e)
                    {
                        Log(e.ToString());
                    }

                }
            }
        }

        /// <summary>
        /// Finds the version folder that is a child of the folder "Common" in the passed in path
        /// </summary>
        protected string GetBenchVueVersion(string path)
        {
            string benchVueVersion = null;

            var commonDir = "common";
            // A cheap substring test first; the exact segment test below decides.
            if(path.ToLowerInvariant().Contains(commonDir))
            {
                var foundMatch = false;
                var candidatePath = "";
                // Grows a prefix one segment at a time. Example: for C:\BV\Common\2.5\Sub the
                // prefixes are C:, C:\BV, C:\BV\Common (sets foundMatch), then C:\BV\Common\2.5, a
                // folder, so 2.5 is returned; for C:\BV\Common itself no segment follows and null
                // is returned.
                for (var i = 0; i < path.Length; i++)
                {
                    // Jumping i to the next separator, or to the end, makes each pass take one
                    // more segment; the loop's i++ then steps past that separator.
                    i = path.IndexOf(Path.DirectorySeparatorChar, i);
                    if (i < 0)
                        i = path.Length;
                    candidatePath = path.Substring(0, i);
                    var pathParts = candidatePath.Split(Path.DirectorySeparatorChar);
                    if (pathParts != null)
                    {
                        if (foundMatch)
                        {
                            var attributes = File.GetAttributes(candidatePath);
                            if (attributes.HasFlag(FileAttributes.Directory))
                            {
                                benchVueVersion = pathParts.Last();
                                break;
                            }
                            foundMatch = false;
                        }
                    } 

                    // The segment equals common, ignoring case; the next segment, if any, is taken
                    // as the version.
                    if(pathParts != null && pathParts.Last().ToLowerInvariant() == commonDir)
                    {
                        foundMatch = true;
                    }
                }
            }
            return benchVueVersion;
        }
        /// <summary>
        /// Main method called to resolve an assembly find it's path
        /// </summary>
        protected string ResolveAssembly(string assemblyFullName)
        {
            return ResolveAssembly(CurrentAssemblyFullName, CurrentAssemblyPortableExecutableKind, CurrentAssemblyImageFileMachine, assemblyFullName);
        }


        /// <summary>
        /// Main logic for determining which path to go from 
        /// </summary>
        protected string ResolveAssembly(
            string currentAssemblyFullName,
            PortableExecutableKinds currentAssemblyProcessorType,
            ImageFileMachine currentAssemblyImageFileMachine,
            string assemblyFullName)
        {
            var bMatchVersion = MatchVersion;
            var bMatchCulture = MatchCulture;
            var bMatchPublicKey = MatchPublicKey;
            // Parses the display name; parts the request leaves out are not compared below,
            // whatever the Match flags say.
            var requestInfo = new AssemblyName(assemblyFullName);

            if (requestInfo.Version == null)
                bMatchVersion = false;

            if (requestInfo.CultureInfo == null)
                bMatchCulture = false;

            if (requestInfo.GetPublicKey() == null)
                bMatchPublicKey = false;



            var foundMatch = false;
            // Entries are tried in catalogue order, and the first that passes every test is
            // returned.
            foreach (var entry in AssemblyInfos)
            {

                // File name without extension against the simple name, ignoring case.
                if (string.Compare(requestInfo.Name, entry.NameWithoutExtension, true) == 0)
                {
                    if (entry.AssemblyName == null)
                        entry.AssemblyName = AssemblyName.GetAssemblyName(entry.PathName);

                    var cachedInfo = entry.AssemblyName;

                    var benchVueVersionMatches = true;
                    // Entries with no version folder skip this test.
                    if (MatchBenchVueVersion && !string.IsNullOrEmpty(entry.BenchVueVersion))
                    {
                        benchVueVersionMatches = BenchVueVersion == entry.BenchVueVersion;
                    }
                    if (benchVueVersionMatches)
                    {
                        // With the constructor defaults MatchVersion is off, so this branch is
                        // taken.
                        if (!bMatchVersion || !bMatchCulture || !bMatchPublicKey)
                        {
                            foundMatch = ((!bMatchVersion || requestInfo.Version.Equals(cachedInfo.Version)) &&
                                          (!bMatchCulture || requestInfo.CultureInfo.Equals(cachedInfo.CultureInfo)));

                            if (bMatchPublicKey)
                            {
                                var publicKeyReq = requestInfo.GetPublicKey();
                                foundMatch = foundMatch && publicKeyReq.SequenceEqual(cachedInfo.GetPublicKey());
                            }
                            // The file's architecture must suit the process: a 64-bit process
                            // accepts Amd64, IA64 or MSIL, a 32-bit one X86 or MSIL, so an
                            // X86-only DLL is never chosen for a 64-bit process.
                            foundMatch = foundMatch && (
                                ((Environment.Is64BitProcess) &&
                                 (cachedInfo.ProcessorArchitecture == ProcessorArchitecture.Amd64
                                  || cachedInfo.ProcessorArchitecture == ProcessorArchitecture.MSIL
                                  || cachedInfo.ProcessorArchitecture == ProcessorArchitecture.IA64))
                                ||
                                ((!Environment.Is64BitProcess) &&
                                 (cachedInfo.ProcessorArchitecture == ProcessorArchitecture.X86
                                  || cachedInfo.ProcessorArchitecture == ProcessorArchitecture.MSIL)));
                        }
                        else
                        { 
                            foundMatch = cachedInfo.Equals(requestInfo);
                        }

                        if (foundMatch)
                        {
                            return entry.PathName;
                        }
                    }

                }
            }
            return null;
        }

        #endregion
        #endregion
    }
}
