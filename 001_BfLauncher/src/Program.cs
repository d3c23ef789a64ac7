/*
 * Launcher entry point: joins the command-line arguments into a shared static string and refuses
 * to run without them. If the process is not named bflauncher, it clears a cache and hands off to
 * a self-update restart. Otherwise it removes leftover executables when a per-user registry flag
 * asks for it, then runs the main form under a named mutex.
 */
using System;
using System.Diagnostics;
using System.Threading;

using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace BfLauncher
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{

			for(int i=0; i<args.Length; i++){
				// Arguments are appended with no separator, so "a" and "b" become "ab".
				BrickForce.Args += args[i];
			}
			
			if(BrickForce.Args.Length == 0){
				MessageBox.Show("抱歉，你不能直接執行此檔案");
				Application.Exit();
				return;
			}
			Process BLProcess = Process.GetCurrentProcess();
			string processName = BLProcess.ProcessName;
			if(processName.ToLower() != "bflauncher"){
				SelfUpdate.ClearCache(Directory.GetCurrentDirectory());
				SelfUpdate.UpdateRestart(Directory.GetCurrentDirectory(), processName);
				return;
			}
			
			SelfUpdate.ClearCache(Directory.GetCurrentDirectory());
			
			bool CreateNew = true; 
			string RegPath = @"Software\EXE Games\BrickForce";
			RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegPath, true);
			if(regKey == null){
				Registry.CurrentUser.CreateSubKey(RegPath);
				// The key is reopened because the CreateSubKey result is discarded, and passing
				// true makes it writable.
				regKey = Registry.CurrentUser.OpenSubKey(RegPath, true);
			}
			
			string selfUpdateValue = regKey.GetValue("SelfUpdate") as string;
			
			// Convert.ToInt32 throws on a non-numeric value, and nothing here catches it.
			if(selfUpdateValue != null && selfUpdateValue.Length > 0 && Convert.ToInt32(selfUpdateValue) == 1){
				try{
					FileInfo file = new FileInfo("del_bflauncher.exe");
					if(file.Exists){
						file.Delete();
					}
				}catch(Exception uerr){
					MessageBox.Show("failed: "+uerr.ToString());
				}
				try{
					FileInfo file = new FileInfo("pBfLauncher.exe");
					if(file.Exists){
						file.Delete();
					}
				}catch(Exception uerr){
					MessageBox.Show("failed: "+uerr.ToString());
				}
				// The flag resets after both deletions are attempted, even when one failed.
				regKey.SetValue("SelfUpdate", "0");
			}
			
			bool mutexCreated;
			Mutex mutex = new Mutex(true, "BfLauncher", out mutexCreated);
			// Only the first instance creates and owns the mutex, so a later instance gets false
			// here and shows no form.
			if(!mutexCreated){
				MessageBox.Show("創世槍神已在進行中");
				CreateNew = false;
			}
			if (CreateNew){
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new Form1());
				// This runs only after Run returns, when the form closes.
				mutex.ReleaseMutex();
			}
		}
	}
}
