/*
 * Holds the launcher's shared helpers: install paths computed once in the static constructor,
 * plain HTTP GET and POST calls that return trimmed response text, MD5 hex digests, Java
 * executable lookup, process bitness, and a search for the top-level windows of a process. The
 * path fields are public and static, and the constructor runs before any of them is first read.
 * FindWindow keeps its own state per instance: Search rebuilds the handle list and hands Report to
 * EnumWindows, which calls it once for every top-level window.
 */
using Ionic.Zip;
using Launcher_vellelix.Properties;
using Launcher_vellelix.Version;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Launcher_vellelix
{
	public static class MCLib
	{
		public static string AppPath;
		public static string AppDataPath;
		public static string MinecraftPath;
		public static string MinecraftBinPath;
		public static string MinecraftAssetsPath;
		public static string MinecraftAssetsVirtualPath;
		public static string VersionListFilePath;

		static MCLib()
		{
			// AppPath follows the working directory at the moment MCLib is first used, not the
			// executable's folder, and a later change of directory is not reflected.
			AppPath = Environment.CurrentDirectory + "\\";
			// Every Minecraft path ends with a separator so callers can append file names
			// directly, e.g. MinecraftBinPath becomes the roaming AppData folder followed by
			// .minecraft\bin\.
			AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar;
			MinecraftPath = AppDataPath + ".minecraft" + Path.DirectorySeparatorChar;
			MinecraftBinPath = MinecraftPath + "bin" + Path.DirectorySeparatorChar;
			MinecraftAssetsPath = MinecraftPath + "assets" + Path.DirectorySeparatorChar;
			MinecraftAssetsVirtualPath = MinecraftAssetsPath + "virtual" + Path.DirectorySeparatorChar;
			VersionListFilePath = MinecraftPath + "version_list.xml";
		}
		public static string httpGET(string URI)
		{
			// No security protocol is set here; whatever value was last put on
			// ServicePointManager, for instance by httpPOST, applies.
			WebRequest req = WebRequest.Create(URI);
			using (WebResponse resp = req.GetResponse())
			using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
				return sr.ReadToEnd().Trim();
		}

		public static string httpPOST(string URI, string data, string type)
		{
			Lantelix.DataManager.DataString datas = new Lantelix.DataManager.DataString(data);
			// ServicePointManager.SecurityProtocol is process-wide, so this also changes the
			// protocols offered by every later request, httpGET included.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URI);
			req.Method = "POST";
			req.ContentType = type + "; charset=utf-8";
			// ContentLength must equal the number of bytes written below, which is why both use
			// datas.Length.
			req.ContentLength = datas.Length;
			using (Stream stream = req.GetRequestStream())
				stream.Write(datas.ByteArray, 0, datas.Length);
			using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
			using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
				return sr.ReadToEnd().Trim();
		}
		public static string ComputeMD5(string file)
		{
			return ComputeMD5(Lantelix.DataManager.DataString.LireFichierS(file));
		}
		public static string ComputeMD5(Lantelix.DataManager.DataString input)
		{
			return input.MD5().Hexa().ToLower();
		}

		/// <summary>
		/// Chemin de javaw.exe (java.exe pour la console) du JRE courant d'après le registre,
		/// sinon le nom seul de la commande, cherchée dans le PATH.
		/// </summary>
		public static string GetJavaInstallationPath(bool console)
		{
			string exe = console ? "java" : "javaw";
			// Any failure, including a missing key that leaves jre or current null, lands in the
			// empty catch and falls back to the bare command name.
			try
			{
				using (RegistryKey jre = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JavaSoft\\Java Runtime Environment"))
				using (RegistryKey current = jre.OpenSubKey((string)jre.GetValue("CurrentVersion")))
				{
					string java_home = (string)current.GetValue("JavaHome");
					if (!string.IsNullOrEmpty(java_home))
						return Path.Combine(java_home, "bin", exe + ".exe");
				}
			}
			catch (Exception) { }
			return exe;
		}

		public static bool Is64bit()
		{
			// Reports the bitness of the running process, not of the OS: a 32-bit process on
			// 64-bit Windows gets false.
			return IntPtr.Size == 8;
		}

		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
		public class FindWindow
		{
			Process process;
			string[] title;
			List<IntPtr> Hwnd;
			/// <summary>
			/// Held in a field so the delegate stays referenced while EnumWindows calls back into
			/// managed code.
			/// </summary>
			CallBackPtr callBackPtr;
			public FindWindow(Process p, string[] title)
			{
				this.process = p;
				this.title = title;
			}
			[DllImport("user32.dll", SetLastError = true)]
			private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

			[DllImport("user32.dll")]
			private static extern int EnumWindows(CallBackPtr callPtr, int lPar);

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			private static extern int GetWindowTextLength(IntPtr hWnd);

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

			private string GetText(IntPtr hWnd)
			{
				// One extra character leaves room for the terminating null that GetWindowText
				// writes; a window without text yields an empty string.
				int len = GetWindowTextLength(hWnd) + 1;
				StringBuilder sb = new StringBuilder(len);

				GetWindowText(hWnd, sb, sb.Capacity);

				return sb.ToString();
			}
			public delegate bool CallBackPtr(IntPtr hwnd, int lParam);

			private bool Report(IntPtr hwnd, int lParam)
			{
				uint processid;

				GetWindowThreadProcessId(hwnd, out processid);

				// Windows of other processes are ignored; with title null every window of the
				// process is kept, otherwise only those whose text contains one of the substrings,
				// added once even when several match.
				if (processid == process.Id)
				{
					if (title != null)
					{
						string window_title = GetText(hwnd);
						foreach (string t in title)
							if (window_title.Contains(t))
							{
								Hwnd.Add(hwnd);
								return true;
							}
						return true;
					}
					Hwnd.Add(hwnd);
				}
				// Returning true keeps EnumWindows going, so every top-level window is visited.
				return true;
			}
			public List<IntPtr> Search()
			{
				// A new list on each call, so a list returned by an earlier Search is not changed
				// by a later one.
				Hwnd = new List<IntPtr>();
				callBackPtr = Report;
				EnumWindows(callBackPtr, 0);
				return Hwnd;
			}
		}
	}
}
