/*
 * Loads the server and version catalogue, then keeps the servers' state fresh, all on background
 * threads. The constructor starts getVersionInfos, which fetches an XML document over HTTPS and
 * falls back to a cached copy when offline. From it, getVersionInfos builds libraries, adapters,
 * configs, servers, releases and snapshots, links each server to its version and scans the local
 * versions folder. It then raises OnCheckUpdateComplete, starts the CheckServersStates polling
 * loop, starts resource updates and installs the versions servers need. Download queues further
 * versions on a stack drained by a single worker thread. Dispose and the finalizer only set a flag
 * that the loops poll.
 */
using Launcher_vellelix.Resources;
using Lantelix.DataManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml;
using System.Windows;

namespace Launcher_vellelix.Version
{
    /// <summary>
    /// Gestion du listing des serveurs et des versions du client ainsi que la gestion de l'état des serveurs.
    /// </summary>
    public class Serveurs: IDisposable
    {
        /// <summary>
        /// Délégué pour transmission de l'évènement de la fin de la récupération des version serveurs
        /// </summary>
        /// <param name="server_update">Intance retournée de la classe serveurs</param>
        public delegate void EventCheckUpdateComplete(Serveurs server_update);
        /// <summary>
        /// Événement déclenché à la fin du téléchargement des versions du client
        /// </summary>
        public event EventCheckUpdateComplete OnCheckUpdateComplete;
        /// <summary>
        /// Délégué pour transmission de l'évènement de la fin de l'installation d'une version.
        /// </summary>
        /// <param name="server_version">Instance de la version du client</param>
        public delegate void EventVersionInstalled(MinecraftVersion server_version);
        /// <summary>
        /// Événement déclenché à la fin du téléchargement d'une version de minecraft utilisée par un serveur.
        /// </summary>
        public event EventVersionInstalled OnVersionInstalled;
        /// <summary>
        /// Délégué pour transmission de l'évènement de la fin d'un état d'un serveur
        /// </summary>
        /// <param name="server">Objet serveur disponible pour Minecraft</param>
        public delegate void EventCheckedState(Server server);
        /// <summary>
        /// Événement déclenché lorsque l'état du serveur a été vérifié
        /// </summary>
        public event EventCheckedState OnCheckedState;

        /// <summary>
        /// Nom de domaine pour l'accès au site de listing
        /// </summary>
        public const string DOMAIN = "game-listing.example";
        /// <summary>
        /// Protocole HTTP ou HTTPS pour l'accès au site de listing
        /// </summary>
        public const string HTTP = "https";
        /// <summary>
        /// Version du client pour faire la requête lors de la récupération des listes serveurs.
        /// </summary>
        string Version { get; set; }
        /// <summary>
        /// Numéro de version du launcher
        /// </summary>
        int Build { get; set; }
        /// <summary>
        /// Nom d'utilisateur en cours
        /// </summary>
        string Username { get; set; }
        /// <summary>
        /// Mettre en sommeille la gestion des états des serveurs (utilisé lorsque la fenêtre de jeu est maximisé).
        /// </summary>
        public bool Sleep { get; set; }

        /// <summary>
        /// Indique que le launcher utilise le mode offline.
        /// </summary>
        public bool IsOffline
        { 
            get
            {
                return is_offline;
            }
        }
        /// <summary>
        /// Stays null until a 'serveurs' element is parsed; the indexer and CheckServersStates both
        /// test for null.
        /// </summary>
        Dictionary<string, Server> server_list;
        /// <summary>
        /// Récupère la liste des serveurs
        /// </summary>
        public Dictionary<string, Server> ServerList
        {
            get
            {
                return server_list;
            }
        }

        /// <summary>
        /// Created at the start of getVersionInfos and keyed by the 'version' attribute of each
        /// valid version node.
        /// </summary>
        Dictionary<string, MinecraftVersion> version_list;
        /// <summary>
        /// Récupère la liste des versions de minecraft
        /// </summary>
        public Dictionary<string, MinecraftVersion> VersionList
        {
            get
            {
                return version_list;
            }
        }

        /// <summary>
        /// Keyed by MinecraftVersion.Version, unlike version_list, which uses the raw attribute.
        /// </summary>
        Dictionary<string, MinecraftVersion> snapshot_list;
        /// <summary>
        /// Récupère la liste des snapshots de minecraft
        /// </summary>
        public Dictionary<string, MinecraftVersion> SnapshotList
        {
            get
            {
                return snapshot_list;
            }
        }

