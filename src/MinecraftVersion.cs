/*
 * Describes one game version in three forms: bare values from the server listing, an element of an
 * XML listing read through getParam, or a local folder holding a JSON description and a jar. For
 * listed versions the jar lives in the shared bin folder, located by GetJarPath, which rejects
 * names that would leave that folder; IsInstalled and Download both rely on it. Local versions
 * check their own folder instead, and Download fills in their required libraries and asset index,
 * after which getArguments builds the full Java command line from the JSON's main class, classpath
 * and argument template. Download swallows failures, so IsInstalled tells whether it worked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Launcher_vellelix.Launcher;
using Launcher_vellelix.Resources;
using Launcher_vellelix.Version;
using Newtonsoft.Json.Linq;

namespace Launcher_vellelix
{
    /// <summary>
    /// Class MinecraftVersion
    /// Créer une version de minecraft
    /// </summary>
    public class MinecraftVersion
    {
        /// <summary>
        /// Release de minecraft
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// Fichier jar pour cette version
        /// </summary>
        public string Jar { get; private set; }
        /// <summary>
        /// Lien de téléchargement de cette version
        /// </summary>
        public string Link { get; private set; }
        /// <summary>
        /// Indique si cette version dois être installé (Au cas où on en a plus besoin au niveau des serveurs)
        /// </summary>
        public bool IsUsed { get; set; }
        /// <summary>
        /// Version du launcher nécessaire pour cette version (0 si aucune)
        /// </summary>
        public int LauncherVersion { get; private set; }
        /// <summary>
        /// Page de description de cette version
        /// </summary>
        public string URL { get; private set; }
        public DateTime? Date { get; private set; }
        public string Alias { get; private set; }
        /// <summary>
        /// La version a tous les attributs nécessaires du listing
        /// </summary>
        public bool IsValid
        {
            get { return Version != null && Jar != null && Link != null; }
        }
        /// <summary>
        /// Version installée en dehors du launcher (.minecraft/versions/nom/)
        /// </summary>
        public bool IsLocal { get; private set; }
        public bool IsDownloading { get; private set; }
        public string ID
        {
            // Falls back to the folder name for a local version whose JSON has no id, and is null
            // for a listed version without a version attribute.
            get { return Version ?? (folder == null ? null : folder.Name); }
        }
        /// <summary>
        /// Nom affiché de cette version
        /// </summary>
        public string VersionName
        {
            get { return version_name ?? ID; }
            set { version_name = value; }
        }

        private string version_name;
        private XmlNode node;
        private DirectoryInfo folder;
        private string type;
        private string main_class;
        private string minecraft_arguments;
        private string assets;
        /// <summary>
        /// Filled only by the local-folder constructor; stays empty for listed versions.
        /// </summary>
        private List<JsonLibInfos> libraries = new List<JsonLibInfos>();

        /// <summary>
        /// Constructeur d'une version minecraft
        /// </summary>
        /// <param name="version">Nom de la version de Minecraft</param>
        /// <param name="jar">Jar de cette version Minecraft</param>
        /// <param name="link">Lien de téléchargement</param>
        public MinecraftVersion(string version, string jar, string link)
        {
            Version = version;
            Jar = jar;
            Link = link;
            IsUsed = false;
        }

        /// <summary>
        /// Constructeur d'une version du listing (élément version ou snapshot)
        /// </summary>
        public MinecraftVersion(XmlNode node) : this(null, null, null)
        {
            this.node = node;
            Version = getParam("version");
            Jar = getParam("jar");
            Link = getParam("link");
            // Absent attributes give 0 or null; a present launcherversion or date that doesn't
            // parse throws out of the constructor, dates being read with the invariant culture.
            LauncherVersion = getParam("launcherversion") == null ? 0 : int.Parse(getParam("launcherversion"));
            URL = getParam("url");
            Date = getParam("date") == null ? (DateTime?)null : DateTime.Parse(getParam("date"), CultureInfo.InvariantCulture);
            Alias = getParam("alias");
        }

        /// <summary>
        /// Constructeur d'une version locale à partir de son dossier versions/nom/ et de son JSON
        /// </summary>
        public MinecraftVersion(DirectoryInfo folder) : this(null, folder.Name + ".jar", null)
        {
            // For a folder "versions/1.7.2" the JSON read is "versions/1.7.2/1.7.2.json" and Jar
            // is "1.7.2.jar"; a missing or malformed JSON file throws out of the constructor.
            this.folder = folder;
            IsLocal = true;
            JObject json = JObject.Parse(File.ReadAllText(getLocalPath(".json")));
            Version = (string)json["id"];
            type = (string)json["type"];
            main_class = (string)json["mainClass"];
            minecraft_arguments = (string)json["minecraftArguments"];
            // Versions without an "assets" entry use the "legacy" index, which names both the
            // download and the local index file.
            assets = (string)json["assets"] ?? "legacy";
            if (json["libraries"] != null)
            {
                foreach (JToken library in json["libraries"])
                {
                    libraries.Add(new JsonLibInfos((JObject)library));
                }
            }
        }

        /// <summary>
        /// Attribut de l'élément du listing, ou null
        /// </summary>
        public string getParam(string name)
        {
            XmlAttribute attribute = node == null ? null : node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        public override string ToString()
        {
            return VersionName;
        }

        private string getLocalPath(string extension)
        {
            return Path.Combine(folder.FullName, folder.Name + extension);
        }

        private Resources_assets_index getAssetsIndex()
        {
            // The index name replaces {INDEX} in the configured URL template; "legacy" also gives
            // the local file assets/indexes/legacy.json.
            return Resources_assets_index.getResource(MCConfig.URL_ASSETS_INDEXES.Replace("{INDEX}", assets), "assets/objects/", "assets/indexes/" + assets + ".json");
        }

        private IEnumerable<JsonLibInfos> getRequiredLibraries()
        {
            // Only libraries that report themselves required and are Active take part in
            // downloading, natives and classpath.
            return libraries.Where(library => library.IsRequired() && library.Active);
        }

        /// <summary>
        /// Ligne de commande java d'une version locale, telle que son JSON la décrit
        /// </summary>
        public string getArguments(UserLogin user, OptMemory memory, bool demo)
        {
            // Natives are the extraction folders of libraries marked Extract; the classpath is
            // every library that isn't natives-only plus this version's own jar last, both joined
            // with the platform path separator.
            string natives = string.Join(Path.PathSeparator.ToString(), getRequiredLibraries().Where(library => library.Extract).Select(library => library.getDirectoryExtract()).ToArray());
            string classpath = string.Join(Path.PathSeparator.ToString(), getRequiredLibraries().Where(library => !library.IsOnlyNative()).Select(library => library.getFullname(false)).Concat(new[] { getLocalPath(".jar") }).ToArray());
            // Each placeholder of the JSON's argument template maps to a value; a null value is
            // replaced by an empty string.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "${auth_player_name}", user.Username },
                { "${version_name}", ID },
                { "${game_directory}", MCLib.MinecraftPath },
                { "${assets_root}", MCLib.MinecraftAssetsPath },
                { "${game_assets}", getAssetsIndex().IsVirtual ? MCLib.MinecraftAssetsVirtualPath + assets : MCLib.MinecraftAssetsPath },
                { "${assets_index_name}", assets },
                { "${auth_uuid}", user.UserUniqueId },
                { "${auth_access_token}", user.AuthAccessToken },
                { "${auth_session}", user.SessionUserToken },
                { "${user_properties}", OptTwitch.EnableTwitch ? user.userProperties : "{}" },
                { "${user_type}", user.userTypeString },
                { "${version_type}", type },
            };
            // The template is split on spaces before substitution, so a value containing spaces,
            // such as a folder path, stays one argument once Quote wraps it; "--gameDir
            // ${game_directory}" yields --gameDir followed by the quoted game folder.
            string[] game_arguments = (minecraft_arguments ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string args = string.Format("-Xmx{0}M -Xms{0}M {1} -cp {2} {3} {4}",
                memory.Megabytes,
                Quote("-Djava.library.path=" + natives),
                Quote(classpath),
                main_class,
                string.Join(" ", game_arguments.Select(argument => Quote(values.Aggregate(argument, (current, value) => current.Replace(value.Key, value.Value ?? "")))).ToArray()));
            // Demo mode only appends --demo after all game arguments.
            return demo ? args + " --demo" : args;
        }

        /// <summary>
        /// Argument entre guillemets pour la ligne de commande de Windows, quand il le faut
        /// </summary>
        private static string Quote(string argument)
        {
            // Non-empty arguments without space, tab or quote pass unchanged; an empty one becomes
            // a pair of quotes so it still counts as an argument.
            if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            // Backslashes are doubled only where they precede a quote or the closing quote,
            // following the Windows argument-splitting rules: a"b becomes "a\"b" and C:\My Dir\
            // becomes "C:\My Dir\\".
            argument = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(argument, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Vérifier si la version est déja installée
        /// </summary>
        /// <returns>true Si la version est déja installée</returns>
        public bool IsInstalled()
        {
            if (IsLocal)
            {
                // A local version counts as installed when its JSON and jar are both in its
                // folder, whatever the state of its libraries and assets.
                return File.Exists(getLocalPath(".json")) && File.Exists(getLocalPath(".jar"));
            }
            string path = GetJarPath();
            if (path == null)
            {
                return false;
            }
            FileInfo info = new FileInfo(path);
            return info.Exists;
        }

        /// <summary>
        /// Chemin complet du jar, ou null s'il sort du dossier bin
        /// </summary>
        private string GetJarPath()
        {
            if (string.IsNullOrEmpty(Jar))
            {
                return null;
            }
            string binPath = MCLib.MinecraftBinPath;
            // An empty or null bin path falls back to the current directory; the trailing
            // separator makes the prefix test below match whole folder names only.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(binPath) ? "." : binPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // With bin folder C:\mc\bin\, "minecraft.jar" resolves to C:\mc\bin\minecraft.jar and
            // is accepted, while "..\other.jar" resolves to C:\mc\other.jar and gives null, as
            // does a rooted name or one resolving to the folder itself.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, binPath == null ? Jar : (binPath + Jar).Substring(binPath.Length)));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length == basePath.Length)
            {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// Télécharger cette version de minecraft
        /// </summary>
        public void Download()
        {
            // A listed version already on disk is skipped, but a local one always rechecks its
            // libraries and asset index.
            if (!IsLocal && IsInstalled())
            {
                return;
            }

            IsDownloading = true;
            try
            {
                // The return inside try still runs the finally block, so IsDownloading is reset on
                // every path.
                if (IsLocal)
                {
                    // Une version locale installe ce qui lui manque pour démarrer
                    foreach (JsonLibInfos library in getRequiredLibraries())
                    {
                        if (!library.IsInstalled())
                        {
                            library.Download();
                        }
                    }
                    getAssetsIndex().Update();
                    return;
                }

                using (WebClient WebC = new WebClient())
                {
                    string path = GetJarPath();
                    if (path == null)
                    {
                        throw new IOException("Invalid jar file name: " + Jar);
                    }
                    // The whole jar is read into memory before its folder and file are created, so
                    // a failed transfer creates no file.
                    byte[] bin = WebC.DownloadData(Link);
                    FileInfo info = new FileInfo(path);
                    info.Directory.Create();
                    using (FileStream file = info.OpenWrite())
                    {
                        file.Write(bin, 0, bin.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Sans connexion, la version reste non installée
            }
            finally
            {
                IsDownloading = false;
            }
        }
    }
}
