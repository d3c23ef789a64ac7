using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The tests change the current directory and start programs in shared folders: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Folders, processes and the Mono registry file of the programs under test.</summary>
    static class Run
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A folder holding the built program, its libraries and the named stand-ins.</summary>
        public static string ProgramDir(string exe, string exeName, params string[] stubs)
        {
            string dir = NewDir();
            File.Copy(Path.Combine(Bin, exe), Path.Combine(dir, exeName));
            foreach (string dll in Directory.GetFiles(Bin, "*.dll")) File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)));
            foreach (string stub in stubs) File.Copy(Path.Combine(Stubs, stub), Path.Combine(dir, stub));
            return dir;
        }

        public static Process Mono(string dir, string home, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", args) { WorkingDirectory = dir, UseShellExecute = false };
            if (home != null) info.EnvironmentVariables["HOME"] = home;
            return Process.Start(info);
        }

        /// <summary>Ends every process started from dir (a launcher restarted by another one has no handle here).</summary>
        public static void KillAll(string dir)
        {
            Process.Start("pkill", "-f " + dir + "/").WaitForExit();
        }

        public static void WaitFor(Func<bool> done, int seconds = 60)
        {
            for (int i = 0; i < seconds * 5 && !done(); i++) Thread.Sleep(200);
            Assert.True(done(), "timed out");
        }

        static string ValuesFile(string home)
        {
            return Path.Combine(home, ".mono/registry/CurrentUser/software/exe games/brickforce/values.xml");
        }

        /// <summary>Software\EXE Games\BrickForce in the Mono registry of a HOME, as Mono writes it.</summary>
        public static void SetRegistry(string home, string launcherVer, string selfUpdate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile(home)));
            new XElement("values",
                new XElement("value", new XAttribute("name", "LauncherVer"), new XAttribute("type", "string"), launcherVer),
                new XElement("value", new XAttribute("name", "SelfUpdate"), new XAttribute("type", "string"), selfUpdate)).Save(ValuesFile(home));
        }

        public static string Registry(string home, string name)
        {
            if (!File.Exists(ValuesFile(home))) return null;
            XElement value = XDocument.Load(ValuesFile(home)).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        public static int GameVersion(string dir)
        {
            string file = Path.Combine(dir, "brickforce.ver.check");
            return File.Exists(file) && new FileInfo(file).Length == 4 ? BitConverter.ToInt32(File.ReadAllBytes(file), 0) : -1;
        }
    }
}
