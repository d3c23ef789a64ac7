/*
 * Runs a game launcher window. On load it reads the installed game version from a small binary
 * file and the launcher version from the registry, re-registers both executables with the
 * firewall, and opens a ClientSocket to the update server. A UI timer polls that client. If it
 * reports a newer launcher, a worker thread downloads and unpacks it and hands off to SelfUpdate.
 * Otherwise the returned patch list is applied one zip at a time: each zip is downloaded from the
 * CDN, extracted over the install folder and recorded as the new version. The worker and the timer
 * share the progress fields and result flags under lock(this), and the timer copies them into the
 * label and progress bar, enabling the start button when nothing is left to patch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// SharpZipLib
using ICSharpCode.SharpZipLib.Zip;

namespace BfLauncher
{
  /// <summary>
  /// 遊戲啟動程式。
  /// </summary>
  public class Form1 : Form
  {
    /// <summary>
    /// Disposes the designer container, which holds both timers and the image lists, before the
    /// base form releases its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form 設計工具產生的程式碼
    /// <summary>
    /// 設計工具支援所需的方法 -- 請勿使用程式碼編輯器
    /// 修改這個方法的內容。
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.wbWebsite = new System.Windows.Forms.WebBrowser();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.patchProgressBar = new System.Windows.Forms.ProgressBar();
            this.labelMsg = new System.Windows.Forms.Label();
            this.btnSettings = new System.Windows.Forms.Button();
            this.settingButton = new System.Windows.Forms.ImageList(this.components);
            this.BtnClose = new System.Windows.Forms.Button();
            this.quitButton = new System.Windows.Forms.ImageList(this.components);
            this.action = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.ImageList(this.components);
            this.BtnPellarel = new System.Windows.Forms.Button();
            this.pellarelButton = new System.Windows.Forms.ImageList(this.components);
            this.btnFacebook = new System.Windows.Forms.Button();
            this.facebookButton = new System.Windows.Forms.ImageList(this.components);
            this.btnPassport = new System.Windows.Forms.Button();
            this.passportButton = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // wbWebsite
            // 
            this.wbWebsite.AllowWebBrowserDrop = false;
            this.wbWebsite.IsWebBrowserContextMenuEnabled = false;
            resources.ApplyResources(this.wbWebsite, "wbWebsite");
            this.wbWebsite.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbWebsite.Name = "wbWebsite";
            this.wbWebsite.ScrollBarsEnabled = false;
            this.wbWebsite.Url = new System.Uri("http://www.game-portal.example/launcher_news.shtml", System.UriKind.Absolute);
            this.wbWebsite.WebBrowserShortcutsEnabled = false;
            // 
            // timer2
            // 
            this.timer2.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // patchProgressBar
            // 
            this.patchProgressBar.BackColor = System.Drawing.Color.Black;
            this.patchProgressBar.ForeColor = System.Drawing.Color.MediumTurquoise;
            resources.ApplyResources(this.patchProgressBar, "patchProgressBar");
            this.patchProgressBar.Name = "patchProgressBar";
            this.patchProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // labelMsg
            // 
            this.labelMsg.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.labelMsg, "labelMsg");
            this.labelMsg.ForeColor = System.Drawing.Color.White;
            this.labelMsg.Name = "labelMsg";
            // 
            // btnSettings
            // 
            this.btnSettings.BackColor = System.Drawing.Color.Transparent;
            this.btnSettings.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.btnSettings, "btnSettings");
            this.btnSettings.FlatAppearance.BorderSize = 0;
            this.btnSettings.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnSettings.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnSettings.ImageList = this.settingButton;
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.UseVisualStyleBackColor = false;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // settingButton
            // 
            this.settingButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("settingButton.ImageStream")));
            this.settingButton.TransparentColor = System.Drawing.Color.Magenta;
            this.settingButton.Images.SetKeyName(0, "button-settings.png");
            // 
            // BtnClose
            // 
            this.BtnClose.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.BtnClose, "BtnClose");
            this.BtnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.BtnClose.FlatAppearance.BorderSize = 0;
            this.BtnClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.BtnClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.BtnClose.ImageList = this.quitButton;
            this.BtnClose.Name = "BtnClose";
            this.BtnClose.UseVisualStyleBackColor = false;
            this.BtnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // quitButton
            // 
            this.quitButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("quitButton.ImageStream")));
            this.quitButton.TransparentColor = System.Drawing.Color.Magenta;
            this.quitButton.Images.SetKeyName(0, "button-quit.png");
            // 
            // action
            // 
            this.action.BackColor = System.Drawing.Color.Transparent;
            this.action.Cursor = System.Windows.Forms.Cursors.Hand;
            this.action.FlatAppearance.BorderSize = 0;
            this.action.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.action.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.action, "action");
            this.action.ImageList = this.startButton;
            this.action.Name = "action";
            this.action.UseVisualStyleBackColor = false;
            this.action.Click += new System.EventHandler(this.action_Click);
            // 
            // startButton
            // 
            this.startButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("startButton.ImageStream")));
            this.startButton.TransparentColor = System.Drawing.Color.Magenta;
            this.startButton.Images.SetKeyName(0, "button-start.png");
            // 
            // BtnPellarel
            // 
            this.BtnPellarel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.BtnPellarel, "BtnPellarel");
            this.BtnPellarel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.BtnPellarel.FlatAppearance.BorderSize = 0;
            this.BtnPellarel.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.BtnPellarel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.BtnPellarel.ImageList = this.pellarelButton;
            this.BtnPellarel.Name = "BtnPellarel";
            this.BtnPellarel.UseVisualStyleBackColor = false;
            this.BtnPellarel.Click += new System.EventHandler(this.BtnPellarel_Click);
            // 
            // pellarelButton
            // 
            this.pellarelButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("pellarelButton.ImageStream")));
            this.pellarelButton.TransparentColor = System.Drawing.Color.Magenta;
            this.pellarelButton.Images.SetKeyName(0, "button-pellarel.png");
            // 
            // btnFacebook
            // 
            this.btnFacebook.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.btnFacebook, "btnFacebook");
            this.btnFacebook.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFacebook.FlatAppearance.BorderSize = 0;
            this.btnFacebook.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnFacebook.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnFacebook.ImageList = this.facebookButton;
            this.btnFacebook.Name = "btnFacebook";
            this.btnFacebook.UseVisualStyleBackColor = false;
            this.btnFacebook.Click += new System.EventHandler(this.btnFacebook_Click);
            // 
            // facebookButton
            // 
            this.facebookButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("facebookButton.ImageStream")));
            this.facebookButton.TransparentColor = System.Drawing.Color.Magenta;
            this.facebookButton.Images.SetKeyName(0, "button-facebook.png");
            // 
            // btnPassport
            // 
            this.btnPassport.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.btnPassport, "btnPassport");
            this.btnPassport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnPassport.FlatAppearance.BorderSize = 0;
            this.btnPassport.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnPassport.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnPassport.ImageList = this.passportButton;
            this.btnPassport.Name = "btnPassport";
            this.btnPassport.UseVisualStyleBackColor = false;
            this.btnPassport.Click += new System.EventHandler(this.btnPassport_Click);
            // 
            // passportButton
            // 
            this.passportButton.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("passportButton.ImageStream")));
            this.passportButton.TransparentColor = System.Drawing.Color.Magenta;
            this.passportButton.Images.SetKeyName(0, "button-passport.png");
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackgroundImage = global::BfLauncher.Properties.Resources.background;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.patchProgressBar);
            this.Controls.Add(this.btnPassport);
            this.Controls.Add(this.btnFacebook);
            this.Controls.Add(this.BtnPellarel);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.BtnClose);
            this.Controls.Add(this.wbWebsite);
            this.Controls.Add(this.action);
            this.Controls.Add(this.labelMsg);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.TransparencyKey = System.Drawing.Color.Magenta;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.ResumeLayout(false);

    }
    #endregion

    #region 全域變數

    /// <summary>
    /// Stays -1 until ReadCurrentVersion runs. After that it is the last version whose zip was
    /// fully extracted, and PatchAll advances it one patch at a time.
    /// </summary>
    private int currentVersion = -1;                      // 目前版本
    /// <summary>
    /// Set to the working directory in Form1_Load. The version file, the Patch folder and every
    /// extracted entry are resolved against it.
    /// </summary>
    private string path = "";                             // 目前路徑
    /// <summary>
    /// Overwritten by GetPatchSvrIp with the registry value. Form1_Load connects using
    /// launcherSvrUrl, not this field.
    /// </summary>
    private string patchSvrUrl = "patch.game-portal.example";   // 更新伺服器網址
    private string launcherSvrUrl = "patch.game-portal.example";// 啟動程式更新伺服器
    private string cdnSvrUrl = "cdn.game-portal.example/bf/patch";   // CDN伺服器網址
    private string pellarelUrl = "http://www.game-portal.example";  // 創世槍神的網站
    private string facebookUrl = "http://www.facebook.com/gameportal";  // 創世槍神的facebook
    private string passportUrl = "http://passport.game-portal.example/index.php?action=Router&method=redirect&game_code=182&sid=1&type=point"; // Point charge

    /// <summary>
    /// SendMessage and ReleaseCapture are used only by Form1_MouseDown to let the borderless form
    /// be dragged.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    public static extern bool ReleaseCapture();

    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows handle a click on the client area as
    /// if it were on the title bar.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HT_CAPTION = 0x2;


    /// <summary>
    /// Created in Form1_Load and polled by timer1_Tick. It is closed and set to null once the patch
    /// list has been taken.
    /// </summary>
    private ClientSocket client;
    private Thread workerThread;
    /// <summary>
    /// Filled by timer1_Tick before the worker starts. It is read by the worker and cleared by the
    /// timer only after the thread has ended.
    /// </summary>
    private Patch[] toDoList;           // for the working thread
    /// <summary>
    /// The worker writes these progress fields under lock(this), and timer1_Tick reads them under
    /// the same lock.
    /// </summary>
    private int progressCur;
    private int progressMax;
    private string progressMsg = "";
    /// <summary>
    /// Both result flags start true, so a run that has not reported does not count as a failure.
    /// timer1_Tick shows the failure box if either flag is false.
    /// </summary>
    private bool patchResult = true;

    /// <summary>
    /// Holds the registry text, or "0" when the value is missing. It is parsed with Convert.ToInt32
    /// when the ClientSocket is created.
    /// </summary>
    string launcherVer = "";
    private bool launcherResult = true;
    #endregion

    #region 遊戲啟動器程式碼

    /// <summary>
    /// 遊戲啟動器。
    /// </summary>
    public Form1()
    {
      //
      // 必要的 Windows Form 設計工具支援
      //
      InitializeComponent();
    }

    /// <summary>
    /// 讀取目前的版本號碼。
    /// </summary>
    private void ReadCurrentVersion()
    {
      // Any failure to open or read the file, including a file shorter than four bytes, gives
      // version 0 instead of leaving -1.
      try
      {
        using (FileStream fs = File.Open(Path.Combine(path, @"brickforce.ver.check"), FileMode.Open, FileAccess.Read))
        using (BinaryReader br = new BinaryReader(fs))
        {
          // Reads a four-byte int, which matches what WriteCurrentVersion writes with
          // BinaryWriter.
          currentVersion = br.ReadInt32();
        }
      }
      catch (Exception)
      {
        currentVersion = 0;
      }
    }

    /// <summary>
    /// Step-By-Step 的更新程式
    /// </summary>
    /// <returns>更新是否成功。</returns>
    private bool PatchAll()
    {
      // A missing list is reported as a failed patch.
      if (toDoList == null) return false;

      bool result = true;
      // Zips are downloaded into a Patch subfolder. ClearPatchFiles empties it after the worker
      // ends and again on the next start.
      string workingPath = path + @"\Patch";
      if (!Directory.Exists(workingPath)) Directory.CreateDirectory(workingPath);

      string cdnUrl = @"http://" + cdnSvrUrl + @"/";
      // The list is applied in array order. For example, entries with Ver 5 and 6 fetch
      // download5.zip, unzip it and write 5, then do the same for 6. A failure on 6 leaves 5
      // recorded.
      for (int i = 0; result && i < toDoList.Length; i++)
      {
        //   cdnSvrUrl + "/download" + "version.zip"            ==> ZIP 的網址
        //   workingPath + "download" + "version.zip"           ==> 本機下載的 ZIP 的路徑

        string fileName = "download" + toDoList[i].Ver.ToString() + ".zip";
        if (!Download(cdnUrl + fileName, Path.Combine(workingPath, fileName)))
        {
          result = false;
          break;
        }

        if (!Unzip(Path.Combine(workingPath, fileName)))
        {
          result = false;
          break;
        }
        // The version is committed only after its zip has extracted completely, so a failed
        // download or unzip keeps the earlier number on disk.
        currentVersion = toDoList[i].Ver;
        if (!WriteCurrentVersion())
        {
          result = false;
          break;
        }

        lock (this) progressCur++;
      }

      return result;
    }

    /// <summary>
    /// Performs the same hand-off as the end of LauncherDownload, but without downloading. It then
    /// kills the first process named BfLauncher.
    /// </summary>
    private bool RestartNewLauncher()
    {
      FileInfo fi = new FileInfo(@"bflauncher.exe");
      FileInfo fide = new FileInfo(@"del_bflauncher.exe");
      // The rename is skipped when a del_ copy already exists, because FileInfo.MoveTo throws if
      // the target file is present.
      if (fi.Exists && !fide.Exists)
      {
        fi.MoveTo("del_bflauncher.exe");
      }

      SelfUpdate.ClearCache(Directory.GetCurrentDirectory());
      SelfUpdate.UpdateRestart(Directory.GetCurrentDirectory(), "pbflauncher");

      string subKey = @"Software\EXE Games\BrickForce";
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
      // Records the launcher version that Form1_Load reads back on the next start.
      rkey.SetValue("LauncherVer", client.launcherVer.ToString());
      rkey.SetValue("SelfUpdate", "1");
      Process[] proc2 = Process.GetProcessesByName("BfLauncher");
      proc2[0].Kill();
      return true;
    }

    /// <summary>
    /// Runs on the worker thread. It fetches bflauncher&lt;ver&gt;.zip, extracts it with a "p"
    /// prefix, then hands over to SelfUpdate and ends the process.
    /// </summary>
    private bool LauncherDownload()
    {
      bool result = true;
      string workingPath = path + @"\Patch";
      if (!Directory.Exists(workingPath)) Directory.CreateDirectory(workingPath);

      string cdnUrl = @"http://" + cdnSvrUrl + @"/";

      // For example, a launcherVer of 12 requests bflauncher12.zip from the CDN path.
      string fileName = "bflauncher" + client.launcherVer.ToString() + ".zip";
      if (!Download(cdnUrl + fileName, Path.Combine(workingPath, fileName)))
      {
        result = false;
        return result;
      }

      // UnzipLauncher prefixes each entry with "p", so bflauncher.exe is written as
      // pbflauncher.exe beside the running copy. That same prefix is passed to
      // SelfUpdate.UpdateRestart.
      if (!UnzipLauncher(Path.Combine(workingPath, fileName)))
      {
        result = false;
        return result;
      }
      // StartLauncher sets progressMax to 1, so this single increment shows 100%.
      lock (this) progressCur++;

      // check file in runnning directory
      FileInfo fi = new FileInfo(@"bflauncher.exe");
      FileInfo fide = new FileInfo(@"del_bflauncher.exe");
      // Moves the running launcher's file name out of the way unless a del_ copy is already there.
      if (fi.Exists && !fide.Exists)
      {
        fi.MoveTo("del_bflauncher.exe");
      }

      // SelfUpdate
      SelfUpdate.ClearCache(Directory.GetCurrentDirectory());
      SelfUpdate.UpdateRestart(Directory.GetCurrentDirectory(), "pbflauncher");

      // Set ver to regedit when success
      string subKey = @"Software\EXE Games\BrickForce";
      // The registry is updated only after download and extraction have both succeeded, so a
      // failed run keeps the old launcher version.
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, true);
      rkey.SetValue("LauncherVer", client.launcherVer.ToString());
      rkey.SetValue("SelfUpdate", "1");
      rkey.Close();

      // Ends the whole launcher process. Any leftover zip in the Patch folder is removed by
      // ClearPatchFiles in the next Form1_Load.
      Process.GetCurrentProcess().Kill();

      ClearPatchFiles();
      return result;
    }

    /// <summary>
    /// 從網路上下載檔案。
    /// </summary>
    /// <param name="remoteFile">存放於伺服器端的檔案路徑。</param>
    /// <param name="localFile">存放於本機端的檔案路徑。</param>
    /// <returns></returns>
    private bool Download(string remoteFile, string localFile)
    {
      bool result = true;
      try
      {
        // The status is set under the lock because timer1_Tick reads progressMsg from the UI
        // thread.
        lock (this) progressMsg = "下載中…";

        // WebClient class is much simpler, but it doesn't support time-out and exceptions are thrown too late.
        //   ==> postpone until performance becomes an issue.

        WebRequest request = WebRequest.Create(remoteFile);
        byte[] buf = new byte[1024 * 32];

        // Errors from GetResponse, such as an HTTP error status, surface as exceptions here and
        // are turned into a false return by the catch.
        using (Stream Remote = request.GetResponse().GetResponseStream())
        {
          using (Stream Local = new FileStream(localFile, FileMode.Create))
          {
            Int32 bytesRead = 0;
            // Copies in 32 KB chunks until Read returns 0. FileMode.Create replaces a zip left
            // over from an earlier attempt.
            while ((bytesRead = Remote.Read(buf, 0, buf.Length)) > 0)
            {
              Local.Write(buf, 0, bytesRead);
              Local.Flush();
            }
            Local.Flush();
            Local.Close();
          }
          Remote.Close();
        }

      }
      catch (Exception e)
      {
        // The exception text replaces the status, so timer1_Tick shows why the download failed.
        result = false;
        lock (this) progressMsg = e.Message;
      }
      return result;
    }

    /// <summary>
    /// 解開 ZIP 檔。
    /// </summary>
    /// <param name="file">ZIP 檔的路徑。</param>
    /// <returns></returns>
    private bool UnzipLauncher(string file)
    {
      bool result = true;
      try
      {

        // Entries are read in sequence. After GetNextEntry, Read returns that entry's data until
        // it reaches the end of the entry.
        ZipInputStream s = new ZipInputStream(File.OpenRead(@file));
        ZipEntry theEntry;

        while ((theEntry = s.GetNextEntry()) != null)
        {
          // Joins the install folder, "p" and the entry name. For example, "bin/a.dll" becomes
          // path/pbin/a.dll.
          string entryPath = path + @"/p" + theEntry.Name;
          // An entry whose full path falls outside the install folder, such as one containing
          // "..", aborts the whole extraction through the catch below.
          if (!IsUnderFolder(entryPath, path))
          {
            throw new IOException("無效的檔案路徑 " + theEntry.Name);
          }
          string directoryName = Path.GetDirectoryName(entryPath);
          string fileName = Path.GetFileName(entryPath);
          lock (this) progressMsg = "複製中 " + fileName;
          // create directory
          if (!Directory.Exists(directoryName))
          {
            Directory.CreateDirectory(directoryName);
          }

          // A directory entry has no file name after its last separator, so it only creates the
          // folder.
          if (fileName != String.Empty)
          {
            FileStream streamWriter = File.Create(entryPath);
            int size = 2048;
            byte[] data = new byte[2048];
            while (true)
            {
              size = s.Read(data, 0, data.Length);
              if (size > 0)
              {
                streamWriter.Write(data, 0, size);
              }
              else
              {
                break;
              }
            }
            streamWriter.Close();
          }
        }
        s.Close();
      }
      catch (Exception e)
      {
        result = false;
        lock (this) progressMsg = e.Message;
      }
      return result;
    }

    private bool Unzip(string file)
    {
      bool result = true;
      try
      {

        ZipInputStream s = new ZipInputStream(File.OpenRead(@file));
        ZipEntry theEntry;

        while ((theEntry = s.GetNextEntry()) != null)
        {
          // Same loop as UnzipLauncher but without the prefix, so extracted files replace the
          // installed ones in place.
          string entryPath = path + @"/" + theEntry.Name;
          if (!IsUnderFolder(entryPath, path))
          {
            throw new IOException("無效的檔案路徑 " + theEntry.Name);
          }
          string directoryName = Path.GetDirectoryName(entryPath);
          string fileName = Path.GetFileName(entryPath);
          lock (this) progressMsg = "複製中 " + fileName;
          // create directory
          if (!Directory.Exists(directoryName))
          {
            Directory.CreateDirectory(directoryName);
          }

          // Folder-only entries are skipped after their directory has been created.
          if (fileName != String.Empty)
          {
            FileStream streamWriter = File.Create(entryPath);
            int size = 2048;
            byte[] data = new byte[2048];
            while (true)
            {
              size = s.Read(data, 0, data.Length);
              if (size > 0)
              {
                streamWriter.Write(data, 0, size);
              }
              else
              {
                break;
              }
            }
            streamWriter.Close();
          }
        }
        s.Close();
      }
      catch (Exception e)
      {
        result = false;
        lock (this) progressMsg = e.Message;
      }
      return result;
    }
    /// <summary>
    /// Both paths are normalised with GetFullPath. The trailing separator stops a sibling such as
    /// C:\Game2 from matching the root C:\Game. The comparison ignores case.
    /// </summary>
    private static bool IsUnderFolder(string target, string folder)
    {
      string root = Path.GetFullPath(folder);
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        root += Path.DirectorySeparatorChar;
      }
      return Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 工作執行情境。
    /// </summary>
    private void WorkerThread()
    {
      // The result is stored under the lock. timer1_Tick reads it only after IsAlive has turned
      // false.
      bool tmp = PatchAll();
      lock (this) patchResult = tmp;
    }

    private void LauncherWorkerThread()
    {
      // Launcher runs report through launcherResult, which the timer checks together with
      // patchResult.
      bool tmp = LauncherDownload();
      lock (this) launcherResult = tmp;
    }

    /// <summary>
    /// 將目前的版本號碼寫入硬碟。
    /// </summary>
    private bool WriteCurrentVersion()
    {
      bool result = true;
      try
      {
        // OpenOrCreate does not truncate the file, so writing the same four-byte int overwrites
        // the first four bytes in place.
        FileStream fs = File.Open(Path.Combine(path, @"brickforce.ver.check"), FileMode.OpenOrCreate, FileAccess.Write);
        BinaryWriter bw = new BinaryWriter(fs);
        bw.Write(currentVersion);
        bw.Close();
      }
      catch (Exception)
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// 清除暫存檔。
    /// </summary>
    private void ClearPatchFiles()
    {
      // Deletes only top-level files and then the folder. Any error, such as a subfolder or a
      // locked file, leaves the folder for a later call.
      string workingPath = path + @"\Patch";
      try
      {
        foreach (string file in Directory.GetFiles(workingPath))
        {
          File.Delete(file);
        }
        Directory.Delete(workingPath);
      }
      catch (Exception)
      {
        // 失敗就算了吧。
      }
    }

    #endregion

    #region 按鈕事件

    /// <summary>
    /// 啟動器視窗載入。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Form1_Load(object sender, EventArgs e)
    {
      // Every relative path used by the class rests on the working directory at load time.
      path = Directory.GetCurrentDirectory();

      // read launcher version from regedit
      string subKey = @"Software\EXE Games\BrickForce";
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, false);
      // If the key is missing, launcherVer stays ""; if only the value is missing, it becomes "0".
      if (rkey != null)
      {
        this.launcherVer = rkey.GetValue("LauncherVer") as string;
        if (this.launcherVer == null)
          this.launcherVer = "0";
      }

      ReadCurrentVersion();

      String exePath = System.IO.Path.Combine(path, @"BfLauncher.exe");
      String gamePath = System.IO.Path.Combine(path, @"BrickForce.exe");
      // Workaround
      Firewall.UnauthorizeProgram("BFLauncher", exePath);
      Firewall.UnauthorizeProgram("BrickForce", gamePath);

      // Authorize
      String ret = "";
      String errDetail = "";
      Firewall.AuthorizeProgram("BFLauncher", exePath, ref ret, ref errDetail);
      Firewall.AuthorizeProgram("BrickForce", gamePath, ref ret, ref errDetail);

      // The start button stays disabled until SetReadyToPlay runs. timer1 begins polling the
      // client from here.
      action.Enabled = false;
      timer1.Enabled = true;

      if (launcherSvrUrl.Length <= 0)
      {
        labelMsg.Text = "下載更新失敗";
      }
      else
      {
        client = new ClientSocket(currentVersion);
        client.launcherVer = Convert.ToInt32(this.launcherVer);
        // A failed connection only changes the label. The client stays non-null, and the timer
        // keeps polling it.
        if (!client.Open(launcherSvrUrl, 18889)) labelMsg.Text = "無法連接更新伺服器";
        else labelMsg.Text = "正在檢查遊戲版本";
      }
      CenterToScreen();
      // Removes zips left behind by an earlier run, including one that ended inside
      // LauncherDownload.
      ClearPatchFiles();
    }

    /// <summary>
    /// 從登錄檔讀取更新伺服器網址。
    /// </summary>
    /// <returns>更新伺服器網址的名稱。</returns>
    private string ReadPatchServerUrlFromRegistry()
    {
      // Returns the PatchServer value. When it is empty, a message box is shown but the empty
      // value is still returned.
      string url = "";
      string subKey = @"Software\EXE Games\BrickForce";
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, false);
      if (rkey != null) url = rkey.GetValue("PatchServer") as string;
      if (url.Length <= 0)
      {
        MessageBox.Show("無法從更新伺服器回傳資料");
      }
      return url;
    }

    private string ReadCDNUrlFromRegistry()
    {
      string url = @"http://";
      string name = "";
      string subKey = @"Software\EXE Games\BrickForce";
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subKey, false);
      if (rkey != null) name = rkey.GetValue("ResourceServer") as string;
      if (name.Length <= 0)
      {
        MessageBox.Show("無法從同步伺服器回傳資料");
      }
      url = url + name + @"/";
      return url;
    }

    /// <summary>
    /// 取得更新伺服器的 IP 位址 (因為目前的 Socket 還不支援使用網域名稱)。
    /// </summary>
    /// <returns>IP 位址。</returns>
    private string GetPatchSvrIp()
    {
      // Returns the first address DNS resolves for the registry host. It returns "" when
      // resolution throws or yields nothing, and it overwrites patchSvrUrl as a side effect.
      string ip = "";
      try
      {
        // 先試著把網址當成是 IP 來解。
        patchSvrUrl = ReadPatchServerUrlFromRegistry();
        IPAddress[] tmp = Dns.GetHostAddresses(patchSvrUrl);
        foreach (IPAddress i in tmp)
        {
          string x = i.ToString();
          if (x.Length > 0)
          {
            ip = x;
            break;
          }
        }
      }
      catch (Exception)
      {
        // 升級伺服器的網域是個胡言亂語吧。
      }
      return ip;
    }

    /// <summary>
    /// 啟動更新程式。
    /// </summary>
    private void StartPatch()
    {
      // Shared progress is reset before the thread starts, so the first tick shows 0%. The loop
      // returns once the thread has left the Unstarted state.
      this.labelMsg.Text = "下載中…";
      this.progressMsg = this.labelMsg.Text;
      patchResult = true;
      progressCur = 0;
      progressMax = toDoList.Length;
      patchProgressBar.Value = 0;
      workerThread = new Thread(new ThreadStart(WorkerThread));
      workerThread.Start();
      while (workerThread.ThreadState == System.Threading.ThreadState.Unstarted) ;
    }

    /// <summary>
    /// 啟動更新程式。
    /// </summary>
    private void StartLauncher()
    {
      this.labelMsg.Text = "下載中…";
      this.progressMsg = this.labelMsg.Text;
      patchResult = true;
      progressCur = 0;
      // A launcher update counts as a single step: the launcher zip.
      progressMax = 1;
      patchProgressBar.Value = 0;
      workerThread = new Thread(new ThreadStart(LauncherWorkerThread));
      workerThread.Start();
      while (workerThread.ThreadState == System.Threading.ThreadState.Unstarted) ;
    }

    /// <summary>
    /// 定時檢查更新狀態。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void timer1_Tick(object sender, EventArgs e)
    {
      // check launcher
      if (client != null && client.GetLauncherPacket && !client.IsLauncherLastest)
      {
        // Clearing the flag means the launcher update starts only once, even though the timer
        // keeps firing. The launcher check comes before the patch-list check on each tick.
        client.GetLauncherPacket = false;
        StartLauncher();
        return;
      }
      // 若有檢查到資料
      if (client != null && client.IsPatchListDone)
      {
        // A null list leaves the start button disabled, while an empty list means the game is
        // already current. The client is closed in either case.
        toDoList = client.PatchListToArray();
        if (toDoList != null)
        {
          if (toDoList.Length == 0)
          {
            SetReadyToPlay();
          }
          else
          {
            StartPatch();
          }
        }
        client.Close();
        client = null;
        return;
      }

      // 工作
      if (workerThread != null)
      {
        lock (this)
        {
          if (labelMsg.Text != progressMsg) labelMsg.Text = progressMsg;
          // For example, 2 of 5 patches done gives 2*100/5 = 40. The check for a progressMax of 0
          // avoids division by zero.
          patchProgressBar.Value = (progressMax == 0) ? 0 : (progressCur * 100 / progressMax);
        }
        if (!workerThread.IsAlive)
        {
          // The Patch folder is cleared and the worker state is reset before reporting, so a
          // finished run is handled only once.
          ClearPatchFiles();
          toDoList = null;
          workerThread = null;
          if (!patchResult || !launcherResult)
          {
            MessageBox.Show(this, "更新失敗。請重新開啟遊戲。");
          }
          else
          {
            SetReadyToPlay();
          }
        }
      }
    }

    private void SetReadyToPlay()
    {
      // Called both when no patch is needed and after a successful worker run.
      patchProgressBar.Value = 100;
      labelMsg.Text = "點擊開始進行創世槍神";
      action.Enabled = true;
    }

    /// <summary>
    /// 啟動執行檔的按鈕事件。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void action_Click(object sender, EventArgs e)
    {
      // 執行執行檔。
      if (!BrickForce.Execute()) MessageBox.Show(this, "創世槍神開始失敗。請重新開啟遊戲。");
      // The launcher closes whether or not the game started.
      Close();
    }

    /// <summary>
    /// 退出的按鈕事件。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnClose_Click(object sender, EventArgs e)
    {
      labelMsg.Focus();
      DialogResult dr = MessageBox.Show("你是否確定要離開遊戲?", "", MessageBoxButtons.OKCancel);
      if (dr == DialogResult.OK)
      {
        // A running worker is aborted and waited on until it has ended before the form closes.
        if (workerThread != null && workerThread.IsAlive)
        {
          workerThread.Abort();
          while (workerThread.IsAlive) ;
          workerThread = null;
        }
        Close();
      }
    }

    /// <summary>
    /// 啟動用戶預設的瀏覽器
    /// </summary>
    /// <param name="target">網址</param>
    private void LaunchDefaultWebBrowser(String target)
    {
      try
      {
        // Process.Start with a URL string relies on shell execution to open it in the user's
        // default browser.
        Process.Start(target);
      }
      catch (Win32Exception win32Exception)
      {
        //The system cannot find the file specified
        if (win32Exception.ErrorCode == -2147467259)
        {
          MessageBox.Show(win32Exception.Message);
        }
      }
      catch (Exception exception)
      {
        MessageBox.Show(exception.Message);
      }
    }

    /// <summary>
    /// 官方網站
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnPellarel_Click(object sender, EventArgs e)
    {
      labelMsg.Focus();
      LaunchDefaultWebBrowser(pellarelUrl);
    }

    private void btnFacebook_Click(object sender, EventArgs e)
    {

      labelMsg.Focus();
      LaunchDefaultWebBrowser(facebookUrl);
    }

    private void btnSettings_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// 官方Point Charge
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnPassport_Click(object sender, EventArgs e)
    {
      labelMsg.Focus();
      LaunchDefaultWebBrowser(passportUrl);
    }

    private void Form1_MouseDown(object sender, MouseEventArgs e)
    {
      // The form has no border, so a left press anywhere on its background starts a system move of
      // the window.
      if (e.Button == MouseButtons.Left)
      {
        ReleaseCapture();
        SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
      }
    }
    #endregion

    #region 非用戶動作

    /// <summary>
    /// Designer-created container. Dispose releases whatever it holds, including both timers and
    /// all six image lists.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private ProgressBar patchProgressBar;
    private Button action;
    private Label labelMsg;
    private System.Windows.Forms.Timer timer1;
    private Button BtnClose;
    private WebBrowser wbWebsite;
    private Button btnSettings;
    private System.Windows.Forms.Timer timer2;
    private Button BtnPellarel;
    private Button btnFacebook;
    private Button btnPassport;

    private ImageList quitButton;
    private ImageList passportButton;
    private ImageList pellarelButton;
    private ImageList facebookButton;
    private ImageList startButton;
    private ImageList settingButton;

    #endregion

  }
}
