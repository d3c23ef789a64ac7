/*
 * Talks to the update server over one TCP connection. Open sends this launcher's version and the
 * game's current version as one ASCII line, then a background thread parses the reply lines into
 * fields that the caller polls. A LAUNCHER line sets IsLauncherLastest and GetLauncherPacket and
 * overwrites launcherVer with the server's newest. A PATCH line fills the patch list, which
 * IsPatchListDone and PatchListToArray read under the same lock on the instance. launcherVer must
 * be set before Open, because it is written into the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace BfLauncher
{
  /// <summary>
  /// 與更新伺服器的連線。
  /// Sends "&lt;launcherVer&gt; &lt;currentVersion&gt;"; the server answers "LAUNCHER &lt;newest&gt;" and,
  /// only when this launcher is the newest, "PATCH &lt;v&gt; &lt;v&gt; …" with the missing versions, ascending.
  /// </summary>
  public class ClientSocket
  {
    public int launcherVer;                 // before Open: this launcher's; after the launcher packet: the newest
    public bool GetLauncherPacket;
    public bool IsLauncherLastest;

    private int currentVersion;
    private TcpClient tcp;
    private Patch[] patchList;

    public ClientSocket(int currentVersion)
    {
      this.currentVersion = currentVersion;
    }

    public bool IsPatchListDone
    {
      get { lock (this) return patchList != null; }
    }

    /// <summary>
    /// 連線並送出版本；之後在背景讀取回應。
    /// </summary>
    public bool Open(string host, int port)
    {
      try
      {
        tcp = new TcpClient(host, port);
        byte[] request = System.Text.Encoding.ASCII.GetBytes(launcherVer + " " + currentVersion + "\n");
        tcp.GetStream().Write(request, 0, request.Length);
      }
      catch (Exception)
      {
        return false;
      }
      Thread reader = new Thread(new ThreadStart(Receive));
      reader.IsBackground = true;
      reader.Start();
      return true;
    }

    private void Receive()
    {
      try
      {
        StreamReader reader = new StreamReader(tcp.GetStream());
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          if (words.Length > 1 && words[0] == "LAUNCHER")
          {
            int newest = Convert.ToInt32(words[1]);
            lock (this)
            {
              // The comparison uses the old value before the next line overwrites it; for example,
              // launcher 1 against newest 2 gives false, and launcherVer becomes 2.
              IsLauncherLastest = launcherVer >= newest;
              launcherVer = newest;
              GetLauncherPacket = true;
            }
          }
          else if (words.Length > 0 && words[0] == "PATCH")
          {
            List<Patch> list = new List<Patch>();
            // Each word after PATCH becomes one Patch in order; a bare PATCH line yields an empty
            // array, which still makes IsPatchListDone true.
            for (int i = 1; i < words.Length; i++) list.Add(new Patch(Convert.ToInt32(words[i])));
            lock (this) patchList = list.ToArray();
          }
        }
      }
      catch (Exception)
      {
        // 連線已關閉。
      }
    }

    public Patch[] PatchListToArray()
    {
      lock (this) return patchList;
    }

    public void Close()
    {
      if (tcp != null) tcp.Close();
    }
  }
}
