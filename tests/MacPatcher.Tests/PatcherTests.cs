using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace MacPatcher.Tests
{
    /// <summary>
    /// Runs MacPatcher.exe under mono as a user does: an installation and an update.dat made for each run,
    /// its windows answered by their titles with xdotool. Needs a display (xvfb-run), mono, xdotool and bsdiff.
    /// </summary>
    public class PatcherTests : IDisposable
    {
        // Return takes a message box's default button, the first one
        const string Yes = "Return", Ok = "Return", No = "Tab Return", Cancel = "Escape";
        // Picks "Personal", the HOME folder, in the folder dialog, then OK
        const string Personal = "click Home Down Return";

        static readonly byte[] Assembly1 = RandomBytes(8000, 1);
        static readonly byte[] Level1 = RandomBytes(300000, 2);

        readonly string dir = Directory.CreateTempSubdirectory("macpatcher-").FullName;
        readonly string home;

        public PatcherTests()
        {
            home = Directory.CreateDirectory(Path.Combine(dir, "home")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UpdatesThroughTheChainFromV1()
        {
            Install(home, 1);
            WriteUpdateDat("linux");

            Run(("Update", ""), ("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Patching Game to 3", null), ("Update - Complete", Ok));

            Assert.Equal(Hashes(Game(3)), Files(home));
            Assert.True(IsExecutable(Path.Combine(home, "Game")));
            Assert.True(IsExecutable(Path.Combine(home, "Game_Data/Plugins/new.so")));
            Assert.False(IsExecutable(Path.Combine(home, "Game_Data/platform.txt")));
        }

        [Fact]
        public void StartsInTheMiddleOfTheChain()
        {
            // Pack 1 applied again would fail the integrity check of Assembly-CSharp.dll
            Install(home, 2);
            WriteUpdateDat("linux");

            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Complete", Ok));

            Assert.Equal(Hashes(Game(3)), Files(home));
        }

        [Fact]
        public void WinManifestTakesTheWindowsPacksAndTheDefaultPath()
        {
            // The Windows default path; under Mono it is relative to the working folder
            string install = Path.Combine(dir, "C:/Program Files (x86)/Game");
            Install(install, 1, "windows");
            WriteUpdateDat("win");

            Run(("Update - Confirmation", Yes), ("Update - Complete", Ok));

            Assert.Equal(Hashes(Game(3, "windows")), Files(install));
        }

        [Fact]
        public void MacManifestTakesTheMacPacksAndTheDefaultPathAndEndsByItself()
        {
            // The Mac default path: the bundle in /Applications, here a link to the installation
            Install(home, 1, "mac");
            WriteUpdateDat("mac");
            Directory.CreateDirectory("/Applications");
            Directory.CreateSymbolicLink("/Applications/Game.app", Path.Combine(home, "Game.app"));
            try
            {
                Run(("Update - Confirmation", Yes), ("Update - Complete", Ok));
            }
            finally
            {
                File.Delete("/Applications/Game.app");
            }

            Assert.Equal(Hashes(Game(3, "mac")), Files(home));
            Assert.True(IsExecutable(Path.Combine(home, "Game.app/Contents/MacOS/Game")));
        }

        [Fact]
        public void AlreadyUpToDateChangesNothing()
        {
            Install(home, 3);
            WriteUpdateDat("linux");

            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Not required", Ok));

            Assert.Equal(Hashes(Game(3)), Files(home));
        }

        [Fact]
        public void AFolderWithoutTheGameAsksAgainAndCancelEnds()
        {
            string install = Path.Combine(dir, "game");
            Install(install, 1);
            WriteUpdateDat("linux");

            Run(("Browse For Folder", Personal), ("Browse For Folder", Cancel));

            Assert.Equal(Hashes(Game(1)), Files(install));
            Assert.Empty(Files(home));
        }

        [Fact]
        public void NoAtTheConfirmationOrTheCompatibilityWarningChangesNothing()
        {
            Install(home, 1);
            WriteUpdateDat("linux");
            Run(("Browse For Folder", Personal), ("Update - Confirmation", No));
            Assert.Equal(Hashes(Game(1)), Files(home));

            WriteUpdateDat("linux", breaking: true);
            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Compatibility warning", No));
            Assert.Equal(Hashes(Game(1)), Files(home));
        }

        [Fact]
        public void AMissingOrBrokenUpdateDatIsAnError()
        {
            Run(("Update - Error", Ok));

            File.WriteAllText(Path.Combine(dir, "update.dat"), "not a zip");
            Run(("Update - Error", Ok));
        }

        [Fact]
        public void PatchErrorsLeaveTheFilesAlone()
        {
            // A file changed by the user fails the integrity check and stays as it was
            Install(home, 1);
            File.WriteAllText(Path.Combine(home, "Game_Data/level.bin"), "changed by the user");
            WriteUpdateDat("linux");
            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Error", Ok));
            Assert.Equal("changed by the user", File.ReadAllText(Path.Combine(home, "Game_Data/level.bin")));

            // An entry whose path leaves the installation writes nothing outside it
            Install(home, 1);
            WriteUpdateDat("linux", outsideEntry: "../outside.txt");
            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Error", Ok));
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));

            // An installed version that no pack starts from can't be patched
            Install(home, 1);
            File.WriteAllText(Path.Combine(home, "Game_Data/Managed/Assembly-CSharp.dll"), "unknown build");
            WriteUpdateDat("linux");
            Run(("Browse For Folder", Personal), ("Update - Confirmation", Yes), ("Update - Error", Ok));
            Assert.Equal("unknown build", File.ReadAllText(Path.Combine(home, "Game_Data/Managed/Assembly-CSharp.dll")));
        }

        [Fact]
        public void EmbedsItsDependencyDllsForTheWindowsStart()
        {
            using var pe = new PEReader(File.OpenRead(Path.Combine(ExeFolder, "MacPatcher.exe")));
            var metadata = pe.GetMetadataReader();
            var resources = metadata.ManifestResources.Select(r => metadata.GetString(metadata.GetManifestResource(r).Name)).ToList();

            var dlls = Directory.GetFiles(ExeFolder, "*.dll");
            Assert.NotEmpty(dlls);
            foreach (var dll in dlls)
                Assert.Contains("MacPatcher." + Path.GetFileName(dll), resources);

            // A name that is not embedded is left to the runtime to report as not found
            var exe = System.Reflection.Assembly.LoadFrom(Path.Combine(ExeFolder, "MacPatcher.exe"));
            exe.GetType("MacPatcher.RuntimeHelper").GetMethod("LoadEmbeddedAssemblies").Invoke(null, null);
            Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("MacPatcher.NotEmbedded"));
        }

        #region Helpers

        static string ExeFolder
        {
            get
            {
                string root = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "src/MacPatcher")))
                    root = Path.GetDirectoryName(root);
