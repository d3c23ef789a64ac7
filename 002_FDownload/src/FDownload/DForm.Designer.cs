using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace FDownload
{
    public partial class DForm : Form
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]   //拖動窗口使用
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wparam, int lparam);

        #region Windows 窗體設計器生成的代碼

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region 需要使用到的基本變量

        private System.Windows.Forms.ProgressBar Dprog;
        //BackgroundWorker對象用於開啟多線程
        private System.ComponentModel.BackgroundWorker RunDownload;
        private System.Windows.Forms.Label dsp;

        string URL;  //ft.ini 檔案 修改為固定的地址
        string UpdateServer;  //檔案伺服器的地址
        string Sver;
        string downFile;
        string Smd5;

        string SendData = ""; //接收cocos 數據 用於剪貼板

        //共用錯誤信息，最後彈出的地方
        string ErrorMessage;

        #endregion



    }
}
