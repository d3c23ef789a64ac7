/*
 * Downloads one file from a base URL into the program directory, resuming from the bytes already
 * on disk when the server honours ranges. A first request only reads the content length. A second
 * request, carrying a Range header when a partial file exists, streams the body in 512-byte blocks
 * and appends them to the file while updating the progress bar and a percentage label. The method
 * returns 1 when it finishes and 2 when any exception occurs, closing the file in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;


namespace FDownload
{
    class DownloadDo
    {

        //1執行下載
        public int DownloadFileDo(ProgressBar prog, Label label, string URL, string filename)
        {
            long totalSize;
            string totalUnit;

            long downloadedSize;
            string downloadedText;

            float percent = 0;

            URL = URL + "/" + filename;


            filename = AppDomain.CurrentDomain.BaseDirectory + filename;


            long StartPos = 0;

            FileStream fs;
            if (File.Exists(filename))
            {
                // OpenWrite opens at position 0 without truncating. Seeking forward by the current
                // length from there moves to the end, so new bytes are appended after the partial
                // file.
                fs = File.OpenWrite(filename);
                StartPos = fs.Length;
                fs.Seek(StartPos, SeekOrigin.Current);
             
            }
            else
            {
                fs = new FileStream(filename, FileMode.Create);
                StartPos = 0;
            }
            try
            {
                //取下載文件的大小
                HttpWebRequest Myrq = (HttpWebRequest)HttpWebRequest.Create(URL);
                Myrq.Proxy = null;

                HttpWebResponse myrp = (HttpWebResponse)Myrq.GetResponse();

                long totalBytes = myrp.ContentLength; //實際文件大小
                myrp.Close();

               

                // Whole megabytes by integer division, e.g. 5,500,000 bytes gives 5 MB.
                if ( totalBytes >= (1024 * 1024 * 1) )
                {
                    totalSize = totalBytes / (1024 * 1024 * 1);
                    totalUnit = "MB";
                }
                else
                {
                    totalSize = totalBytes / 8 / 1024;
                    totalUnit = "KB";
                }

                HttpWebRequest Myrq2 = (HttpWebRequest)HttpWebRequest.Create(URL);
                Myrq2.Proxy = null;

                //5斷點●
                if (StartPos != totalBytes)
                {
                    if (StartPos > 0)
                    {
                        Myrq2.AddRange(StartPos);
                    }

                    HttpWebResponse Myrp2 = (HttpWebResponse)Myrq2.GetResponse();
                    // A 200 reply carries the whole file, so the partial file is emptied and
                    // counting restarts at zero rather than appending a second copy.
                    if (Myrp2.StatusCode != HttpStatusCode.PartialContent) { fs.SetLength(0); StartPos = 0; } //伺服器不續傳時從頭寫入

                    if (prog != null)
                    {
                        prog.Maximum = (int)totalBytes;
                    }
                    Stream st = Myrp2.GetResponseStream();
                    // The counter starts at the resumed offset, so the bar and percentage cover
                    // the whole file. For example, 300,000 of 1,000,000 bytes on disk plus a first
                    // 512-byte block gives 300,512 and a label of 30%.
                    long downloadedBytes = StartPos;

                    byte[] btArry = new byte[512];

                    int contentSize = st.Read(btArry, 0, btArry.Length);//分次每次讀取512位元組
                    while (contentSize > 0)
                    {
                        downloadedBytes = contentSize + downloadedBytes;
                        System.Windows.Forms.Application.DoEvents();
                        fs.Write(btArry, 0, contentSize);
                        if (prog != null)
                        {
                            prog.Value = (int)downloadedBytes;
                        }

                        contentSize = st.Read(btArry, 0, btArry.Length);
                        


                        percent = (float)downloadedBytes / totalBytes * 100; //%多少



                        if (downloadedBytes >= (1024 * 1024 * 1))
                        {
                            downloadedSize = downloadedBytes / (1024 * 1024 * 1 );
                            downloadedText = Convert.ToString(downloadedSize) + " MB";
                        }
                        else
                        {
                            downloadedSize = downloadedBytes / 8 / 1024;
                            downloadedText = Convert.ToString(downloadedSize) + " KB";
                        }



                        label.Text = percent.ToString("F0") + "%"; //取整或四捨五入
                        System.Windows.Forms.Application.DoEvents();
                    }

                    st.Close();
                    fs.Close();

                }
                else
                {
                    // The loop only steps the bar from 1 to 1000, so it ends full.
                    prog.Maximum = 1000;
                    int i;
                    for (i = 1; i <= 1000; i++)
                    {
                        prog.Value = i;
                    }
                    fs.Close();
                }

                // Reached both after streaming and for an already complete file. The caller's hash
                // check decides whether the bytes are usable.
                return 1; //success


            }
            catch
            {
                // The partial file is closed but kept on disk, so the next run resumes from its
                // length.
                fs.Close();
                return 2; //failure
            }


        }



    }



}
