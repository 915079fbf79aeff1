/*
 * Turns one library entry of a version JSON into the facts needed to install it on Windows:
 * whether it applies, which file to fetch, where it goes under the libraries folder, and whether
 * an archive must be unzipped. Parse fills the properties, resolves the Windows natives classifier
 * once every key has been read, then lets a matching LibsAdapters entry override the result. The
 * get* methods derive paths and URLs from those properties, preferring explicit paths and URLs and
 * falling back to the group:artifact:version layout of Name. Download fetches missing files under
 * MinecraftPath and extracts them, and IsInstalled checks the same paths.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using Ionic.Zip;

namespace Launcher_vellelix.Version
{
	public class JsonLibInfos
	{
		private readonly string[] OS = new[] { "windows", "linux", "osx" };
		public string Name { get; set; }
		public List<string> Os { get; set; }
		public Dictionary<string, string> Natives { get; set; }
		public bool Extract { get; set; } = false;
		public bool Active { get; set; }
		public List<string> ExtractExclude { get; set; }
		public string Url { get; set; }
		public string LocalPath { get; set; }
		public string NativeUrl { get; set; }
		public string NativeLocalPath { get; set; }

		public JsonLibInfos() { }
		public JsonLibInfos(JObject json)
		{
			Parse(json);
		}
		public void Parse(JObject json)
		{
			// Every property except Name is reset, so an instance can be parsed again without
			// keeping values from a previous entry.
			Extract = false;
			Os = new List<string>();
			ExtractExclude = new List<string>();
			Natives = new Dictionary<string, string>();
			Active = true;
			Url = null;
			LocalPath = null;
			NativeUrl = null;
			NativeLocalPath = null;
			JObject downloads_classifier = null;
			foreach (KeyValuePair<string, JToken> value in json)
			{
				switch (value.Key)
				{
					case "name":
						Name = (string)value.Value;
						break;
					case "url":
						Url = (string)value.Value;
						break;
					case "os":
						foreach (JToken os in (JArray)value.Value)
							Os.Add((string)os);
						break;
					case "natives":
						var j_natives = (JObject)value.Value;
						// Only the windows, linux and osx keys are copied; any other key under
						// natives is ignored.
						foreach (string s in OS)
							if (j_natives[s] != null)
								Natives[s] = (string)j_natives[s];
						break;
					case "extract":
						Extract = true;
						JObject j_extract = (JObject)value.Value;
						if (j_extract["exclude"] != null)
							foreach (var exclude in (JArray)j_extract["exclude"])
								ExtractExclude.Add((string)exclude);
						break;
					case "rules":
						// Once rules exist the library starts inactive and each rule that concerns
						// Windows overwrites Active, so the last one wins. For an unconditional
						// allow followed by a disallow limited to osx, the first sets true and the
						// second is skipped, leaving the library active.
						Active = false;
						foreach (JToken j_rule in (JArray)value.Value)
						{
							JObject rule = (JObject)j_rule;
							JObject os = (JObject)rule["os"];
							var action = (string)rule["action"] == "allow";
							if (os != null)
							{
								var name = (string)os["name"];
								if (name == "windows")
									Active = action;
							}
							else
							{
								Active = action;
							}
						}
						break;
					case "downloads":
						// An artifact path or url overrides a top-level url read earlier;
						// classifiers are only stored here because natives may come later in the
						// object.
						foreach (KeyValuePair<string, JToken> download in (JObject)value.Value)
						{
							if (download.Key == "artifact")
								foreach (KeyValuePair<string, JToken> artifact in (JObject)download.Value)
								{
									switch (artifact.Key)
									{
										case "path":
											LocalPath = (string)artifact.Value;
											break;
										case "url":
											Url = (string)artifact.Value;
											break;
									}
								}
							else if (download.Key == "classifiers")
							{
								downloads_classifier = (JObject)download.Value;
							}
						}
						break;
				}
			}

			// Resolved after the loop because the classifier key comes from Natives, which may be
			// read after downloads; finding a Windows classifier marks the entry for extraction.
			if (downloads_classifier != null && Natives.ContainsKey("windows"))
			{
				Extract = true;
				string match_file = Natives["windows"];
				foreach (KeyValuePair<string, JToken> row in downloads_classifier)
				{
					if (row.Key == match_file)
					{
						foreach (KeyValuePair<string, JToken> element in (JObject)row.Value)
						{
							switch (element.Key)
							{
								case "path":
									NativeLocalPath = (string)element.Value;
									break;
								case "url":
									NativeUrl = (string)element.Value;
									break;
							}
						}
					}
				}
			}
			// Runs last so that a matching adapter wins over anything the JSON set.
			OverwriteLibAdapters();
		}
		public bool HasNative()
		{
			return !string.IsNullOrEmpty(NativeLocalPath);
		}
		public bool IsOnlyNative()
		{
			// True for an entry marked for extraction without a separate native archive, in which
			// case the main jar itself is unpacked.
			return Extract && !HasNative();
		}

		public void OverwriteLibAdapters()
		{
			// Only the first adapter whose pattern matches Name applies; an Exclude adapter
			// disables the library but its Url and Path still override.
			LibsAdapters adapter = LibsAdapters.getMatch(Name);
			if (adapter != null)
			{
				if (adapter.Adapter_type == LibsAdapters.ELibsAdaptersType.Exclude)
					Active = false;
				if (adapter.Url != null)
					Url = adapter.Url;
				if (adapter.Path != null)
					LocalPath = adapter.Path;
			}
		}
		public string getFilename(bool native)
		{
			if (native && HasNative())
				return Path.GetFileName(NativeLocalPath);

			string filename = null;
			// Name needs at least three colon-separated parts or the indexing below throws. For
			// org.lwjgl:lwjgl-platform:2.9.4 with windows native natives-windows-${arch}, a 64-bit
			// process gets lwjgl-platform-2.9.4-natives-windows-64.jar.
			string[] libpath = Name.Split(new char[] { ':' }, 3);
			if (!Natives.ContainsKey("windows"))
				filename = string.Format("{0}-{1}.jar", libpath[1], libpath[2]);
			else
				filename = string.Format("{0}-{1}-{2}.jar", libpath[1], libpath[2], Natives["windows"]);
			return filename.Replace("${arch}", MCLib.Is64bit() ? "64" : "32");
		}
		public string getRelativeName(bool native)
		{
			if (native)
			{
				if (!string.IsNullOrEmpty(NativeLocalPath))
					return NativeLocalPath.Replace('/', Path.DirectorySeparatorChar);
			}
			else if (!string.IsNullOrEmpty(LocalPath))
				return LocalPath.Replace('/', Path.DirectorySeparatorChar);
			// Without an explicit path the group's dots become folders, e.g.
			// com.mojang:authlib:1.5.21 gives com\mojang\authlib\1.5.21\authlib-1.5.21.jar.
			string[] libpath = Name.Split(new char[] { ':' }, 3);
			return string.Format("{1}{0}{2}{0}{3}{0}{4}", Path.DirectorySeparatorChar, libpath[0].Replace('.', Path.DirectorySeparatorChar), libpath[1], libpath[2], getFilename(native));
		}
		public string getFullname(bool native)
		{
			return Path.Combine(MCLib.MinecraftPath, "libraries" + Path.DirectorySeparatorChar + getRelativeName(native));
		}
		public string getDirectory()
		{
			return Path.GetDirectoryName(getFullname(false));
		}
		public string getDirectoryExtract()
		{
			// Always built from the main jar's folder plus the native file name without extension;
			// ExtractZip and IsInstalled both rely on this same path.
			return Path.Combine(getDirectory(), Path.GetFileNameWithoutExtension(getFilename(true)));
		}

		public string getDownloadURL(bool native)
		{
			if (native)
			{
				if (!string.IsNullOrEmpty(NativeUrl))
					return NativeUrl;
			}
			else if (!string.IsNullOrEmpty(Url))
				return Url;
			// Without an explicit URL the relative path, with forward slashes, is appended to
			// MCConfig.URL_LIBRARIES.
			return MCConfig.URL_LIBRARIES + getRelativeName(native).Replace(Path.DirectorySeparatorChar, '/');
		}

		public override string ToString()
		{
			return Name;
		}

		public bool IsInstalled()
		{
			// An inactive library counts as installed, so it is never fetched; only the main jar
			// and the extract folder are checked, not the native file itself.
			if (!Active)
				return true;
			if (!new FileInfo(getFullname(false)).Exists)
				return false;
			if (Extract && !new DirectoryInfo(getDirectoryExtract()).Exists)
				return false;
			return true;
		}

		public bool IsRequired()
		{
			// Empty or missing Os and Natives mean no restriction; otherwise each must name
			// windows.
			return (
				(Os == null || Os.Count == 0 || Os.Contains("windows")) &&
				(Natives == null || Natives.Count == 0 || Natives.ContainsKey("windows")));
		}

		public bool Download()
		{
			// The native part is attempted only when the main download succeeds.
			return Download(false) && Download(true);
		}

		public bool Download(bool native)
		{
			if (native && !HasNative())
				return true;
			string url = getDownloadURL(native);
			string path = getFullname(native);
			var file_info = new FileInfo(path);
			// An existing file is kept as is, with no size or hash check; a missing one is
			// buffered whole in memory before being written.
			if (!file_info.Exists)
			{
				try
				{
					using (var webClient = new WebClient())
					{
						DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(path));
						if (!dir.Exists)
							dir.Create();
						byte[] data = webClient.DownloadData(url);
						using (var fileStream = file_info.OpenWrite())
						{
							fileStream.Write(data, 0, data.Length);
						}
					}
				}
				catch (Exception) { return false; }
			}
			// Unzips the native archive, or the main jar when the entry asks for extraction
			// without a classifier; a plain library just returns true.
			if (native || (Extract && !HasNative()))
				return ExtractZip(path);
			return true;
		}

		private bool ExtractZip(string filename)
		{
			string dir_path = getDirectoryExtract();
			var dir = new DirectoryInfo(dir_path);
			// An existing extract folder counts as done, which is why a failure deletes the
			// partial folder so the next call starts over.
			if (!dir.Exists)
			{
				try
				{
					dir.Create();
					using (ZipFile zip = ZipFile.Read(filename))
					{
						foreach (ZipEntry zipEntry in zip)
						{
							bool excluded = false;
							// Exclusions are plain prefixes of the entry name, e.g. META-INF/
							// skips every entry under that folder.
							foreach (var exclude in ExtractExclude)
								if (zipEntry.FileName.StartsWith(exclude))
								{
									excluded = true;
									break;
								}
							// Entries whose resolved path would land outside dir_path, such as
							// ../x.dll, are not extracted.
							if (!excluded && IsInsideDirectory(dir_path, zipEntry.FileName))
								zipEntry.Extract(dir_path);
						}
					}
				}
				catch (Exception)
				{
					dir.Delete(true);
					return false;
				}
			}
			return true;
		}

		private static bool IsInsideDirectory(string baseDir, string entryName)
		{
			string root = Path.GetFullPath(baseDir);
			// The trailing separator stops a sibling such as lib2 from passing the prefix test
			// against lib; case is ignored as in Windows paths.
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			string target = Path.GetFullPath(Path.Combine(root, entryName));
			return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