        /// <summary>
        /// Built by getLocalVersions from the subfolders of MinecraftPath\versions, keyed by folder
        /// name.
        /// </summary>
        Dictionary<string, MinecraftVersion> local_list;
        /// <summary>
        /// Récupère la liste des versions de minecraft installées en locale en dehors du launcher
        /// </summary>
        public Dictionary<string, MinecraftVersion> LocalList
        {
            get
            {
                return local_list;
            }
        }
        /// <summary>
        /// Snapshot actuel à utiliser si aucune version n'a été définie
        /// </summary>
        public MinecraftVersion Snapshot { get; set; }
        /// <summary>
        /// Release actuel à utiliser si aucun version n'a été définie
        /// </summary>
        public MinecraftVersion Release { get; set; }
        /// <summary>
        /// Version par défaut
        /// </summary>
        public MinecraftVersion DefaultMinecraft { get; set; }
        /// <summary>
        /// Last in, first out: the most recently requested version is downloaded first.
        /// </summary>
        Stack<MinecraftVersion> download_list = new Stack<MinecraftVersion>();
        /// <summary>
        /// Pile de versions à télécharger
        /// </summary>
        public Stack<MinecraftVersion> DownloadList
        {
            get
            {
                return download_list;
            }
        }

        /// <summary>
        /// Résources à installer ou a mettre à jour
        /// </summary>
        Resources_loader resource_loader;
        /// <summary>
        /// Le client charge correctement les versions et serveurs
        /// </summary>
        bool is_version_checked;
        /// <summary>
        /// Le client charge correctement les versions et serveurs. 
        /// Attention à changer également le wait du handle EventWaitHandleVersionChecked de Mainwindow
        /// pour que l'update continue.
        /// </summary>
        public bool IsVersionChecked
        {
            // Set to true by getVersionInfos after parsing, even when parsing failed and the lists
            // are partial.
            get { return is_version_checked; }
            set { is_version_checked = value; }
        }
        /// <summary>
        /// Indique que le launcher utilise le mode offline.
        /// </summary>
        bool is_offline;
        /// <summary>
        /// Abonné du neccessaire pour arréter le processus.
        /// </summary>
        bool dispose;
        /// <summary>
        /// Indique que la récupération des versions est en cours.
        /// </summary>
        Thread DownloadVersionsThread;
        /// <summary>
        /// Indique que la récupération des versions est en cours.
        /// </summary>
        public bool isDownloading;

