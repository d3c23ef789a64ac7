/*
 * Overwrites bflauncher.exe with another executable from the same folder and starts it with
 * BrickForce.Args, and separately deletes the Patch work folder, ignoring any failure to do so.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BfLauncher
{
  /// <summary>
  /// 啟動程式的自我更新。
  /// </summary>
  public static class SelfUpdate
  {
    /// <summary>
    /// dir\name.exe 取代 dir\bflauncher.exe，並以原本的參數重新啟動啟動程式。
    /// </summary>
    public static void UpdateRestart(string dir, string name)
    {
      string launcher = Path.Combine(dir, "bflauncher.exe");
      // Overwriting is allowed so that an existing bflauncher.exe is replaced; the copy throws if
      // the source is absent or the target is in use, and then nothing is started.
      File.Copy(Path.Combine(dir, name + ".exe"), launcher, true);

      Process proc = new Process();
      proc.StartInfo.FileName = launcher;
      proc.StartInfo.Arguments = BrickForce.Args;
      proc.StartInfo.WorkingDirectory = dir;
      proc.StartInfo.UseShellExecute = false;
      proc.Start();
    }

    /// <summary>
    /// 清除暫存檔 (dir\Patch)。
    /// </summary>
    public static void ClearCache(string dir)
    {
      string workingPath = Path.Combine(dir, "Patch");
      try
      {
        if (Directory.Exists(workingPath)) Directory.Delete(workingPath, true);
      }
      catch (Exception)
      {
        // 失敗就算了吧。
      }
    }
  }
}
