/*
 * Starts the Windows Forms application on a single-threaded apartment thread and hands the
 * command-line arguments to the update window, which runs until it exits the process.
 */
using System;

namespace FDownload
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主進入點。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new DForm(args));
           
        }
    }
}