        /// <summary>
        /// Constructeur de la liste des serveurs.
        /// </summary>
        /// <param name="version">Version du jeu (informatif sur le site)</param>
        /// <param name="username">Nom d'utilisateur passé en paramètre.</param>
        public Serveurs(string version, int buildversion, string username)
        {
            Version = version;
            Build = buildversion;
            Username = username;
            Sleep = false;
            Snapshot = null;
            Release = null;

            // The catalogue loads off the calling thread, so the lists and IsVersionChecked are
            // not ready when the constructor returns.
            Thread download_thread = new Thread(new ThreadStart(getVersionInfos));
            download_thread.Priority = ThreadPriority.Lowest;
            download_thread.Name = "Check Server Version";
            download_thread.Start();

            MCConfig.Trace(this, "Starting Serveur Init");

            // Fallback version built from a jar name alone.
            DefaultMinecraft = new MinecraftVersion(null, "minecraft.jar", null);
        }
        ~Serveurs()
        {
            // The finalizer only raises dispose, which the polling loop reads in order to end.
            dispose = true;
        }
        /// <summary>
        /// Récupération des différentes versions fournies par le site
        /// </summary>
        void getVersionInfos()
        {
            MCConfig.Trace(this, "getVersionInfos()");

            // Both lists are created before any network call, so they exist, possibly empty, even
            // when loading fails.
            version_list = new Dictionary<string, MinecraftVersion>();
            snapshot_list = new Dictionary<string, MinecraftVersion>();

            try
            {

                #region XML

                // Filled either from the network or from MCLib.VersionListFilePath.
                string result = "";
                try
                {
                    // Récuperation du fichier XML distant
                    string urlinfo = String.Format("{0}://{1}/launcher/serveur.php?version={2}&buildversion={3}&username={4}", HTTP, DOMAIN, Version, Build, HttpUtility.UrlEncode(Username));
                    MCConfig.Trace(this, "- Downloading " + urlinfo);
                    // Any exception from the request switches to offline mode and reads the last
                    // cached XML. If that read also fails, the outer catch shows the error.
                    result = MCLib.httpGET(urlinfo);
                    // Online mode is set as soon as the request returns, before its content has
                    // been parsed.
                    is_offline = false;
                }
                catch (Exception)
                {
                    MCConfig.Trace(this, "- Error ==> Mode offline");
                    is_offline = true;
                    result = DataString.LireFichierS(MCLib.VersionListFilePath).StringASCIIBin;
                }

                XmlDocument xmlDoc = new XmlDocument();

                try
                {
                    // The online data must parse before it is cached, so a malformed response does
                    // not overwrite the cache.
                    xmlDoc.LoadXml(result);

                    if (!is_offline)
                    {
                        // Mise en cache
                        DataString xml = new DataString(result);
                        xml.EcrireFichier(MCLib.VersionListFilePath);
                    }
                }
                catch (Exception)
                {
                    // Si erreur de cache distant ou au chargement de la version local, on renvoi une erreur.
                    App.MsgBox(
                        "Avertissement :" + Environment.NewLine +
                        "La base de donnée des versions est corrompu," + Environment.NewLine +
                        "utilisation du cache local à la place.",
                        MessageBoxImage.Warning);
                    // Reached when either the online response or the cached file fails to parse. A
                    // second parse failure escapes to the outer catch.
                    result = DataString.LireFichierS(MCLib.VersionListFilePath).StringASCIIBin;
                    xmlDoc.LoadXml(result);
                }


                MCConfig.Trace(this, "- Parsing XML");

                XmlElement root = xmlDoc.DocumentElement;

                // Reset libadapters
                LibsAdapters.AllLibsAdapters.Clear();

                // Parse des libraries
                foreach (XmlNode node_sub in root.ChildNodes)
                {
                    // The first pass handles only libs, libsadapters and configs, so these are
                    // processed before any server or version node whatever their order in the
                    // document.
                    switch (node_sub.Name)
                    {
                        case "libs":

                            MCConfig.Trace(this, "- Parse Libraries");

                            // If several 'libs' elements appear, only the last one is kept.
                            this.resource_loader = new Resources_loader(node_sub);
                            break;

                        case "libsadapters":

                            MCConfig.Trace(this, "- Parse Libraries Adapters");

                            foreach (XmlNode node_row in node_sub.ChildNodes)
                            {
                                // The created object is not stored by this method; AllLibsAdapters
                                // is cleared just before the loop.
                                new LibsAdapters(node_row);
                            }
                            break;

                        case "configs":

                            MCConfig.Trace(this, "- Parse Configs");

                            MCConfig.Parse(node_sub);
                            break;
                    }
                }

                // Recherche des serveurs versions / snapshot
                foreach (XmlNode node_sub in root.ChildNodes)
                {
                    switch (node_sub.Name)
                    {
                        case "serveurs":

                            MCConfig.Trace(this, "- Parse Serveurs");

                            // A new dictionary is made for each 'serveurs' element, so a later
                            // such element replaces an earlier one.
                            server_list = new Dictionary<string, Server>(); // Serveurs

                            foreach (XmlNode node_row in node_sub.ChildNodes)
                            {

                                if (node_row.Name == "serveur")
                                {
                                    // The attributes ref, name, version, ip, port and
                                    // launcherversion are required. A missing one throws
                                    // NullReferenceException and a non-numeric port throws
                                    // FormatException, and either ends the whole parse in the
                                    // outer catch.
                                    string ref_serveur = node_row.Attributes["ref"].Value;
                                    string name = node_row.Attributes["name"].Value;
                                    string version = node_row.Attributes["version"].Value;
                                    string ip = node_row.Attributes["ip"].Value;
                                    int port = int.Parse(node_row.Attributes["port"].Value);
                                    // force defaults to false and enabled defaults to true when
                                    // the attribute is absent.
                                    bool force = node_row.Attributes["force"] != null ? bool.Parse(node_row.Attributes["force"].Value) : false;
                                    bool enabled = node_row.Attributes["enabled"] != null ? bool.Parse(node_row.Attributes["enabled"].Value) : true;
                                    
                                    Server serveur = new Server(ref_serveur, name, version, ip, port, force, enabled, int.Parse(node_row.Attributes["launcherversion"].Value));
                                    // A missing ping attribute passes null to APing.Instanciate.
                                    serveur.SendPing = APing.Instanciate(node_row.Attributes["ping"] != null ? node_row.Attributes["ping"].Value : null, this, serveur);
                                    // A repeated ref throws from Add and stops the parse.
                                    server_list.Add(node_row.Attributes["ref"].Value, serveur);
                                }

                            }
                            break;

                        case "versions":

                            MCConfig.Trace(this, "- Parse Versions");

                            foreach (XmlNode node_row in node_sub.ChildNodes)
                            {

                                if (node_row.Name == "version")
                                {
                                    MinecraftVersion mcv = new MinecraftVersion(node_row);
                                    // Versions that are not valid are dropped silently.
                                    if (mcv.IsValid)
                                    {
                                        version_list.Add(node_row.Attributes["version"].Value, mcv);
                                        // 'last' must exist on every valid version. When several
                                        // carry '1', the last one parsed becomes Release.
                                        if (node_row.Attributes["last"].Value == "1")
                                        {
                                            Release = mcv;
                                        }
                                    }
                                }

                            }
                            break;

                        case "snapshots":

                            MCConfig.Trace(this, "- Snapshot");

                            foreach (XmlNode node_row in node_sub.ChildNodes)
                            {

                                if (node_row.Name == "snapshot")
                                {
                                    MinecraftVersion mcv = new MinecraftVersion(node_row);
                                    if (mcv.IsValid)
                                    {
                                        // A duplicate snapshot version throws from Add.
                                        snapshot_list.Add(mcv.Version, mcv);
                                        if (node_row.Attributes["last"].Value == "1")
                                        {
                                            Snapshot = mcv;
                                        }
                                    }
                                }

                            }
                            break;
                    }
                }

                // Linker les serveurs aux versions


                MCConfig.Trace(this, "- Linking server <---> version");

                // Only release versions are linked, so a server whose version is a snapshot or
                // unknown keeps VersionInfos unset. IsUsed marks the versions that
                // InstallNewVersions will fetch.
                foreach (KeyValuePair<string, Server> kv in server_list)
                {
                    if (version_list.ContainsKey(kv.Value.Version))
                    {
                        MinecraftVersion mcv = version_list[kv.Value.Version];
                        kv.Value.VersionInfos = mcv;
                        mcv.IsUsed = true;
                    }
                }

                // End Xml
                #endregion

            }
            catch (Exception err)
            {
                // La liste reste vide ou partielle : on le signale
                App.MsgBox(
                    "Erreur :" + Environment.NewLine +
                    "La liste des serveurs et des versions n'a pas pu être chargée." + Environment.NewLine +
                    err.Message,
                    MessageBoxImage.Error);
            }
            // Get Local Versions
            getLocalVersions();

            // Set whether or not the catalogue loaded, so anything waiting on it is released
            // either way.
            is_version_checked = true;

            // Event
            if (OnCheckUpdateComplete != null)
            {
                // Handlers run on this background thread.
                OnCheckUpdateComplete(this);
            }

            // Condition Initiale (Snap)
            MCConfig.Trace(this, "Running Async : CheckServersStates()");

            // Polling starts only after the lists exist, on its own lowest-priority thread.
            Thread download_thread = new Thread(new ThreadStart(CheckServersStates));
            download_thread.Priority = ThreadPriority.Lowest;
            download_thread.Name = "Check Server State";
            download_thread.Start();
            
            if (resource_loader != null)
            {
                MCConfig.Trace(this, "Running Async : Update Resource");
                // Resources update asynchronously while the versions below install on this thread.
                resource_loader.UpdateAsync();
            }
            
            // Installation asynchrone ou simple de la Version utilisées par les serveurs
            InstallNewVersions();
        }

