/*
 * Loads the server and version listing from the launcher service on a background thread the
 * constructor starts, sending the launcher version, build and URL-encoded user name. The XML reply
 * fills ServerList and the release list, keeps the snapshot marked last, and links each server to
 * its release, marking that release as used. The same thread then raises OnCheckUpdateComplete,
 * starts a second thread that pings every server in turn until Dispose or the finalizer sets the
 * dispose flag, and finally downloads missing used releases and the snapshot, raising
 * OnVersionInstalled for each. All events fire on these worker threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Xml;
using Tronics.DataManager;

namespace Launcher_vellelix
{
    /// <summary>
    /// Class Servers
    /// Gérer les différents serveurs
    /// </summary>
    public class Serveurs : System.IDisposable
    {
        public const string DOMAIN = "blocportail.example";
        public delegate void EventCheckUpdateComplete(Serveurs server_update);
        public delegate void EventCheckedState(Server server);
        public delegate void EventVersionInstalled(MinecraftVersion server_version);

        /// <summary>
        /// Keyed by each server's ref attribute; null until the listing's serveurs element is read,
        /// and replaced as a whole rather than merged.
        /// </summary>
        private Dictionary<string, Server> server_list = null;
        private string Version { get; set; }
        private int Build { get; set; }
        private string Username { get; set; }
        private Dictionary<string, MinecraftVersion> version_list = null;
        private bool is_version_checked = false;
        /// <summary>
        /// While true the ping thread skips its rounds and only wakes every 100 ms to check again.
        /// </summary>
        public bool Sleep { get; set; }
        public MinecraftVersion Snapshot { get; set; }
        public MinecraftVersion DefaultMinecraft { get; set; }

        /// <summary>
        /// Liste des serveurs disponibles sous forme de Array
        /// </summary>
        public Dictionary<string, Server> ServerList
        {
            get
            {
                return server_list;
            }
            set
            {
                server_list = value;
            }
        }

        /// <summary>
        /// Update des serveurs vérifiée
        /// </summary>
        public bool IsVersionChecked
        {
            get
            {
                return is_version_checked;
            }
            set
            {
                is_version_checked = value;
            }
        }

        /// <summary>
        /// Evenement lorsque la vérification est accomplie
        /// </summary>
        public event EventCheckUpdateComplete OnCheckUpdateComplete;
        /// <summary>
        /// Evenement lorsqu'une version est installé
        /// </summary>
        public event EventVersionInstalled OnVersionInstalled;
        /// <summary>
        /// Evenement lorsqu'un serveur est vérifié
        /// </summary>
        public event EventCheckedState OnCheckedState;

        /// <summary>
        /// Renvoi un serveur à partir de sa référence
        /// </summary>
        /// <param name="reference">Référence du serveur</param>
        /// <returns>Un serveur spécifique si la référence existe, ou null si la référence n'existe pas</returns>
        public Server this[string reference]
        {
            get
            {
                // An unknown reference, or a listing not yet loaded, gives null instead of
                // throwing.
                if (server_list != null && server_list.ContainsKey(reference)) return server_list[reference];
                return null;
            }
        }

        /// <summary>
        /// Créer une nouvelle instance de la classe Servers
        /// </summary>
        /// <param name="version">Version de minecraft</param>
        /// <param name="buildversion">Version de la build du launcher</param>
        /// <param name="username">Nom d'utilisateur</param>
        public Serveurs(string version, int buildversion, string username)
        {
            Version = version;
            Build = buildversion;
            Username = username;
            Sleep = false;
            Snapshot = null;

            Thread CheckVersion = new Thread(getVersionInfos);
            CheckVersion.Priority = ThreadPriority.Lowest;
            CheckVersion.Name = "Check Server Version";
            CheckVersion.Start();

            // This version is not in the release list, so InstallNewVersions never downloads it.
            DefaultMinecraft = new MinecraftVersion(null, "minecraft.jar", null);
        }

        ~Serveurs()
        {
            // Sets the same flag as Dispose.
            dispose = true;
        }

        /// <summary>
        /// Thread récupèrant les versions de minecraft et les serveurs
        /// </summary>
        private void getVersionInfos()
        {
            try
            {
                // Only the user name is URL-encoded; version and build are inserted as they are.
                string data = MCLib.httpGET(string.Format("http://{0}/launcher/serveur.php?version={1}&buildversion={2}&username={3}",
                    DOMAIN,
                    Version,
                    Build,
                    HttpUtility.UrlEncode(Username)
                    ));

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);
                var nodes = doc.DocumentElement;
                // Children of the root are matched by name: serveurs, versions and snapshots;
                // other elements are ignored, and a repeated serveurs or versions element replaces
                // the earlier list.
                foreach (XmlNode node in nodes)
                {

                    switch (node.Name)
                    {
                        // Liste des serveurs
                        case "serveurs":
                            server_list = new Dictionary<string, Server>();
                            foreach (XmlNode server in node.ChildNodes)
                            {
                                if (server.Name == "serveur")
                                {
                                    // A server missing ref, name, version, ip or port, a
                                    // non-numeric port, or a repeated ref throws, which abandons
                                    // the rest of the listing and reaches the message box below.
                                    server_list.Add(
                                        server.Attributes["ref"].Value,
                                        new Server(
                                            server.Attributes["ref"].Value,
                                            server.Attributes["name"].Value,
                                            server.Attributes["version"].Value,
                                            server.Attributes["ip"].Value,
                                            int.Parse(server.Attributes["port"].Value)
                                    ));
                                }
                            }
                            break;

                        // Liste des releases
                        case "versions":
                            version_list = new Dictionary<string, MinecraftVersion>();
                            foreach (XmlNode version in node.ChildNodes)
                            {
                                if (version.Name == "version")
                                {
                                    version_list.Add(
                                        version.Attributes["version"].Value,
                                        new MinecraftVersion(version.Attributes["version"].Value, version.Attributes["jar"].Value, version.Attributes["link"].Value));
                                }
                            }
                            break;

                        // Snapshots
                        case "snapshots":
                            foreach (XmlNode version in node.ChildNodes)
                            {
                                // Only the first snapshot with last="1" is kept; the inner break
                                // leaves the snapshot loop, the later one the switch.
                                if (version.Name == "snapshot" && version.Attributes["last"].Value == "1")
                                {
                                    Snapshot = new MinecraftVersion(
                                        version.Attributes["version"].Value,
                                        version.Attributes["jar"].Value,
                                        version.Attributes["link"].Value);
                                    break;
                                }
                            }
                            break;
                    }
                }

                // Affectation des infos des versions à chaque serveur
                foreach (KeyValuePair<string, Server> server in server_list)
                {
                    // Servers whose version is not among the listed releases keep a null
                    // VersionInfos, so IsUpdate reports them as not up to date.
                    if (version_list.ContainsKey(server.Value.Version))
                    {
                        MinecraftVersion ver = version_list[server.Value.Version];
                        server.Value.VersionInfos = ver;
                        ver.IsUsed = true;
                    }
                }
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

            // These steps run even after a failed load, so a listener may see a null or partial
            // ServerList.
            is_version_checked = true;
            if (OnCheckUpdateComplete != null) OnCheckUpdateComplete(this);

            Thread ServerState = new Thread(CheckServersStates);
            ServerState.Priority = ThreadPriority.Lowest;
            ServerState.Name = "Check Server State";
            ServerState.Start();

            // Downloads run on this thread after the ping thread has started, so pinging and
            // installing proceed side by side.
            InstallNewVersions();
        }

        /// <summary>
        /// Installer les nouvelles verions de minecraft si besoin
        /// </summary>
        private void InstallNewVersions()
        {
            if (version_list != null)
            {
                foreach (KeyValuePair<string, MinecraftVersion> ivResult in version_list)
                {
                    MinecraftVersion version = ivResult.Value;
                    // Only releases linked to a listed server and missing from disk are fetched;
                    // OnVersionInstalled follows Download whatever its outcome, and IsInstalled
                    // tells whether the jar arrived.
                    if (version.IsUsed && !version.IsInstalled())
                    {
                        version.Download();
                        if (OnVersionInstalled != null) OnVersionInstalled(version);
                    }
                }
            }

            if (Snapshot == null) return;

            // The snapshot always goes to Download, which returns at once if it is installed, and
            // the event is raised either way.
            Snapshot.Download();
            if (OnVersionInstalled != null) OnVersionInstalled(Snapshot);
        }

        bool dispose = false;

        /// <summary>
        /// Thread de vérification des serveurs
        /// </summary>
        private void CheckServersStates()
        {
            // Without a server list the ping thread ends at once and no state events are ever
            // raised.
            if (server_list == null) return;

            while (!dispose)
            {
                if (!Sleep)
                {
                    // Servers are pinged one at a time, each bounded by the three-second limit,
                    // and OnCheckedState follows every ping unless disposal began during it.
                    foreach (KeyValuePair<string, Server> result in server_list)
                    {
                        Server server = result.Value;
                        PingServeur(server);

                        if (dispose) break;
                        if (OnCheckedState != null) OnCheckedState(server);

                    }

                    // On laisse la place aux éventuelles demandes de données
                    for (int i = 1; i < 50; i++)
                    {
                        // 49 pauses of 100 ms plus the 100 ms below give about five seconds
                        // between rounds while still reacting to disposal within 100 ms.
                        if (dispose) break;
                        Thread.Sleep(100);
                    }
                }

                Thread.Sleep(100);
                if (dispose) return;
            }
        }

        /// <summary>
        /// Pinger un serveur pour voir son état
        /// </summary>
        /// <param name="server">Serveur à pinger</param>
        /// <returns>Le temps jusqu'à la réponse</returns>
        private int PingServeur(Server server)
        {

            // Attente maximale de 3s
            TimeSpan maxtime = new TimeSpan(0, 0, 3);
            TcpClient client = null;

            try
            {
                // Create a TCP/IP client socket.
                IPAddress adr = Dns.GetHostAddresses(server.IP)[0];
                IPEndPoint EP = new IPEndPoint(adr, server.Port);

                // The client uses the resolved address's family so IPv4 and IPv6 hosts both work;
                // only the first address DNS returns is tried.
                client = new TcpClient(adr.AddressFamily);

                client.ReceiveTimeout = (int)maxtime.TotalMilliseconds;
                client.SendTimeout = (int)maxtime.TotalMilliseconds;
                // Not connect with server yet
                IAsyncResult result;

                // The measured ping starts before connecting, so it covers connection, request and
                // reply together.
                DateTime start_connexion = DateTime.Now;
                // Start connetion
                result = client.BeginConnect(adr, server.Port, null, null);

                // get the connection wait handle
                WaitHandle waitHandle = result.AsyncWaitHandle;

                try
                {
                    // timeout after 3 seconds but wait in background for a connection to complete.
                    if (!result.AsyncWaitHandle.WaitOne(maxtime, false))
                    {
                        client.Close();
                        throw new TimeoutException();
                    }

                    // this line is needed to tell .NET that you are done trying to connect and clean up anything to do with BeginConnect()
                    client.EndConnect(result);
                }
                finally
                {
                    // close the wait handle
                    waitHandle.Close();
                }

                // Get a client stream for reading and writing. 
                NetworkStream stream = client.GetStream();

                // Send packet 254 = minecraft ping, suivi d'un octet 1
                DataString str = new DataString(new byte[] { 254, 1 });

                // Send the message to the connected TcpServer. 
                stream.Write(str.ByteArray, 0, str.Length);

                // Read response
                DataString received_data = new DataString();

                // The first target is 6 bytes; once more than 6 have arrived it is recomputed from
                // the reply's length field.
                int count_cmp = 6;

                byte[] buffer;
                int buffer_size;
                do
                {
                    // Réception de paquets
                    buffer = new byte[client.ReceiveBufferSize];
                    buffer_size = client.GetStream().Read(buffer, 0, client.ReceiveBufferSize);
                    received_data += new DataString(buffer).Cut(0, buffer_size);

                    // A reply must start with 0xff; the byte at index 2 is taken as the character
                    // count, so 20 there gives 20 * 2 + 2 + 1 = 43 bytes to wait for. Any other
                    // first byte ends the loop with whatever arrived.
                    if (received_data.Length > count_cmp)
                    {
                        // Données incromprehensibles
                        if (received_data[0] != 0xff) break;
                        // Nombre d'octets attendus : nombre de char de la réponse * 2 octets, + 2 (0xff, taille) + 1
                        count_cmp = (received_data[2] * 2) + 2 + 1;
                    }

                    // Reading stops at the expected byte count or three seconds after the
                    // connection began; a blocking Read can also throw when the three-second
                    // receive timeout expires.
                    Thread.Sleep(5);

                } while (received_data.Length < count_cmp && (DateTime.Now) - start_connexion < maxtime);

                DateTime end = DateTime.Now;
                TimeSpan done_timespan = end - start_connexion;
                int ping = (int)done_timespan.TotalMilliseconds;

                client.Close();

                // A round trip of three seconds or more counts as a failure even if data arrived.
                if (ping >= maxtime.TotalMilliseconds)
                {
                    server.setStateOffline();
                }
                else
                {
                    // Recevoir des données en retour ?
                    if (received_data.Length > 0)
                    {
                        // On peu indique le serveurs n'est pas en offline
                        server.State = true;

                        // Any non-empty reply within the limit marks the server online and resets
                        // its failure count, even if its content can't be parsed.
                        server.Ping = ping;
                        server.setStateOnline();

                        received_data = received_data + new DataString(new byte[] { 0x00 });   // Si terminé par exemple par 014c0000
                        received_data.ToCut(4); // Le premier 0x00 évite certaintes erreurs ! 

                        string resp = received_data.StringUnicode;

                        // Slots and version change only when the decoded text matches one of the
                        // two layouts in ParsePingParams; otherwise earlier values stay.
                        ParsePingParams(resp, server);
                    }
                    else server.setStateOffline();
                }
            }
            // Si serveur ferme mais accès à la machine par exemple
            catch (Exception)
            {
                // Refused connections, DNS failures, timeouts and read errors all count as one
                // failed check.
                if (client != null) client.Close();
                server.setStateOffline();
            }

            // This is -1 once the server is marked offline, otherwise the last successful ping, or
            // 0 before any.
            return server.Ping;
        }

        /// <summary>
        /// Extraire les infos de ping
        /// </summary>
        /// <param name="received_data">Buffer de réponse</param>
        /// <param name="server">Server Objet</param>
        /// <returns>true si tout est bon, false sinon</returns>
        private bool ParsePingParams(string received_data, Server server)
        {
            // The older reply is name§players§max: "Hub§5§20" gives 5 of 20 slots and RealVersion
            // "< 1.3".
            string pattern = @"(?<name>[^§]*)§(?<count>\d+)§(?<max>\d+)";
            Regex regex = new Regex(pattern);
            var match = regex.Match(received_data);

            // Not match ? Try new pattern
            if (!match.Success)
            {
                // The newer reply starts with §1 and separates protocol number, version, name,
                // players and max with zero characters; version 1.6.2, name Hub, 5 and 20 give 5
                // of 20 slots and RealVersion "1.6.2".
                pattern = @"§1\0(?<protocol>\d+)\0(?<version>[0-9.]+)\0(?<name>[^\0]*)\0(?<count>\d+)\0(?<max>\d+)";
                regex = new Regex(pattern);
                match = regex.Match(received_data);
            }

            if (match.Success)
            {
                string name = match.Groups["name"].Value;
                server.SlotUsed = int.Parse(match.Groups["count"].Value);
                server.SlotMax = int.Parse(match.Groups["max"].Value);
                // Only the newer layout has a version group, so its success tells the two apart.
                if (match.Groups["version"].Success)
                {
                    server.RealVersion = match.Groups["version"].Value;
                }
                else
                {
                    server.RealVersion = "< 1.3";
                }


                return true;
            }

            return false;
        }

        public void Dispose()
        {
            // Only raises the flag; the ping thread stops after its current ping or within about
            // 100 ms, and an install running on the listing thread is not interrupted.
            dispose = true;
        }
    }
}
