/*
 * Tests the updater's parts one at a time and then as a whole. ReadWebConf reads keys from ini
 * text, DownloadDo fetches a file with resume, UnZip unpacks beside the program, and a full run of
 * FDownload.exe updates the tools and starts the login program with its arguments. In these tests,
 * 1 means success and 2 means failure.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using FDownload;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Tests
{
    /// <summary>The updater (002_FDownload) against the update server stand-in (stubs/hosts.py).</summary>
    public class UpdaterTests
    {
        [Fact]
        public void ReadsEachKeyOfTheIniAndAnswers2ForAMissingOne()
        {
            // The ini is fetched once and passed to WebReturnDo as text for each key.
            string ini = new WebClient().DownloadString("http://update.example/ft.ini");
            ReadWebConf conf = new ReadWebConf();

            Assert.Equal("3", conf.WebReturnDo(ini, "ver"));
            Assert.Equal("http://update.example", conf.WebReturnDo(ini, "downloadurl"));
            Assert.Equal("PellarelTools.zip", conf.WebReturnDo(ini, "downloadfile"));
            Assert.Equal(32, conf.WebReturnDo(ini, "md5").Length);
            // A key absent from the text gives the string 2, not null or an empty string.
            Assert.Equal("2", conf.WebReturnDo("ver=3\n", "downloadurl"));
        }

        [Fact]
        public void DownloadResumesAPartialFileAndFailsWith2()
        {
            byte[] whole = new WebClient().DownloadData("http://update.example/PellarelTools.zip");
            // The updater names its files BaseDirectory + name, which under xunit has no closing separator.
            string local = Run.Bin + "PellarelTools.zip";
            // Only the first 40 bytes are written, so success depends on fetching the rest; the
            // comparison below checks that the file is complete.
            File.WriteAllBytes(local, whole.Take(40).ToArray());

            Assert.Equal(1, new DownloadDo().DownloadFileDo(null, new Label(), "http://update.example", "PellarelTools.zip"));
            Assert.Equal(whole, File.ReadAllBytes(local));

            // A file the server does not have gives 2.
            Assert.Equal(2, new DownloadDo().DownloadFileDo(null, new Label(), "http://update.example", "missing.zip"));
        }

        [Fact]
        public void UnzipsBesideTheProgramAndFailsWith2WithoutTheZip()
        {
            File.Copy(Path.Combine(Run.Stubs, "www/PellarelTools.zip"), Path.Combine(Run.Bin, "PellarelTools.zip"), true);
            string unpacked = Path.Combine(Run.Bin, "PellarelTools/tools.ini");
            // Deleted first, so the text check below proves that this unpack wrote the file.
            if (File.Exists(unpacked)) File.Delete(unpacked);

            Assert.Equal(1, new UnZip().DoUnZip("PellarelTools.zip"));
            Assert.Equal("ver=3\n", File.ReadAllText(unpacked));

            Assert.Equal(2, new UnZip().DoUnZip("absent.zip"));

            // An entry whose name leads out of the program folder is not written.
            string outside = Path.GetFullPath(Path.Combine(Run.Bin, "../outside.txt"));
            if (File.Exists(outside)) File.Delete(outside);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(Run.Bin, "outside.zip"))))
            {
                // A single entry that climbs one folder up; the call must answer 2 and write
                // nothing.
                zip.PutNextEntry(new ZipEntry("../outside.txt"));
                zip.WriteByte(1);
            }
            Assert.Equal(2, new UnZip().DoUnZip("outside.zip"));
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public void UpdatesThenStartsTheLoginToolWithTheData()
        {
            string dir = Run.ProgramDir("FDownload.exe", "FDownload.exe", "PellarelLogin.exe");

            Process updater = Run.Mono(dir, null, "FDownload.exe user=alice");
            Assert.True(updater.WaitForExit(60000));

            Assert.True(File.Exists(Path.Combine(dir, "PellarelTools/tools.ini")));
            // After a successful update, the downloaded zip is gone and FTVersion.ini holds the
            // version from ft.ini.
            Assert.False(File.Exists(Path.Combine(dir, "PellarelTools.zip")));
            Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "FTVersion.ini")));
            Assert.Equal("args=user=alice\n", File.ReadAllText(Path.Combine(dir, "PellarelLogin.log")));

            // A package of the full size whose md5 is not ft.ini's is not unpacked: the updater stops at error (1).
            string corrupt = Run.ProgramDir("FDownload.exe", "FDownload.exe", "PellarelLogin.exe");
            byte[] package = File.ReadAllBytes(Path.Combine(Run.Stubs, "www/PellarelTools.zip"));
            package[package.Length - 1] ^= 1;
            File.WriteAllBytes(Path.Combine(corrupt, "PellarelTools.zip"), package);
            Process shown = Run.Mono(corrupt, null, "FDownload.exe user=alice");
            // The updater is expected to stay open on its error, so it is killed after eight
            // seconds.
            if (!shown.WaitForExit(8000)) shown.Kill();
            Assert.False(File.Exists(Path.Combine(corrupt, "FTVersion.ini")));
            Assert.False(Directory.Exists(Path.Combine(corrupt, "PellarelTools")));
        }
    }
}
