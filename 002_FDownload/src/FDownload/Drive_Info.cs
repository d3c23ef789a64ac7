/*
 * Finds the ready drive with the most free space and returns its root and free byte count as one
 * text value, or "0" when the lookup throws.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FDownload
{
    class Drive_Info
    {


        public class DirArry
        {
            /// <summary>
            /// 遍歷目錄下有空間的盤
            /// </summary>
            /// <returns></returns>
            public String GetDirSz()
            {
                String strD = "";

                System.IO.DriveInfo[] drs = System.IO.DriveInfo.GetDrives();

                // These are parallel arrays: Array.Sort orders the free-space counts ascending and
                // moves the matching text along with them. Drives that are not ready keep a count
                // of 0 and a null entry, so they sort to the front.
                string[] DirStrArry = new string[drs.Length];
                long[] FreeArry = new long[drs.Length];

                try
                {
                    int i = 0;

                    foreach (System.IO.DriveInfo dr in drs)
                    {
                        if (dr.IsReady)
                        {
                            FreeArry[i] = dr.AvailableFreeSpace;
                            DirStrArry[i] = dr.Name + "|" + FreeArry[i]; //"C:\|19182837555"
                        }
                        i = i + 1;
                    }

                    //按可用空間Sort排序
                    Array.Sort(FreeArry, DirStrArry);


                    var lastIndex = DirStrArry.Length - 1;

                    // After sorting, the last entry has the largest free space. With no drives the
                    // index is -1 and the catch returns "0". If no drive is ready, the last entry
                    // is null.
                    strD = DirStrArry[lastIndex];


                    return strD;
                }
                catch
                {
                    strD = "0";
                    return strD;
                }

            }



        }

    }
}
