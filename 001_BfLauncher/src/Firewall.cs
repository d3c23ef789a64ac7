/*
 * Adds or deletes a Windows Firewall rule for one program by running netsh advfirewall firewall
 * with the rule text as its arguments, with no window and with standard output captured.
 */
using System;
using System.Diagnostics;

namespace BfLauncher
{
  /// <summary>
  /// Windows 防火牆：以 netsh advfirewall 允許或移除程式。
  /// </summary>
  public static class Firewall
  {
    public static bool AuthorizeProgram(string title, string path, ref string ret, ref string errDetail)
    {
      return Netsh("add rule name=\"" + title + "\" program=\"" + path + "\" dir=in action=allow enable=yes", ref ret, ref errDetail);
    }

    public static void UnauthorizeProgram(string title, string path)
    {
      string ret = "";
      string errDetail = "";
      Netsh("delete rule name=\"" + title + "\" program=\"" + path + "\"", ref ret, ref errDetail);
    }

    /// <summary>
    /// Output is read to the end before WaitForExit so that a full pipe cannot stall netsh; a
    /// nonzero exit code or any exception gives false with errDetail set, and ret holds netsh's
    /// output whenever it ran.
    /// </summary>
    private static bool Netsh(string rule, ref string ret, ref string errDetail)
    {
      try
      {
        Process proc = new Process();
        proc.StartInfo.FileName = "netsh";
        proc.StartInfo.Arguments = "advfirewall firewall " + rule;
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.CreateNoWindow = true;
        proc.StartInfo.RedirectStandardOutput = true;
        proc.Start();
        ret = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0)
        {
          errDetail = "netsh exit code " + proc.ExitCode;
          return false;
        }
      }
      catch (Exception e)
      {
        errDetail = e.Message;
        return false;
      }
      return true;
    }
  }
}