        void getLocalVersions()
        {
            MCConfig.Trace(this, "getLocalVersions()");

            // Rebuilt from scratch on each call.
            local_list = new Dictionary<string, MinecraftVersion>();

            DirectoryInfo folder_versions = new DirectoryInfo(Path.Combine(MCLib.MinecraftPath, "versions"));

            // A missing versions folder leaves the list empty.
            if (folder_versions.Exists)
                foreach (DirectoryInfo sub_folder in folder_versions.GetDirectories())
                {
                    try
                    {
                        MCConfig.Trace(this, "- Import : " + sub_folder.Name);

                        // A folder that cannot be read as a version is traced and skipped without
                        // affecting the others.
                        MinecraftVersion mcv = new MinecraftVersion(sub_folder);
                        local_list.Add(sub_folder.Name, mcv);
                    }
                    catch (Exception err)
                    {
                        MCConfig.Trace(this, "- Error : " + err.Message);
                    }
                }
        }

        /// <summary>
        /// Installation des nouvelles serveurs (version à jour) de manière asynchrone.
        /// </summary>
        void InstallNewVersions()
        {
            MCConfig.Trace(this, "InstallNewVersions()");

            // Prise en charge du launchversion (Force minecraft-api-tweaked, minecraft-no-cert ne fonctionne pas etc ...)
            foreach (KeyValuePair<string, MinecraftVersion> kv in version_list)
            {
                MinecraftVersion version = kv.Value;
                // Fetches only versions that a server uses, that are not yet installed, and whose
                // LauncherVersion is at most BUILD_VERSION. Downloads run one after another on the
                // calling thread.
                if (version.IsUsed && !version.IsInstalled() && MainWindow.BUILD_VERSION >= version.LauncherVersion)
                {
                    version.Download();

                    if (OnVersionInstalled != null)
                    {
                        OnVersionInstalled(version);
                    }
                }
            }

            InstallLastRelease();
        }
        /// <summary>
        /// Téléchargement asynchrone de la dernière version minecraft
        /// </summary>
        void InstallLastRelease()
        {
            MCConfig.Trace(this, "InstallLastRelease()");
            // Release is null when no version carried last='1'. The event below is still raised in
            // that case, with null.
            if (Release != null)
            {
                MCConfig.Trace(this, "- Downloading");
                Release.Download();
            }

            if (OnVersionInstalled != null)
            {
                MCConfig.Trace(this, "- Installed");
                OnVersionInstalled(Release);
            }
        }

