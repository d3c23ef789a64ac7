using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using FDownload;
using Xunit;

namespace Tests
{
    /// <summary>The updater (002_FDownload) against the update server stand-in (stubs/hosts.py).</summary>
    public class UpdaterTests
    {
        [Fact]
        public void ReadsEachKeyOfTheIniAndAnswers2ForAMissingOne()
        {
            string ini = new WebClient().DownloadString("http://update.example/ft.ini");
            ReadWebConf conf = new ReadWebConf();

            Assert.Equal("3", conf.WebReturnDo(ini, "ver"));
            Assert.Equal("http://update.example", conf.WebReturnDo(ini, "downloadurl"));
            Assert.Equal("PellarelTools.zip", conf.WebReturnDo(ini, "downloadfile"));
            Assert.Equal(32, conf.WebReturnDo(ini, "md5").Length);
            Assert.Equal("2", conf.WebReturnDo("ver=3\n", "downloadurl"));
        }

        [Fact]
        public void DownloadResumesAPartialFileAndFailsWith2()
        {
            byte[] whole = new WebClient().DownloadData("http://update.example/PellarelTools.zip");
            // The updater names its files BaseDirectory + name, which under xunit has no closing separator.
            string local = Run.Bin + "PellarelTools.zip";
            File.WriteAllBytes(local, whole.Take(40).ToArray());

            Assert.Equal(1, new DownloadDo().DownloadFileDo(null, new Label(), "http://update.example", "PellarelTools.zip"));
            Assert.Equal(whole, File.ReadAllBytes(local));

            Assert.Equal(2, new DownloadDo().DownloadFileDo(null, new Label(), "http://update.example", "missing.zip"));
        }

        [Fact]
        public void UnzipsBesideTheProgramAndFailsWith2WithoutTheZip()
        {
            File.Copy(Path.Combine(Run.Stubs, "www/PellarelTools.zip"), Path.Combine(Run.Bin, "PellarelTools.zip"), true);
            string unpacked = Path.Combine(Run.Bin, "PellarelTools/tools.ini");
            if (File.Exists(unpacked)) File.Delete(unpacked);

            Assert.Equal(1, new UnZip().DoUnZip("PellarelTools.zip"));
            Assert.Equal("ver=3\n", File.ReadAllText(unpacked));

            Assert.Equal(2, new UnZip().DoUnZip("absent.zip"));
        }

        [Fact]
        public void UpdatesThenStartsTheLoginToolWithTheData()
        {
            string dir = Run.ProgramDir("FDownload.exe", "FDownload.exe", "PellarelLogin.exe");

            Process updater = Run.Mono(dir, null, "FDownload.exe user=alice");
            Assert.True(updater.WaitForExit(60000));

            Assert.True(File.Exists(Path.Combine(dir, "PellarelTools/tools.ini")));
            Assert.False(File.Exists(Path.Combine(dir, "PellarelTools.zip")));
            Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "FTVersion.ini")));
            Assert.Equal("args=user=alice\n", File.ReadAllText(Path.Combine(dir, "PellarelLogin.log")));
        }
    }
}
