/*
 * Looks up one key in key=value text with one entry per line, returning the trimmed text after the
 * first '=' of the first matching line.
 */
using System;

namespace FDownload
{
    class ReadWebConf
    {
        public string WebReturnDo(string webvalue, string ItemName)
        {
  
            string valstr;  //返回字符串

            string[] retStrArray; //得到的按行整理好的字符串數組
            int rdi;//循環对象

            retStrArray = webvalue.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (rdi = 0; rdi <= retStrArray.Length - 1; rdi++)
            {
                if (retStrArray[rdi].Length > 0)
                {
                    // The key is the trimmed text before the first '=', so "ver = 1.2\r" matches
                    // "ver" and yields "1.2". Trim also removes the carriage return left by
                    // splitting on '\n'.
                    if (retStrArray[rdi].Split('=')[0].Trim().Equals(ItemName, StringComparison.OrdinalIgnoreCase)) //項目名稱相同，不區分大小寫
                    {
                        int ind = retStrArray[rdi].IndexOf("=");
                        
                        valstr = retStrArray[rdi].Substring(ind + 1);
                        valstr = valstr.Trim();

                        return valstr;
                    }
                }

            }
            return "2"; //找不到項目時返回 "2" 表示錯誤

        }

    }
}
