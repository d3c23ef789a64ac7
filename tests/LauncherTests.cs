/*
 * Drives the launcher end to end. UI tests run Form1 on an STA thread with a WinForms timer that
 * reads its private controls through reflection, waits for the action button to be enabled, and
 * then clicks it or closes the form. Other tests call ClientSocket, Firewall and
 * BrickForce.Execute directly, or start the launcher as a separate Mono process with its own HOME,
 * and then check files, registry values and the game's log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BfLauncher;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>The launcher (001_BfLauncher) against the patch server and CDN stand-ins (stubs/hosts.py).</summary>
    public class LauncherTests
    {
        // The stand-in serves download1.zip, download2.zip and bflauncher2.zip (made by run.sh from the built launcher).
        const int Newest = 2;

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, and the
        /// call then throws.
        /// </summary>
        static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void PatchesTheGameThenStartsItWithTheToken()
        {
            string dir = Run.ProgramDir("bflauncher.exe", "bflauncher.exe", "BrickForce.exe");
            // Seeds the registry of this process's HOME with LauncherVer equal to Newest and
            // SelfUpdate set to 0.
            Run.SetRegistry(Environment.GetEnvironmentVariable("HOME"), Newest.ToString(), "0");
            Directory.SetCurrentDirectory(dir);
            // Args is static, so the value set here is what Execute passes to the game; the log
            // check at the end depends on it.
            BrickForce.Args = "TOKEN";
            string label = null;

            Thread ui = new Thread(() =>
            {
                Form1 form = new Form1();
                System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 };
                poll.Tick += (s, e) =>
                {
                    // Tick runs on the UI thread, so the controls can be read directly; a disabled
                    // button means the launcher is still working.
                    if (!Field<Button>(form, "action").Enabled) return;
                    poll.Stop();
                    label = Field<Label>(form, "labelMsg").Text;
                    // Join succeeds only if this click leads to the form closing, which ends
                    // Application.Run.
                    Field<Button>(form, "action").PerformClick();
                };
                poll.Start();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000));

            Assert.Equal("點擊開始進行創世槍神", label);
            // GameVersion gives -1 unless the version file is exactly four bytes, so this checks
            // that Newest was written.
            Assert.Equal(Newest, Run.GameVersion(dir));
            Assert.True(File.Exists(Path.Combine(dir, "data/level1.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "readme2.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Patch")));
            Run.WaitFor(() => File.Exists(Path.Combine(dir, "BrickForce.log")));
            // The exact log text proves that both the working directory and TOKEN reached the
            // game.
            Assert.Equal("dir=" + dir + " args=TOKEN\n", File.ReadAllText(Path.Combine(dir, "BrickForce.log")));
        }

        [Fact]
        public void AFailedSelfUpdateShowsTheFailureAndNotReadyToPlay()
        {
            string dir = Run.ProgramDir("bflauncher.exe", "bflauncher.exe", "BrickForce.exe");
            // Through the registry API: this process keeps what it read of the Mono registry.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\EXE Games\BrickForce");
            // LauncherVer 1 is below Newest, so the server's LAUNCHER line marks this launcher as
            // out of date and a self-update is attempted.
            key.SetValue("LauncherVer", "1");
            Directory.SetCurrentDirectory(dir);
            bool ready = false, message = false;

            Thread ui = new Thread(() =>
            {
                Form1 form = new Form1();
                // A CDN that lacks the launcher package.
                typeof(Form1).GetField("cdnSvrUrl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, "cdn.game-portal.example/none");
                System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 };
                poll.Tick += (s, e) =>
                {
                    // The message box is the second open form; the window closes once it is gone.
                    if (Application.OpenForms.Count > 1)
                    {
                        message = true;
                        Application.OpenForms[1].Close();
                        return;
                    }
                    ready = Field<Button>(form, "action").Enabled;
                    // Keeps polling until the button is enabled or a message box has been seen; in
                    // either case the form is then closed.
                    if (!ready && !message) return;
                    poll.Stop();
                    form.Close();
                };
                poll.Start();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                Assert.True(ui.Join(60000));
            }
            finally
            {
                // Restored in finally so that later tests in this process read Newest even if the
                // wait failed.
                key.SetValue("LauncherVer", Newest.ToString());
            }
            Assert.True(message);
            Assert.False(ready);
        }

        [Fact]
        public void ClientSocketReadsTheLauncherPacketAndThePatchList()
        {
            // Open must fail here; the TcpClient connect throws, and Open returns false before any
            // reader thread starts.
            Assert.False(new ClientSocket(0).Open("127.0.0.1", 18888));

            // A launcher at Newest gets both a LAUNCHER and a PATCH line; with game version 1,
            // only patch 2 is listed.
            ClientSocket newest = new ClientSocket(1) { launcherVer = Newest };
            Assert.True(newest.Open("patch.game-portal.example", 18889));
            Run.WaitFor(() => newest.IsPatchListDone, 10);
            Assert.True(newest.IsLauncherLastest);
            Assert.Equal(new[] { 2 }, Array.ConvertAll(newest.PatchListToArray(), p => p.Ver));
            newest.Close();

            ClientSocket old = new ClientSocket(0) { launcherVer = 1 };
            Assert.True(old.Open("patch.game-portal.example", 18889));
            // An out-of-date launcher gets no patch list, so the test waits for the launcher
            // packet instead.
            Run.WaitFor(() => old.GetLauncherPacket, 10);
            Assert.False(old.IsLauncherLastest);
            Assert.Equal(Newest, old.launcherVer);
            // Allows half a second for a PATCH line that must not arrive.
            Thread.Sleep(500);
            Assert.False(old.IsPatchListDone);
            old.Close();
        }

        [Fact]
        public void FirewallAddsAndRemovesRulesThroughNetsh()
        {
            // NETSH_RULES names the file in which the netsh on the path keeps its rules; it is
            // cleared at the end.
            string rules = Path.Combine(Run.NewDir(), "rules");
            Environment.SetEnvironmentVariable("NETSH_RULES", rules);
            string ret = "", errDetail = "";

            Assert.True(Firewall.AuthorizeProgram("BFLauncher", "/game/BfLauncher.exe", ref ret, ref errDetail));
            Assert.True(Firewall.AuthorizeProgram("BrickForce", "/game/BrickForce.exe", ref ret, ref errDetail));
            Firewall.UnauthorizeProgram("BFLauncher", "/game/BfLauncher.exe");

            Assert.Equal("Ok.\n", ret);
            Assert.Equal("", errDetail);
            // After two adds and one delete, only the BrickForce rule remains, with the argument
            // quotes gone.
            Assert.Equal(new[] { "name=BrickForce program=/game/BrickForce.exe dir=in action=allow enable=yes" }, File.ReadAllLines(rules));
            Environment.SetEnvironmentVariable("NETSH_RULES", null);
        }

        [Fact]
        public void ExecuteStartsTheGameOfTheCurrentFolderOrAnswersFalse()
        {
            string dir = Run.NewDir();
            Directory.SetCurrentDirectory(dir);
            BrickForce.Args = "TOKEN";
            // With no BrickForce.exe in the current folder, Process.Start throws and Execute
            // answers false.
            Assert.False(BrickForce.Execute());

            File.Copy(Path.Combine(Run.Stubs, "BrickForce.exe"), Path.Combine(dir, "BrickForce.exe"));
            Assert.True(BrickForce.Execute());
            Run.WaitFor(() => File.Exists(Path.Combine(dir, "BrickForce.log")));
        }

        [Fact]
        public void SelfUpdateRestartsIntoTheNewLauncherWhichCleansUpAndPatches()
        {
            string dir = Run.ProgramDir("bflauncher.exe", "bflauncher.exe", "BrickForce.exe");
            string home = Run.NewDir();
            Run.SetRegistry(home, "1", "0");
            try
            {
                // The old launcher sees LauncherVer 1, updates itself and exits; the registry then
                // holds 2.
                Assert.True(Run.Mono(dir, home, "bflauncher.exe TOKEN").WaitForExit(60000));
                Assert.Equal("2", Run.Registry(home, "LauncherVer"));

                // Mono writes the new launcher's registry change out after about 3 s.
                Run.WaitFor(() => Run.GameVersion(dir) == Newest && Run.Registry(home, "SelfUpdate") == "0");
                // The restarted launcher leaves neither del_bflauncher.exe nor pBfLauncher.exe
                // behind.
                Assert.False(File.Exists(Path.Combine(dir, "del_bflauncher.exe")));
                Assert.False(File.Exists(Path.Combine(dir, "pBfLauncher.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "bflauncher.exe")));
            }
            finally
            {
                // The restarted launcher and the game it starts have no handle here, so they are
                // ended by folder.
                Run.KillAll(dir);
            }
        }

        [Fact]
        public void TemporaryCopyClearsTheCacheAndRestartsAsTheLauncher()
        {
            // Runs the build under the name pBfLauncher.exe, with an old zip left in Patch.
            string dir = Run.ProgramDir("bflauncher.exe", "pBfLauncher.exe", "BrickForce.exe");
            string home = Run.NewDir();
            Run.SetRegistry(home, Newest.ToString(), "0");
            Directory.CreateDirectory(Path.Combine(dir, "Patch"));
            File.WriteAllText(Path.Combine(dir, "Patch/download9.zip"), "old");
            try
            {
                Assert.True(Run.Mono(dir, home, "pBfLauncher.exe TOKEN").WaitForExit(60000));
                // The Patch folder and the old zip in it are gone, and bflauncher.exe exists
                // again.
                Assert.False(Directory.Exists(Path.Combine(dir, "Patch")));
                Assert.True(File.Exists(Path.Combine(dir, "bflauncher.exe")));

                Run.WaitFor(() => Run.GameVersion(dir) == Newest);
            }
            finally
            {
                Run.KillAll(dir);
            }
        }
    }
}
