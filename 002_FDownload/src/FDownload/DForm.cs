/*
 * Runs the whole update in one borderless window. Once the form is shown, a background worker
 * fetches a remote key=value config and reads the server address, version, archive name and MD5
 * from it. It then downloads the archive with a live progress bar, checks its hash, unpacks it
 * beside the executable and records the version. When the worker finishes, the login program is
 * started with the first command-line argument and the process ends. Each failure along the way
 * shows a warning box and calls Environment.Exit, so those paths never reach the completion
 * handler.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;

namespace FDownload
{
    public partial class DForm : Form
    {
        #region 窗口界面

        public DForm(String[] args)
        {
            InitializeComponent();


            // Turned off so that DoWork and DownloadDo, which run off the UI thread, can set the
            // progress bar and label and call Close directly.
            CheckForIllegalCrossThreadCalls = false;


            // Wired here rather than in InitializeComponent; it must be attached before
            // DForm_Shown starts the worker, because this handler is what launches the login
            // program.
            RunDownload.RunWorkerCompleted += RunDownload_RunWorkerCompleted;



            //cocos 傳遞的剪貼板數據
            if (args.Length > 0)
            {
                // Only the first argument is kept, and it is passed unchanged as the login
                // program's argument string when the worker completes.
                SendData = args[0];

            }

        }

        private void DForm_Load(object sender, EventArgs e)
        {


        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DForm));
            Dprog = new System.Windows.Forms.ProgressBar();
            RunDownload = new System.ComponentModel.BackgroundWorker();
            dsp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            
            // Dprog
            // 
            this.Dprog.BackColor = System.Drawing.Color.LightBlue;
            this.Dprog.ForeColor = System.Drawing.Color.OliveDrab;
            this.Dprog.Location = new System.Drawing.Point(6, 60);
            this.Dprog.Name = "Dprog";
            this.Dprog.Size = new System.Drawing.Size(349, 17);
            this.Dprog.TabIndex = 0;
            // 
            // RunDownload
            //
            this.RunDownload.WorkerReportsProgress = true;
            this.RunDownload.WorkerSupportsCancellation = true;
           
            this.RunDownload.DoWork += new System.ComponentModel.DoWorkEventHandler(this.RunDownload_DoWork);

            // 
            // dsp 
            //
            this.dsp.AutoSize = true;
            this.dsp.BackColor = System.Drawing.Color.Transparent;
            this.dsp.Location = new System.Drawing.Point(12, 39);
            this.dsp.Name = "dsp";
            this.dsp.Size = new System.Drawing.Size(16, 13);
            this.dsp.TabIndex = 3;
            this.dsp.Text = "...";

            // 
            // DForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(361, 88);
            this.Controls.Add(this.dsp);
            this.Controls.Add(this.Dprog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Pellarel Auto UpDate";
            this.Load += new System.EventHandler(this.DForm_Load);
            this.Shown += new System.EventHandler(this.DForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void DForm_Shown(object sender, EventArgs e)
        {
            // Starting the worker in Shown rather than in the constructor lets the window appear
            // before the progress bar begins to move.
            RunDownload.RunWorkerAsync();
        }
        #endregion



        //------------------------------線程任務------------------------------

        //RunDownload任務
        //這段主要跑線程
        private void RunDownload_DoWork(object sender, DoWorkEventArgs e)
        {
            //1 指向ini 地址
            URL = "http://update.example/ft.ini";

            //2 創建 WebClient
            WebClient wc = new WebClient();
            // A null proxy sends the request straight to the server instead of through any
            // configured system proxy.
            wc.Proxy = null;

            string webctxt = "";
            string key = "";

            //3 下載 ft.ini 檔
            try
            {
                webctxt = wc.DownloadString(URL);
            }
            catch
            {
                // Without the config text, webctxt stays empty and every key lookup below would
                // return the missing-key marker, so the process ends here instead.
                ErrorMessage = "網絡錯誤，請稍後再試(001)";
                MessBoxDo(ErrorMessage);
                this.Close();
                Environment.Exit(0);
            }



            //4 讀取 檔內容值

            ReadWebConf webConf = new ReadWebConf();
            key = "downloadurl";
            // WebReturnDo returns "2" for a key it cannot find, which is why the check below
            // compares against that string.
            UpdateServer = webConf.WebReturnDo(webctxt, key);

            key = "ver";
            Sver = webConf.WebReturnDo(webctxt, key);

            key = "downloadfile";
            downFile = webConf.WebReturnDo(webctxt, key);

            key = "md5";
            // The md5 value is left out of the check below. If it is missing, Smd5 is "2", which
            // never equals a 32-character hash, so Download treats the archive as corrupt.
            Smd5 = webConf.WebReturnDo(webctxt, key);

            //verify

            if (UpdateServer == "2" || downFile == "2" || Sver == "2")
            {
                ErrorMessage = "數據錯誤(002)";
                MessBoxDo(ErrorMessage);
                this.Close();
                Environment.Exit(0);
            }


            //5 下載新檔.壓縮檔檔
            Download();


        }

        /// <summary>
        /// Runs after DoWork returns or throws. An exception from DoWork is not examined here, so
        /// the login program is still started in that case.
        /// </summary>
        private void RunDownload_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                Process proc = new Process();
                // The login program is expected next to this executable. If it cannot be started,
                // a warning is shown and the process still exits below.
                proc.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "PellarelLogin.exe";
                proc.StartInfo.Arguments = SendData;   //cocos命令行流
                proc.Start();
            }
            catch
            {
                ErrorMessage = "啟動 Pellarel Tools 失敗！";
                MessBoxDo(ErrorMessage);
            }




            this.Hide();
            Thread.Sleep(500);//延時讓登入程式啟動
            this.Close();
            Environment.Exit(0);
        }

        //下載壓縮檔，解壓縮後刪除並寫入版本
        private void Download()
        {
            DownloadDo downloader = new DownloadDo();
            // DownloadDo returns 1 on completion and 2 on any exception, and it updates Dprog and
            // dsp while it reads.
            int downloadResult = downloader.DownloadFileDo(Dprog, dsp, UpdateServer, downFile);

            if (downloadResult == 2)
            {
                ErrorMessage = "網絡錯誤，請稍後再試(003)";
                MessBoxDo(ErrorMessage);
                this.Close();
                Environment.Exit(0);
            }
            else
            {
                try
                {
                    UnZip unzipper = new UnZip();
                    //md5 與 ft.ini 不符時不解壓縮，當作解壓縮錯誤刪除重下
                    string fileMd5 = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + downFile))).Replace("-", "");
                    // The hash is hex text without dashes and is compared case-insensitively. On a
                    // mismatch the unzip step is skipped and the result is forced to 2, so the bad
                    // archive is deleted and must be fetched in full on the next run.
                    int unzipResult = fileMd5.Equals(Smd5, StringComparison.OrdinalIgnoreCase) ? unzipper.DoUnZip(downFile) : 2;

                    if (unzipResult == 2)
                    {
                        ErrorMessage = "解壓縮錯誤,請重新下載！(1)";
                        MessBoxDo(ErrorMessage);
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + downFile);
                        this.Close();
                        Environment.Exit(0);
                    }
                    else
                    {
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + downFile);
                        // The version file is written only after a successful unpack, so a failed
                        // run leaves the previously recorded version in place.
                        SetVer();
                    }
                }
                catch
                {
                    ErrorMessage = "解壓縮錯誤,請重新下載！(2)";
                    MessBoxDo(ErrorMessage);
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + downFile);
                    this.Close();
                    Environment.Exit(0);
                }
            }
        }

        //寫入版本檔
        private void SetVer()
        {
            string verPath = AppDomain.CurrentDomain.BaseDirectory + "\\FTVersion.ini";
            // FileMode.Create replaces any existing version file with just the new version string,
            // written as ASCII with no newline.
            FileStream fs = new FileStream(verPath, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs, Encoding.ASCII);
            sw.Write(Sver);
            sw.Close();
            fs.Close();
        }

        public void MessBoxDo(String mess)
        {
            MessageBox.Show(mess, "FADownload", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);//Warning error
        }

        //拖動無邊框窗口
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // Releasing mouse capture before sending the message lets Windows take over the
                // drag as if the title bar were pressed, which moves this borderless window.
                this.Capture = false;
                SendMessage(this.Handle, 0xA1, 2, 0); //WM_NCLBUTTONDOWN, HTCAPTION
            }
        }

    }
}