#if DEBUG
                return Path.Combine(root, "src/MacPatcher/bin/Debug/net48");
#else
                return Path.Combine(root, "src/MacPatcher/bin/Release/net48");
#endif
            }
        }

        // The game's files at a version, in the layout of a pack's platform
        static Dictionary<string, byte[]> Game(int version, string pack = "linux")
        {
            string data = pack == "mac" ? "Game.app/Contents/Data/" : "Game_Data/";
            byte[] assembly = version == 1 ? Assembly1 : [.. Assembly1[..4000], .. Text("v2"), .. Assembly1[4100..], .. Text(version == 3 ? "v3" : "")];
            byte[] level2 = [.. Level1[..150000], .. Text("level v2"), .. Level1[150000..]];
            var files = new Dictionary<string, byte[]>
            {
                [data + "Managed/Assembly-CSharp.dll"] = assembly,
                [data + "level.bin"] = version == 1 ? Level1 : version == 2 ? level2 : [.. level2[..1000], .. Text("level v3"), .. level2[5000..]],
                [pack == "mac" ? "Game.app/Contents/MacOS/Game" : "Game"] = Text(version == 3 ? "launcher v3" : "launcher v1"),
            };
            if (version > 1)
            {
                files[data + "Plugins/new.so"] = Text("#!/bin/sh\n");
                files[data + "platform.txt"] = Text(pack);
            }
            return files;
        }

        static void Install(string folder, int version, string pack = "linux")
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            foreach (var (path, bytes) in Game(version, pack))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
                File.WriteAllBytes(Path.Combine(folder, path), bytes);
            }
        }

        // update.dat with the packs v1->v2 and v2->v3 of every platform: new files stored (new.so and Game marked X),
        // .bin files as OctoDiff deltas, the others as BsDiff patches
        void WriteUpdateDat(string platform, bool breaking = false, string outsideEntry = null)
        {
            var packs = new Dictionary<string, byte[]>
            {
                ["update.xml"] = Text($"<manifest appname=\"Game\" appdir=\"Game\" platform=\"{platform}\" version=\"3\" breaking=\"{breaking.ToString().ToLower()}\"/>"),
            };
            foreach (string pack in new[] { "windows", "mac", "linux" })
                for (int from = 1; from < 3; from++)
                {
                    var old = Game(from, pack);
                    var next = Game(from + 1, pack);
                    string hashFile = next.Keys.First(k => k.EndsWith("Assembly-CSharp.dll"));
                    var manifest = new StringBuilder($"from: {Md5(old[hashFile])}\r\nto: {Md5(next[hashFile])}\r\n");
                    var entries = new Dictionary<string, byte[]>();
                    foreach (var (path, bytes) in next.Where(f => !old.ContainsKey(f.Key) || !old[f.Key].SequenceEqual(f.Value)))
                    {
                        int mode = !old.ContainsKey(path) ? 0 : path.EndsWith(".bin") ? 2 : 1;
                        entries["e" + entries.Count] = mode == 0 ? bytes : mode == 1 ? BsDiff(old[path], bytes) : OctoDiff(old[path], bytes);
                        string exe = path.EndsWith("Game") || path.EndsWith(".so") ? "|X" : "";
                        manifest.Append($"{path}|e{entries.Count - 1}|{Md5(bytes)}|{mode}{exe}\r\n");
                    }
                    if (outsideEntry != null && from == 1)
                    {
                        entries["outside"] = Text("outside");
                        manifest.Append($"{outsideEntry}|outside|{Md5(Text("outside"))}|0\r\n");
                    }
                    entries["manifest.txt"] = Text(manifest.ToString());
                    packs[$"{pack}{from}.zip"] = Zip(entries, CompressionMethod.Deflated);
                }
            File.WriteAllBytes(Path.Combine(dir, "update.dat"), Zip(packs, CompressionMethod.Stored));
        }

        // Starts MacPatcher.exe beside update.dat and answers each window by its title in turn, then waits for the end.
        // Keys "" only waits for the window to show, null only for it to exist; "click" clicks into the window first.
        void Run(params (string Title, string Keys)[] windows)
        {
            foreach (string file in Directory.GetFiles(ExeFolder))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            var start = new ProcessStartInfo("mono", "MacPatcher.exe") { WorkingDirectory = dir };
            start.Environment["HOME"] = home;
            using var process = Process.Start(start);
            try
            {
                foreach (var (title, keys) in windows)
                {
                    string window = null;
                    Until(() => (window = Xdotool(["search", .. keys == null ? [] : new[] { "--onlyvisible" }, "--name", $"^{title}$"])) != "" || process.HasExited, 60);
                    Assert.True(window != "", $"No window \"{title}\" (MacPatcher ended: {process.HasExited})");
                    window = window.Split('\n')[0];
                    if (string.IsNullOrEmpty(keys))
                        continue;
                    Xdotool("windowfocus", "--sync", window);
                    if (keys.StartsWith("click"))
                        Xdotool("mousemove", "--window", window, "150", "200", "click", "1");
                    Xdotool(["key", "--delay", "100", .. keys.Replace("click", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
                    // Let it close, so that the next answer goes to the next window
                    Until(() => !Xdotool("search", "--onlyvisible", "--name", ".").Split('\n').Contains(window), 1);
                }
                Assert.True(process.WaitForExit(30000), "MacPatcher did not end after its last window");
            }
            finally
            {
                if (!process.HasExited)
                    process.Kill();
            }
        }

        static void Until(Func<bool> done, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
        }

        static string Xdotool(params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        static byte[] BsDiff(byte[] old, byte[] next)
        {
            string oldFile = Path.GetTempFileName(), newFile = Path.GetTempFileName(), patchFile = Path.GetTempFileName();
            File.WriteAllBytes(oldFile, old);
            File.WriteAllBytes(newFile, next);
            Process.Start("bsdiff", [oldFile, newFile, patchFile]).WaitForExit();
            byte[] patch = File.ReadAllBytes(patchFile);
            foreach (string file in new[] { oldFile, newFile, patchFile })
                File.Delete(file);
            return patch;
        }

        // An Octodiff delta, bzip2'd: the common head and tail copied from the basis, the middle as data
        static byte[] OctoDiff(byte[] basis, byte[] next)
        {
            int head = 0, tail = 0;
            while (head < Math.Min(basis.Length, next.Length) && basis[head] == next[head])
                head++;
            while (tail < Math.Min(basis.Length, next.Length) - head && basis[^(tail + 1)] == next[^(tail + 1)])
                tail++;
            var delta = new MemoryStream();
            var writer = new BinaryWriter(delta);
            writer.Write("OCTODELTA"u8);
            writer.Write((byte)1);
            writer.Write("SHA1");
            writer.Write(20);
            writer.Write(SHA1.HashData(next));
            writer.Write(">>>"u8);
            writer.Write((byte)0x60);
            writer.Write(0L);
            writer.Write((long)head);
            writer.Write((byte)0x80);
            writer.Write((long)(next.Length - head - tail));
            writer.Write(next, head, next.Length - head - tail);
            writer.Write((byte)0x60);
            writer.Write((long)(basis.Length - tail));
            writer.Write((long)tail);

            var compressed = new MemoryStream();
            using (var bzip2 = new BZip2OutputStream(compressed) { IsStreamOwner = false })
                bzip2.Write(delta.ToArray());
            return compressed.ToArray();
        }

        // A zip; update.dat stores its packs, as GeneratePatchData needs, and a pack may deflate its entries
        static byte[] Zip(Dictionary<string, byte[]> entries, CompressionMethod method)
        {
            var zip = new MemoryStream();
            using (var output = new ZipOutputStream(zip) { IsStreamOwner = false })
                foreach (var (name, bytes) in entries)
                {
                    output.PutNextEntry(new ZipEntry(name) { CompressionMethod = method });
                    output.Write(bytes);
                }
            return zip.ToArray();
        }

        // MD5 of each file under a folder, mono's own folder aside
        static SortedDictionary<string, string> Files(string folder)
        {
            return new SortedDictionary<string, string>(Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f))
                .Where(f => !f.StartsWith(".mono"))
                .ToDictionary(f => f, f => Md5(File.ReadAllBytes(Path.Combine(folder, f)))));
        }

        static SortedDictionary<string, string> Hashes(Dictionary<string, byte[]> files)
        {
            return new SortedDictionary<string, string>(files.ToDictionary(f => f.Key, f => Md5(f.Value)));
        }

        static bool IsExecutable(string path)
        {
            return File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute);
        }

        static string Md5(byte[] bytes)
        {
            return Convert.ToHexString(MD5.HashData(bytes));
        }

        static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static byte[] RandomBytes(int count, int seed)
        {
            var bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        #endregion
    }
}
