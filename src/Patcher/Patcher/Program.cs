/*
 * Updates an installed application by applying a chain of patch packs, each of which moves the
 * install from one hash of its main assembly to the next. Main calls Initialise and then Start,
 * which reads the application details from UpdateData and calls DoUpdate. DoUpdate finds the
 * install folder, has GeneratePatchData turn the platform's zip packs into Patch objects ordered
 * as a chain, asks the user to confirm, and uses GetStartingIndex to find the installed version's
 * place in that chain. A BackgroundWorker then runs patcherThread_DoWork, sequentially or with one
 * task per file, and DoUpdateFinalEvents reports the result. These steps share the static chain,
 * the progress counters and patchingError, and the UI reads progress through the public
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Octodiff.Diagnostics;
using Octodiff.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Security.Cryptography;

using Eto.Forms;
using Eto.Mac;
using Eto.Mac.Forms;

using MonoMac.Foundation;
using MonoMac.ObjCRuntime;
using MonoMac.CoreAnimation;
using MonoMac.CoreGraphics;

namespace MacPatcher
{
	class Program
	{
        static string updaterVersion = "7.1";
        /// <summary>
        /// Filled from UpdateData in Start; appDir is also the file or bundle name prefix that
        /// SetForPlatform builds HashFilePath from.
        /// </summary>
        public static string appName = "";
        public static string toVersion = "";
        public static string appDir = "";
        /// <summary>
        /// Set by GeneratePatchData to the to-hash of the last pack in the chain; an installed
        /// assembly with this hash needs no patching.
        /// </summary>
        static string latestVersionHash;

        /// <summary>
        /// Stays AutoDetect only until Initialise resolves it; Start may then replace it with the
        /// platform named in the update data.
        /// </summary>
        static PlatformInfo.Platforms platform = PlatformInfo.Platforms.AutoDetect;
        
        static CrossPlatformMain main;
        static Application appInstance;

        /// <summary>
        /// When true, diffs are still applied and hashed into temp files, but the hash check is
        /// skipped, results are deleted and installed files stay as they are.
        /// </summary>
        static bool simulationOnly = false;
        /// <summary>
        /// Selects the per-file task path in patcherThread_DoWork instead of the sequential loop.
        /// </summary>
        static bool multithreaded = false;

        #region Shared Resources

        /// <summary>
        /// Used only by GetStartingIndex and disposed in DoUpdateFinalEvents; the worker paths hash
        /// with their own instances.
        /// </summary>
        private static MD5CryptoServiceProvider sharedMD5Hash = new MD5CryptoServiceProvider();
        /// <summary>
        /// Counts one step for each new file written and each diff applied; read through
        /// PatchingProgress.
        /// </summary>
        private static int patchProgress = 0;
        /// <summary>
        /// Incremented once per manifest entry in GeneratePatchData, then reduced in DoUpdate by
        /// the actions of packs the install already has.
        /// </summary>
        private static int totalPatchActions = 0;
        private static BackgroundWorker patcherThread = new BackgroundWorker();
        /// <summary>
        /// One task per distinct diffed file name; an entry is removed once the monitoring loop
        /// sees its task completed.
        /// </summary>
        private static Dictionary<string, Task> activeFilePatchTasks = new Dictionary<string, Task>(StringComparer.Ordinal);
        /// <summary>
        /// File names whose task has finished, so StartTaskForPatch never starts a second task for
        /// them.
        /// </summary>
        private static HashSet<string> completedFilePatches = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A temp path and its stream are registered while a diff is applied and removed once it
        /// succeeds, so leftovers can be cleaned up at the end of a run.
        /// </summary>
        private static HashSet<FileStream> activeTempStreams = new HashSet<FileStream>();
        private static HashSet<string> activeTempFiles = new HashSet<string>();
        /// <summary>
        /// Checked by PatchTaskAction before each pack step, so running tasks stop at their next
        /// step after a fault.
        /// </summary>
        private static bool abortTaskCalled = false;
        /// <summary>
        /// Null on success, the text "uptodate" when nothing needs doing, and otherwise the message
        /// shown to the user.
        /// </summary>
        private static string patchingError;

        #endregion

        /// <summary>
        /// The manifest's fourth column is cast to this enum, so 0 is Store, 1 is BsDiff and 2 is
        /// OctoDiff.
        /// </summary>
        enum PackModes
        {
            Store,
            BsDiff,
            OctoDiff
        }

        static class PlatformInfo
        {
            /// <summary>
            /// Default install root tried first; DoUpdate uses it only if the hash file exists
            /// under it.
            /// </summary>
            public static string AppPath;
            /// <summary>
            /// Relative path of the assembly whose MD5 identifies the installed version.
            /// </summary>
            public static string HashFilePath;

            /// <summary>
            /// Root that all patch paths are resolved against: either AppPath or the folder the
            /// user picks, with '/' appended.
            /// </summary>
            public static string ActualAppPath;

            /// <summary>
            /// AutoDetect leaves both paths unset. Example: Mac with appDir "Foo" gives AppPath
            /// "/Applications/" and HashFilePath
            /// "Foo.app/Contents/Data/Managed/Assembly-CSharp.dll".
            /// </summary>
            public static void SetForPlatform(PlatformInfo.Platforms platform)
            {
                if (platform == PlatformInfo.Platforms.Windows)
                {
                    AppPath = "C:/Program Files (x86)/" + appName + "/";
                    HashFilePath = appDir + "_Data/Managed/Assembly-CSharp.dll";
                }
                else if (platform == PlatformInfo.Platforms.Mac)
                {
                    AppPath = "/Applications/";
                    HashFilePath = appDir + ".app/Contents/Data/Managed/Assembly-CSharp.dll";
                }
                else if (platform == PlatformInfo.Platforms.Linux)
                {
                    AppPath = "/usr/bin/" + appDir + "/";
                    HashFilePath = appDir + "_Data/Managed/Assembly-CSharp.dll";
                }
            }

            public enum Platforms
            {
                AutoDetect,
                Windows,
                Mac,
                Linux
            }
        }
        
        /// <summary>
        /// One pack, taking the install from FromHash to ToHash; Store entries go to NewFiles and
        /// every other entry goes to the diff lists.
        /// </summary>
        class Patch
        {
            public string FromHash;
            public string ToHash;

            /// <summary>
            /// Keyed by destination path, so two Store entries with the same path in one pack throw
            /// when added.
            /// </summary>
            public Dictionary<string, byte[]> NewFiles = new Dictionary<string, byte[]>();
            public Dictionary<string, bool> NewFileMarkExe = new Dictionary<string, bool>();

            /// <summary>
            /// These five lists are parallel: index i in each describes the same diff entry, in
            /// manifest order.
            /// </summary>
            public List<string> DiffFileNames = new List<string>();
            public List<byte[]> Diffs = new List<byte[]>();
            public List<string> DiffHashes = new List<string>();
            public List<PackModes> DiffPackModes = new List<PackModes>();
            public List<bool> DiffMarkExe = new List<bool>();

            public int DiffCount { get { return Diffs.Count; } }

            /// <summary>
            /// Used by DoUpdate to subtract packs that are already applied from the progress total.
            /// </summary>
            public int ActionCount { get { return Diffs.Count + NewFiles.Count; } }

            public void AddFile(string filename, byte[] bytes, bool markExe)
            {
                NewFiles.Add(filename, bytes);
                NewFileMarkExe.Add(filename, markExe);
            }

            /// <summary>
            /// Appends to all five lists together, which keeps their indexes aligned.
            /// </summary>
            public void AddDiff(string filename, byte[] diff, string hash, PackModes packMode, bool markExe)
            {
                DiffFileNames.Add(filename);
                Diffs.Add(diff);
                DiffHashes.Add(hash);
                DiffPackModes.Add(packMode);
                DiffMarkExe.Add(markExe);
            }
        }

        /// <summary>
        /// From-hashes in chain order; a position here is the start index handed to the worker.
        /// </summary>
        static List<string> patchHashIndexes = new List<string>();
        /// <summary>
        /// Maps each pack's from-hash to its to-hash; GeneratePatchData walks these links to build
        /// patchHashIndexes.
        /// </summary>
        static Dictionary<string, string> patchHashes = new Dictionary<string, string>(StringComparer.Ordinal);

        static Dictionary<string, Patch> patchData = new Dictionary<string, Patch>(StringComparer.Ordinal);

        /// <summary>
        /// STAThread is applied because the UI runs on this thread.
        /// </summary>
        [STAThread]
		static void Main(string[] args)
        {
            Initialise();
            Start();
            
            if (platform == PlatformInfo.Platforms.Mac)
            {
                // Force quit for Mac
                MonoMac.AppKit.NSApplication.SharedApplication.Stop(MonoMac.AppKit.NSApplication.SharedApplication);
                // On Mac the native application is stopped and terminated, and the process exits,
                // after Start returns.
                MonoMac.AppKit.NSApplication.SharedApplication.Terminate(MonoMac.AppKit.NSApplication.SharedApplication);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Both MacOSX and Unix IDs are mapped to Mac here, so Linux is only chosen for other
        /// platform IDs; Start can still override the choice from the update data.
        /// </summary>
        static void Initialise()
        {
            if (platform == PlatformInfo.Platforms.AutoDetect)
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows || Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    platform = PlatformInfo.Platforms.Windows;
                }
                else if (Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    platform = PlatformInfo.Platforms.Mac;
                }
                else
                {
                    platform = PlatformInfo.Platforms.Linux;
                }
            }
            
            if (platform == PlatformInfo.Platforms.Windows)
            {
                // Runs on Windows only, before UpdateData is first used.
                RuntimeHelper.LoadEmbeddedAssemblies();
            }
            
            // Must run before Start, which reads the application details from UpdateData.
            UpdateData.LoadUpdateData();
        }

        /// <summary>
        /// Returns with no window if the name, target version or directory is null. An unknown
        /// platform string keeps the detected platform.
        /// </summary>
        static void Start()
        {
            appName = UpdateData.ApplicationName;
            if (appName == null)
                return;
            toVersion = UpdateData.UpdateToVersion;
            if (toVersion == null)
                return;
            appDir = UpdateData.ApplicationDirectory;
            if (appDir == null)
                return;

            // Parse the target platform
            string platformString = UpdateData.ApplicationPlatform;
            switch (platformString)
            {
                case "win":
                    platform = PlatformInfo.Platforms.Windows;
                    break;
                case "mac":
                    platform = PlatformInfo.Platforms.Mac;
                    break;
                case "linux":
                    platform = PlatformInfo.Platforms.Linux;
                    break;
            }

            // Set platform specific info
            PlatformInfo.SetForPlatform(platform);

            // Hook up the worker events
            patcherThread.DoWork += patcherThread_DoWork;
            patcherThread.RunWorkerCompleted += patcherThread_RunWorkerCompleted;

            // Create a new instance of Eto Application
            if (platform == PlatformInfo.Platforms.Mac)
            {
                // On Mac the Eto Mac platform is given explicitly; elsewhere Eto detects it.
                appInstance = new Application(new Eto.Mac.Platform());
            }
            else
            {
                appInstance = new Eto.Forms.Application(Eto.Platform.Detect);
            }

            if (appInstance != null)
            {
                appInstance.Terminating += appInstance_Terminating;
            }

            // Blocks inside DoUpdate until the UI loop ends or the update is cancelled.
            DoUpdate();
        }

        static void appInstance_Terminating(object sender, CancelEventArgs e)
        {
            UpdateData.UnloadUpdateData();
        }
		
		/// <summary>
		/// Runs after DoWork returns or throws. A thrown exception becomes the error text, while
		/// integrity failures arrive here with e.Error null and patchingError already set.
		/// </summary>
		static void patcherThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
            if (e.Error != null)
            {
                patchingError = "Unhandled exception! " + e.Error.ToString();
            }
            
            DoUpdateFinalEvents();
		}

        #region Per-file patch tasks

        /// <summary>
        /// At most one task is started per file name, and never for a file whose task already
        /// finished. LongRunning suits tasks that may run through the whole chain.
        /// </summary>
        static void StartTaskForPatch(string fileName, int startIndex)
        {
            if (completedFilePatches.Contains(fileName))
                return;
            if (activeFilePatchTasks.ContainsKey(fileName))
                return;
            
            Task task = Task.Factory.StartNew(() => { PatchTaskAction(fileName, startIndex); }, TaskCreationOptions.LongRunning);
            activeFilePatchTasks.Add(fileName, task);
        }

        /// <summary>
        /// Brings one file through every pack from startIndex onward that diffs it, in chain order,
        /// so its versions are applied in sequence while other files progress in their own tasks.
        /// Example: if "a.dll" is diffed only by packs 1 and 3 and startIndex is 0, packs 0 and 2
        /// are skipped and two diffs are applied.
        /// </summary>
        static void PatchTaskAction(string fileName, int startIndex)
        {
            // Each task hashes with its own instance rather than with sharedMD5Hash.
            MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
            for (int x = startIndex; x < patchHashIndexes.Count; x++)
            {
                // The abort flag is only checked between pack steps, so a step that has started
                // runs to its end.
                if (abortTaskCalled)
                {
                    md5Hash.Dispose();
                    return;
                }

                string fromHash = patchHashIndexes[x];
                var patch = patchData[fromHash];
                // IndexOf gives the first entry for this file in the pack, or -1 when the pack
                // does not touch it.
                int currentIndex = patch.DiffFileNames.IndexOf(fileName);

                if (currentIndex != -1)
                {
                    var diff = patch.Diffs[currentIndex];
                    var hash = patch.DiffHashes[currentIndex];
                    var packMode =  patch.DiffPackModes[currentIndex];

                    string targetFilePath = GetInstallFilePath(fileName);
                    FileStream currentFile = new FileStream(targetFilePath, FileMode.Open, FileAccess.Read);
                    // The temp file sits in the system temp folder and is named after the target's
                    // file name only.
                    string tempFilePath = Path.GetTempPath() + Path.GetFileName(fileName) + ".tmp";
                    FileStream tempFile = new FileStream(tempFilePath, FileMode.Create, FileAccess.ReadWrite);

                    // Registered before applying, so the end-of-run cleanup can remove it if this
                    // step does not finish.
                    activeTempFiles.Add(tempFilePath);
                    activeTempStreams.Add(tempFile);

                    // A Store entry never gets here, since GeneratePatchData puts it in NewFiles;
                    // OctoDiff deltas are BZip2 compressed and are fully decompressed into memory
                    // first.
                    if (packMode == PackModes.OctoDiff)
                    {
                        MemoryStream ms = new MemoryStream();
                        using (MemoryStream mh = new MemoryStream(diff))
                        using (ICSharpCode.SharpZipLib.BZip2.BZip2InputStream bzStream = new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(mh))
                        {
                            // With IsStreamOwner false, disposing the BZip2 stream leaves mh to
                            // its own using block.
                            bzStream.IsStreamOwner = false;
                            bzStream.CopyTo(ms);
                        }
                        Octodiff.Utilities.Apply(currentFile, ms, tempFile);
                        ms.Dispose();
                    }
                    else if (packMode == PackModes.BsDiff)
                    {
                        List<MemoryStream> openStreams = new List<MemoryStream>();
                        // Each call to the opener gives a fresh stream over the same diff bytes,
                        // and each one is tracked so all can be disposed after Apply.
                        Func<Stream> fileStreamOpener = () =>
                        {
                            MemoryStream patchStream = new MemoryStream(diff);
                            openStreams.Add(patchStream);
                            return patchStream;
                        };
                        BsDiff.BinaryPatchUtility.Apply(currentFile, fileStreamOpener, tempFile);
                        foreach (MemoryStream ms in openStreams)
                        {
                            ms.Dispose();
                        }
                        openStreams.Clear();
                    }

                    currentFile.Close();
                    currentFile.Dispose();

                    // Flushing and rewinding lets the MD5 read the whole output from its start.
                    tempFile.Flush();
                    tempFile.Position = 0;

                    byte[] tempFileHash = md5Hash.ComputeHash(tempFile);
                    tempFile.Close();
                    tempFile.Dispose();
                    activeTempStreams.Remove(tempFile);
                    // Gives uppercase hex with no dashes, e.g. bytes 0x0A 0xFF become "0A-FF" and
                    // then "0AFF", matching the manifest's hash format.
                    string tempFileStringHash = BitConverter.ToString(tempFileHash).Replace("-", string.Empty).ToUpper();

                    // On a mismatch the installed file is still untouched, since it is replaced
                    // only after this check. The task returns without an exception, so the
                    // monitoring loop counts it as completed.
                    if (!simulationOnly && tempFileStringHash != hash)
                    {
                        File.Delete(tempFilePath);
                        patchingError = string.Format("Integrity check failed for \"{0}\". This file may have been corrupted or modified by the user.", fileName);
                        return;
                    }
                    
                    if (!simulationOnly)
                    {
                        // The target is deleted first because File.Move will not overwrite an
                        // existing file; between these two calls the file is absent.
                        File.Delete(targetFilePath);
                        File.Move(tempFilePath, targetFilePath);
                    }
                    else
                    {
                        File.Delete(tempFilePath);
                    }
                    activeTempFiles.Remove(tempFilePath);

                    tempFileHash = null;

                    patchProgress++;
                    GC.Collect(0);
                }
            }
            md5Hash.Dispose();
        }

        #endregion

		/// <summary>
		/// The argument is the chain index to start at. The sequential path handles pack by pack,
		/// writing each pack's new files before applying its diffs, so each step sees the result of
		/// the one before.
		/// </summary>
		static void patcherThread_DoWork(object sender, DoWorkEventArgs e)
		{
			int startIndex = (int)e.Argument;

            if (!multithreaded)
            {
                MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
                for (int x = startIndex; x < patchHashIndexes.Count; x++)
                {
                    string fromHash = patchHashIndexes[x];
                    var patch = patchData[fromHash];

                    foreach (var newFile in patch.NewFiles)
                    {
                        string filePath = GetInstallFilePath(newFile.Key);
                        // DirectoryInfo.Create does nothing when the folder already exists, so
                        // missing parent folders are made as needed.
                        if (!Directory.Exists(Path.GetFullPath(filePath)))
                            new FileInfo(filePath).Directory.Create();
                        // Overwrites any existing file at that path with the stored bytes.
                        File.WriteAllBytes(filePath, newFile.Value);

                        bool markExe = false;
                        // TryGetValue leaves markExe false when the path has no entry.
                        patch.NewFileMarkExe.TryGetValue(newFile.Key, out markExe);
                        if (markExe == true)
                            RuntimeHelper.MarkAsExecutable(filePath);

                        patchProgress++;
                    }

                    // Diffs are applied in manifest order, each replacing the installed file
                    // before the next entry is read.
                    for (int y = 0; y < patch.DiffCount; y++)
                    {
                        var diff = patch.Diffs[y];
                        var filename = patch.DiffFileNames[y];
                        var hash = patch.DiffHashes[y];
                        var packMode = patch.DiffPackModes[y];
                        var markExe = patch.DiffMarkExe[y];

                        string targetFilePath = GetInstallFilePath(filename);
                        FileStream currentFile = new FileStream(targetFilePath, FileMode.Open, FileAccess.Read);
                        string tempFilePath = Path.GetTempPath() + Path.GetFileName(filename) + ".tmp";
                        FileStream tempFile = new FileStream(tempFilePath, FileMode.Create, FileAccess.ReadWrite);

                        activeTempFiles.Add(tempFilePath);
                        activeTempStreams.Add(tempFile);

                        if (packMode == PackModes.OctoDiff)
                        {
                            MemoryStream ms = new MemoryStream();
                            using (MemoryStream mh = new MemoryStream(diff))
                            using (ICSharpCode.SharpZipLib.BZip2.BZip2InputStream bzStream = new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(mh))
                            {
                                bzStream.IsStreamOwner = false;
                                bzStream.CopyTo(ms);
                            }
                            Octodiff.Utilities.Apply(currentFile, ms, tempFile);
                            ms.Dispose();
                        }
                        else if (packMode == PackModes.BsDiff)
                        {
                            List<MemoryStream> openStreams = new List<MemoryStream>();
                            Func<Stream> fileStreamOpener = () =>
                            {
                                MemoryStream patchStream = new MemoryStream(diff);
                                openStreams.Add(patchStream);
                                return patchStream;
                            };
                            BsDiff.BinaryPatchUtility.Apply(currentFile, fileStreamOpener, tempFile);
                            foreach (MemoryStream ms in openStreams)
                            {
                                ms.Dispose();
                            }
                            openStreams.Clear();
                        }

                        currentFile.Close();
                        currentFile.Dispose();

                        tempFile.Flush();
                        tempFile.Position = 0;

                        byte[] tempFileHash = md5Hash.ComputeHash(tempFile);
                        tempFile.Close();
                        tempFile.Dispose();
                        activeTempStreams.Remove(tempFile);
                        string tempFileStringHash = BitConverter.ToString(tempFileHash).Replace("-", string.Empty).ToUpper();

                        // An integrity failure returns at once, so the cleanup loops below are
                        // skipped for this run.
                        if (!simulationOnly && tempFileStringHash != hash)
                        {
                            File.Delete(tempFilePath);
                            patchingError = string.Format("Integrity check failed for \"{0}\". This file may have been corrupted or modified by the user.", filename);
                            return;
                        }

                        if (!simulationOnly)
                        {
                            File.Delete(targetFilePath);
                            File.Move(tempFilePath, targetFilePath);
                            // The executable mark is set on the replaced file only when not
                            // simulating.
                            if (markExe == true)
                                RuntimeHelper.MarkAsExecutable(targetFilePath);
                        }
                        else
                        {
                            File.Delete(tempFilePath);
                        }
                        activeTempFiles.Remove(tempFilePath);

                        tempFileHash = null;

                        patchProgress++;
                        GC.Collect(0);
                    }
                }

                // Disposes streams and deletes temp files still registered because a step did not
                // finish.
                foreach (FileStream fs in activeTempStreams)
                {
                    if (fs != null)
                        fs.Dispose();
                }
                foreach (string tmpFile in activeTempFiles)
                {
                    if (!string.IsNullOrEmpty(tmpFile) && File.Exists(tmpFile))
                        File.Delete(tmpFile);
                }

                md5Hash.Dispose();
            }
            else
            {
                #region Task Parallelism

                // New files of every remaining pack are written first, in chain order, so a later
                // pack's copy of a path overwrites an earlier one before any diff task starts.
                for (int x = startIndex; x < patchHashIndexes.Count; x++)
                {
                    string fromHash = patchHashIndexes[x];
                    var patch = patchData[fromHash];

                    foreach (var newFile in patch.NewFiles)
                    {
                        string filePath = GetInstallFilePath(newFile.Key);
                        if (!Directory.Exists(Path.GetFullPath(filePath)))
                            new FileInfo(filePath).Directory.Create();
                        File.WriteAllBytes(filePath , newFile.Value);
                        patchProgress++;
                    }
                }

                // First create all the necessary tasks
                for (int x = startIndex; x < patchHashIndexes.Count; x++)
                {
                    string fromHash = patchHashIndexes[x];
                    var patch = patchData[fromHash];
                        
                    for (int y = 0; y < patch.DiffCount; y++)
                    {
                        string currentFileName = patch.DiffFileNames[y];
                        StartTaskForPatch(currentFileName, startIndex);
                    }
                }

                List<string> completedTasksKeys = new List<string>();
                Exception abortException = null;
            
                // Polls every 10 ms. Completed keys are collected first and removed after the
                // foreach, since the dictionary cannot change while it is being enumerated.
                while (activeFilePatchTasks.Count > 0)
                {
                    foreach (var patchTask in activeFilePatchTasks)
                    {
                        // Checked before IsCompleted because a faulted task also reports
                        // IsCompleted.
                        if (patchTask.Value.IsFaulted)
                        {
                            abortException = patchTask.Value.Exception;
                            break;
                        }
                    
                        if (patchTask.Value.IsCompleted)
                        {
                            completedTasksKeys.Add(patchTask.Key);
                        }
                    }
                
                
                    if (abortException != null)
                    {
                        break;
                    }

                    completedTasksKeys.ForEach(x =>
                        {
                            activeFilePatchTasks[x].Dispose();

                            completedFilePatches.Add(x);
                            activeFilePatchTasks.Remove(x);
                        });
                    completedTasksKeys.Clear();
                    
                    System.Threading.Thread.Sleep(10);
                }

                // The flag makes other tasks stop at their next pack step; once all are done, the
                // AggregateException from Task.Exception is thrown and reaches RunWorkerCompleted
                // as e.Error. Throwing here skips the temp cleanup below.
                if (abortException != null)
                {
                    abortTaskCalled = true;
                    // Let all currently running tasks finish, then throw the exception
                    while (activeFilePatchTasks.Any(x => !x.Value.IsCompleted))
                    {
                        System.Threading.Thread.Sleep(10); // Let tasks finish for 10ms intervals
                    }
                    
                    throw abortException;
                }

                // cleanup leftover temp files
                foreach (FileStream fs in activeTempStreams)
                {
                    if (fs != null)
                        fs.Dispose();
                }
                foreach (string tmpFile in activeTempFiles)
                {
                    if (!string.IsNullOrEmpty(tmpFile) && File.Exists(tmpFile))
                        File.Delete(tmpFile);
                }

                #endregion
            }
        }
        
		/// <summary>
		/// Each update-set entry whose name starts with the lowercase platform name (e.g. "mac") is
		/// a zip pack with a manifest.txt. Its first two lines are "from:" and "to:" hashes, and
		/// each later line is "dest|source|hash|mode" with an optional fifth column. Example:
		/// "Data\a.dll|a.bin|0AFF|2|X" becomes an OctoDiff entry for "Data/a.dll", read from zip
		/// entry "a.bin" and marked executable.
		/// </summary>
		static void GeneratePatchData()
		{
            var entries = UpdateData.GetUpdateSet();
            if (entries == null)
                return;

            string currentPlatform = platform.ToString().ToLower();
            foreach (var entryKeyValuePair in entries)
            {
                string packName = entryKeyValuePair.Key;
                Stream stream = entryKeyValuePair.Value;

                if (packName.StartsWith(currentPlatform))
                {
                    ZipFile packZip = new ZipFile(stream);
                    var manifestEntry = packZip.GetEntry("manifest.txt");
                    Stream manifestStream = packZip.GetInputStream(manifestEntry);

                    string manifest = "";
                    using (StreamReader sr = new StreamReader(manifestStream))
                        manifest = sr.ReadToEnd();
                    manifestStream.Dispose();

                    // Lines are split on CRLF only, and empty lines are dropped.
                    var entryPatchStrings = new List<string>(manifest.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                    string fromHash = entryPatchStrings[0].Replace("from:", "").Trim();
                    string toHash = entryPatchStrings[1].Replace("to:", "").Trim();
                    // Throws if two packs share a from-hash, since Dictionary.Add rejects
                    // duplicate keys.
                    patchHashes.Add(fromHash, toHash);

                    entryPatchStrings.RemoveRange(0, 2);
                    Patch patch = new Patch()
                    {
                        FromHash = fromHash,
                        ToHash = toHash
                    };
                    patchData.Add(fromHash, patch);

                    foreach (var entryPatchString in entryPatchStrings)
                    {
                        var entryParts = entryPatchString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        string destinationPath = entryParts[0].Replace("\\", "/").Trim();
                        string sourcePath = entryParts[1].Trim();
                        string hash = entryParts[2].Trim();
                        PackModes packMode = (PackModes)(int.Parse(entryParts[3].Trim()));
                        // Only an exact "X" in the fifth column marks the file executable; a
                        // missing column means false.
                        bool markExe = entryParts.Length >= 5 ? (entryParts[4].Trim() == "X") : false;

                        Stream fileStream = packZip.GetInputStream(packZip.GetEntry(sourcePath));
                        byte[] bytes;
                        using (fileStream)
                            bytes = ReadFully(fileStream);

                        if (packMode == PackModes.Store)
                        {
                            patch.AddFile(destinationPath, bytes, markExe);
                        }
                        else
                        {
                            patch.AddDiff(destinationPath, bytes, hash, packMode, markExe);
                        }
                        // Counts every entry of every matching pack, whether Store or diff.
                        totalPatchActions++;
                    }

                    packZip.Close();
                }
            }

            // The zip contents have all been copied into byte arrays by this point.
            UpdateData.ReleaseUpdateSet(ref entries);

            if (patchHashes.Count == 0)
                return;

            #region Sort Patch Sets

            // The chain starts at the from-hash that is no pack's to-hash; First throws
            // InvalidOperationException if every from-hash is also a to-hash.
            var firstHash = patchHashes.First(x => !patchHashes.Values.Contains(x.Key));
            var firstTo = patchHashes.First(x => !patchHashes.Keys.Contains(x.Value));

            var patchDataSource = new Dictionary<string, string>(patchHashes, StringComparer.Ordinal);
            var currentHash = firstHash;

            while (patchDataSource.Count > 0)
            {
                // Follows each to-hash to the pack starting there. Example: packs A→B and B→C give
                // patchHashIndexes [A, B] and latestVersionHash C; First throws if a to-hash
                // starts no remaining pack.
                patchHashIndexes.Add(currentHash.Key);
                patchDataSource.Remove(currentHash.Key);
                if (patchDataSource.Count == 0)
                {
                    latestVersionHash = currentHash.Value;
                    break;
                }

                currentHash = patchHashes.First(x => x.Key == currentHash.Value);
            }

            #endregion
		}

        /// <summary>
        /// Hashes the installed assembly in the same hex format as the manifest. A match with
        /// latestVersionHash gives -1 with isUptodate true; otherwise it returns the chain position
        /// of that hash, or -1 if no pack starts there. Example: with [A, B] and an installed hash
        /// of B it returns 1, so only B→C is applied.
        /// </summary>
        static int GetStartingIndex(out bool isUptodate)
        {
            // Find starting index
            string appHashDLL = PlatformInfo.ActualAppPath + PlatformInfo.HashFilePath;
            byte[] existingHash;
            using (FileStream md5Stream = new FileStream(appHashDLL, FileMode.Open, FileAccess.Read))
            {
                existingHash = sharedMD5Hash.ComputeHash(md5Stream);
            }

            string curHash = BitConverter.ToString(existingHash).Replace("-", string.Empty).ToUpper();
            isUptodate = (curHash == latestVersionHash);
            if (isUptodate)
            {
                return -1;
            }
            else
            {
                return patchHashIndexes.IndexOf(curHash);
            }
        }

        static void DoUpdate()
        {
            main = new CrossPlatformMain();
            main.Show();

            #region Get Application Directory
            // The default path is used only when the hash file is found under it.
            if (!String.IsNullOrEmpty(PlatformInfo.AppPath) && Directory.Exists(PlatformInfo.AppPath) &&
                File.Exists(PlatformInfo.AppPath + PlatformInfo.HashFilePath))
            {
                PlatformInfo.ActualAppPath = PlatformInfo.AppPath;
            }
            else
            {
                SelectFolderDialog dialog = new SelectFolderDialog();
                
                if (platform == PlatformInfo.Platforms.Windows)
                {
                    dialog.Title = string.Format("The installation path for {0} could not be determined. Please select the directory where the program is installed.", appName);
                }
                else if (platform == PlatformInfo.Platforms.Mac)
                {
                    dialog.Title = string.Format("The installation path for {0} could not be determined. Please select the folder that holds the {1}.app bundle.", appName, appDir);
                }
                else if (platform == PlatformInfo.Platforms.Linux)
                {
                    dialog.Title = string.Format("The installation path for {0} could not be determined. Please select the directory where the program is installed.", appName, appName);
                }

                DialogResult diagResult;
                // Asks again until the chosen folder holds the hash file; any result other than
                // Yes or Ok ends the loop.
                do
                {
                    diagResult = dialog.ShowDialog(main);
                    if (diagResult != DialogResult.Yes &&
                        diagResult != DialogResult.Ok)
                        break;
                } while (!File.Exists(dialog.Directory + "/" + PlatformInfo.HashFilePath));

                if (diagResult == DialogResult.Yes || diagResult == DialogResult.Ok)
                {
                    // The trailing '/' lets relative patch paths be appended directly.
                    PlatformInfo.ActualAppPath = dialog.Directory + "/";
                    dialog.Dispose();
                }
                else
                {
                    dialog.Dispose();
                    main.Dispose();
                    return;
                }
            }
            #endregion

            // Generate Update patch groups
            GeneratePatchData();

            // With no packs for this platform the window is disposed and the run ends with no
            // message.
            if (patchHashes.Count == 0)
            {
                main.Dispose();
                return;
            }
            
            // Confirmation
            DialogResult uiResult = MessageBox.Show(main, string.Format("You are about to update {0} to {1}. If this process is interrupted, it could leave the application in an unusable state.\n\nDo you wish to continue?", appName, toVersion), "Update - Confirmation", MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.Default);
            if (uiResult != DialogResult.Yes)
            {
                main.Dispose();
                return;
            }

            // Confirmation compatibility warning
            bool warningNeeded = UpdateData.IsBreakingUpdate;
            // When no warning is shown, uiResult still holds Yes from the first dialog, so the
            // check below passes.
            if (warningNeeded)
            {
                uiResult = MessageBox.Show(main, string.Format("Saved games from previous versions of {0} are incompatible with this update.\n\nIf you apply this patch now, will not be able to load these games.\n\nContinue with the update process?", appName), "Update - Compatibility warning", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            }
            if (uiResult != DialogResult.Yes)
            {
                main.Dispose();
                return;
            }

            // Figure out where to start updating
            bool uptodate = false;
            int startingPatchIndex = GetStartingIndex(out uptodate);
            
            // Set the total actions to exclude patch actions that are already applied
            for (int x = 0; x < startingPatchIndex; x++)
            {
                totalPatchActions -= patchData[patchHashIndexes[x]].ActionCount;
            }

            // Both cases report through DoUpdateFinalEvents directly, without starting the worker.
            if (uptodate || startingPatchIndex == -1)
            {
                patchingError = uptodate ? "uptodate" : string.Format("The installed version of {0} could not be identified, so no patch applies to it.", appName);
                DoUpdateFinalEvents(); // hack-ish
                return;
            }

            // The maximum is set before the worker starts, so progress is measured against the
            // reduced total.
            main.SetMaximumPatchProgress(PatchingProgressMaximum);

            patcherThread.RunWorkerAsync(startingPatchIndex);
            main.Title = string.Format("Patching {0} to {1}", appName, toVersion);
            main.StartUpdates();

            // The UI loop runs on this thread while the worker patches in the background.
            if (platform == PlatformInfo.Platforms.Mac)
                MonoMac.AppKit.NSApplication.SharedApplication.Run();
            else
                Eto.Forms.Application.Instance.Run(main);
        }

        /// <summary>
        /// Reached either from RunWorkerCompleted or directly from DoUpdate. Shows one of three
        /// messages, then unhooks handlers and releases the shared hash, worker and window, so it
        /// expects to run once per process.
        /// </summary>
        static void DoUpdateFinalEvents()
        {
            // hide main window
            if (platform != PlatformInfo.Platforms.Mac)
                main.Visible = false;

            if (!string.IsNullOrEmpty(PatchingError))
            {
                // "uptodate" is the marker DoUpdate sets; any other non-empty text is a real
                // error.
                if (PatchingError == "uptodate")
                {
                    MessageBox.Show(main, string.Format("{0} is already up-to-date.", appName), "Update - Not required", MessageBoxButtons.OK, MessageBoxType.Information, MessageBoxDefaultButton.Default);
                }
                else
                {
                    MessageBox.Show(main, string.Format("Update aborted! The following error occurred:\n\n{0}\n\nPlease perform a clean reinstall of {1} and try updating again.", PatchingError, appName), "Update - Error", MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);
                }
            }
            else
            {
                MessageBox.Show(main, string.Format("{0} was successfully updated to {1}.", appName, toVersion), "Update - Complete", MessageBoxButtons.OK, MessageBoxType.Information, MessageBoxDefaultButton.Default);
            }
            
            UpdateData.UnloadUpdateData();
            sharedMD5Hash.Dispose();
            patcherThread.DoWork -= patcherThread_DoWork;
            patcherThread.RunWorkerCompleted -= patcherThread_RunWorkerCompleted;
            patcherThread.Dispose();
            appInstance.Terminating -= appInstance_Terminating;

            if (platform == PlatformInfo.Platforms.Mac)
            {
                // Set so the native window is released when Close is called below.
                MonoMac.AppKit.NSWindow mainInstance = main.GetMacControl() as MonoMac.AppKit.NSWindow;
                mainInstance.ReleasedWhenClosed = true;
            }
            main.StopUpdates();
            main.Close();
            main.Dispose();
            main = null;
        }

        public static string PatchingError
        {
            get
            {
                return patchingError;
            }
        }

        public static int PatchingProgress
        {
            get
            {
                // Capped at the total, so the progress bar never passes its maximum. Example: 7
                // steps against a total of 5 reports 5.
                return Math.Min(patchProgress, totalPatchActions);
            }
        }

        public static int PatchingProgressMaximum
        {
            get
            {
                return totalPatchActions;
            }
        }

        /// <summary>
        /// Rejects patch paths that resolve outside the install root. A separator is added to the
        /// base so a root of "/opt/app" does not accept "/opt/app2/x". Example: "../x" under
        /// "/Applications/" resolves to "/x" and throws InvalidDataException. The unnormalized
        /// combined path is returned.
        /// </summary>
        private static string GetInstallFilePath(string relativePath)
        {
            string basePath = Path.GetFullPath(PlatformInfo.ActualAppPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string combinedPath = PlatformInfo.ActualAppPath + relativePath;
            string fullPath = Path.GetFullPath(combinedPath);
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
                throw new InvalidDataException(string.Format("The patch entry \"{0}\" points outside the installation directory.", relativePath));
            return combinedPath;
        }

        public static byte[] ReadFully(Stream input)
        {
            // A seekable input presizes the buffer to its length; otherwise it grows from zero.
            // ToArray returns a copy that outlives the disposed stream.
            using (MemoryStream ms = new MemoryStream(input.CanSeek ? (int)input.Length : 0))
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
	}
}