        /// <summary>
        /// Boucle asynchrone pour la vérification périodique des serveurs disponible (5s).
        /// </summary>
        void CheckServersStates()
        {
            // Each cycle pings every server in dictionary order and raises OnCheckedState after
            // each one. It then waits 49 × 100 ms plus 100 ms, about 5 s, not counting ping time.
            // While Sleep is true only the 100 ms pause runs, so pinging resumes within about 0.1
            // s once Sleep is cleared.
            while (!dispose)
            {
                // Mettre en sommeil
                if (!Sleep)
                {
                    // Chargement des serveurs
                    if (server_list != null)
                    foreach (KeyValuePair<string, Server> kv in server_list)
                    {
                        Server serveur = kv.Value;

                        serveur.SendPing.PingServeur();

                        // Checked after the ping, so a disposal during a slow ping skips the event
                        // for that server.
                        if (dispose)
                            break;

                        // Event
                        if (OnCheckedState != null)
                        {
                            OnCheckedState(serveur);
                        }
                    }

                    // Attente de 5s avant de relancer
                    for (int i = 1; i < 50; i++)
                    {
                        // Leaves the wait early on disposal; the check at the end of the outer
                        // loop then ends it.
                        if (dispose)
                            break;
                        Thread.Sleep(100);
                    }
                }

                Thread.Sleep(100);

                if (dispose)
                    break;
            }
        }

        /// <summary>
        /// Queues a version and starts the worker if none is running. The worker drains the stack,
        /// so versions pushed while it runs are picked up in the same pass.
        /// </summary>
        public void Download(MinecraftVersion version)
        {
            MCConfig.Trace(this, "=> Download Push <" + version.ID + ">");

            // Dans la pile < on ajoute l'élément
            download_list.Push(version);

            // Si le Thread ( qui gère la pile ) n'a pas débuté,
            if (DownloadVersionsThread == null)
            {
                // On le démarre   
                DownloadVersionsThread = new Thread(new ThreadStart(DownloadVersionsAsync));
                DownloadVersionsThread.Priority = ThreadPriority.Lowest;
                DownloadVersionsThread.Name = "DownloadVersionsAsync";
                DownloadVersionsThread.Start();
            }
        }

        void DownloadVersionsAsync()
        {
            // True for the whole drain and false again once the stack is empty.
            isDownloading = true;

            // Tant que la pile contient des éléments
            while (download_list.Count > 0)
            {
                // On retire le dernier element (PULL) et on le téléchargement
                MinecraftVersion version = download_list.Pop();

                MCConfig.Trace(this, "=> Download Async <" + version.ID + ">");

                // Each download runs to completion before the next pop, and the event follows each
                // one.
                version.Download();

                // On envoi "Install"
                if (OnVersionInstalled != null)
                {
                    OnVersionInstalled(version);
                }
            }

            isDownloading = false;

            // Fin du traitement, on envoi "Install=null" pour relancer le MaJ en cas de changement (Fonctionnalité MaJ des ressources)
            if (OnVersionInstalled != null)
            {
                // A final null signals that the queue has been drained.
                OnVersionInstalled(null);
            }

            // On flush le handle
            DownloadVersionsThread = null;
        }

        /// <summary>
        /// Flush
        /// </summary>
        public void Dispose()
        {
            // Only raises the flag; the polling loop ends at its next check.
            dispose = true;
        }

        /// <summary>
        /// Returns null for an unknown reference or while the server list has not been loaded yet.
        /// </summary>
        public Server this[string reference]
        {
            get
            {
                if (server_list != null && server_list.ContainsKey(reference))
                {
                    return server_list[reference];
                }
                return null;
            }
        }
    }
}
