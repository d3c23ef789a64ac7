using System;
using System.Diagnostics;
using System.IO;

namespace BfLauncher
{
  /// <summary>
  /// 遊戲本體 BrickForce.exe。
  /// </summary>
  public static class BrickForce
  {
    public static string Args = "";         // the launcher's arguments, handed on to the game

    /// <summary>
    /// 在遊戲目錄執行 BrickForce.exe。
    /// </summary>
    public static bool Execute()
    {
      try
      {
        Process proc = new Process();
        proc.StartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "BrickForce.exe");
        proc.StartInfo.Arguments = Args;
        proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
        proc.StartInfo.UseShellExecute = false;
        proc.Start();
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }
  }
}
