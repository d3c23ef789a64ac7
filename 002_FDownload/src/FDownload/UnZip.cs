/*
 * Extracts a zip archive from the program directory into that same directory, entry by entry,
 * using SharpZipLib's streaming reader. Each entry path is resolved and rejected if it would land
 * outside the program directory. Parent folders are created as needed, and each file is written by
 * copying its entry stream in 2 KB blocks. Returns 1 once every entry is processed and 2 when the
 * archive is missing or an entry points outside the directory; other errors propagate to the
 * caller.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Windows.Forms;

namespace FDownload
{
    /// <summary>
    /// 解壓縮指定的壓縮檔
    /// </summary>
    class UnZip
    {
        /// <param name="strZipFile">壓縮檔名</param>
        public int DoUnZip(string strZipFile)
        {

            string unzipDir=AppDomain.CurrentDomain.BaseDirectory;   //解壓到程式所在目錄

            //因下載ZIP的壓縮檔名已對應目錄名，所以自動做路徑
            strZipFile = unzipDir + "//" + strZipFile;


            // A missing archive returns 2 without touching the directory.
            if (File.Exists(strZipFile))
            {
                bool result = false;// 壓縮包存在
                // The target is the program's own base directory, so it normally exists and result
                // becomes true; creating it is only a fallback.
                if (!Directory.Exists(unzipDir))// 檢查解壓目錄是否存在
                {
                    // 不存在則創建
                    result = Directory.CreateDirectory(unzipDir) != null;
                }
                else
                {
                    result = true;
                }
                if (result)//目錄存在則直接解壓縮
                {
                    //-------------------------------------------------
                    // 解壓縮開始
                    using (ZipInputStream s = new ZipInputStream(File.OpenRead(strZipFile))) // 讀取壓縮檔
                    if (s != null)
                    {
                        ZipEntry theEntry;
                        // 逐一讀取
                        while ((theEntry = s.GetNextEntry()) != null)
                        {
                            // 壓縮目錄或文件存放路徑
                            string filePath = unzipDir + "//" + theEntry.Name;
                            // Resolving both paths and requiring a prefix match keeps entries such
                            // as "../x.dll" inside the program directory. Such an entry ends
                            // extraction with 2, and entries already written stay on disk.
                            if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(unzipDir + "//"), StringComparison.OrdinalIgnoreCase))
                                return 2;//路徑在程式目錄之外
                            string directoryName = Path.GetDirectoryName(filePath);//解出目錄名
                            if (!string.IsNullOrEmpty(directoryName))
                                Directory.CreateDirectory(directoryName);
                            string filename = Path.GetFileName(filePath);//路徑中取得檔名 for example : c:\windows\fad\aa\config.ini  取得 config.ini
                            // Directory entries end with a slash, so their file-name part is empty
                            // and only the folder created above is kept.
                            if (!string.IsNullOrEmpty(filename))//文件名為空的路徑是目錄
                            {
                                // FileMode.Create overwrites existing files, so updated files
                                // replace the old ones in place.
                                using (FileStream fs = new FileStream(filePath, FileMode.Create))//初始化解壓縮檔
                                if (fs != null)//validator							
                                {
                                    int size;
                                    byte[] data = new byte[2048];
                                    // Read returns only the current entry's bytes and 0 at its
                                    // end, so each loop writes exactly one entry.
                                    while ((size = s.Read(data, 0, data.Length)) > 0)
                                    {
                                        //寫入單檔
                                        fs.Write(data, 0, size);

                                    }
                                    fs.Flush();
                                }
                            }
                        }
                        return 1;

                        //-------------------------------------------------

                    }
                    else { s.Close(); return 2; }
                }
                else return 2;

            }
            else return 2;
        }
    }
}
