/*
 * Holds one server's listing data, reference, name, version, address and port, with its live
 * status, which the periodic ping updates through setStateOnline and setStateOffline. State is
 * null until the first result, then true or false; SlotUsed and SlotMax stay -1 until a ping reply
 * is parsed.
 */
using System;

namespace Launcher_vellelix
{
    /// <summary>
    /// Class Server
    /// Contient les informations d'un serveur en particulier
    /// </summary>
    public class Server
    {
        public string Ref { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string IP { get; private set; }
        public int Port { get; private set; }
        public MinecraftVersion VersionInfos { get; set; }
        public Nullable<bool> State { get; set; }
        public int Ping { get; set; }
        public int SlotUsed { get; set; }
        public int SlotMax { get; set; }
        public string RealVersion { get; set; }
        private const int MAX_ERROR = 3;
        /// <summary>
        /// Counts consecutive failed checks; setStateOnline resets it to zero.
        /// </summary>
        private int error_counter = 0;

        /// <summary>
        /// Constructeur d'un objet Server
        /// </summary>
        /// <param name="ref_">Reférence du serveur</param>
        /// <param name="name">Nom du serveur</param>
        /// <param name="version">Version de minecraft pour le serveur</param>
        /// <param name="ip">IP ou Hote du serveur</param>
        /// <param name="port">Port du serveur</param>
        public Server(string ref_, string name, string version, string ip, int port)
        {
            Ref = ref_;
            Name = name;
            Version = version;
            IP = ip;
            Port = port;
            State = null;
            Ping = 0;
            SlotUsed = -1;
            SlotMax = -1;
            RealVersion = null;
        }

        /// <summary>
        /// Vérifie si le serveur est mis à jour
        /// </summary>
        /// <returns>true si à jour sinon false</returns>
        public bool IsUpdate()
        {
            // True only when a version has been linked and its jar is installed.
            if (VersionInfos == null) return false;
            return VersionInfos.IsInstalled();
        }

        /// <summary>
        /// Mets le serveurs comme étant éteind (Au bout de 3 test, historique d'erreurs)
        /// </summary>
        public void setStateOffline()
        {
            // A mettre en Offline
            if (error_counter >= MAX_ERROR)
            {
                // With MAX_ERROR at 3, the first three failures in a row only raise the counter to
                // 1, 2 and 3; the fourth marks the server offline with ping -1 and no players, and
                // every later failure repeats that.
                State = false;
                Ping = -1;
                SlotUsed = 0;
            }
            else // Un retest avant de mettre le serveur en offline
            {
                error_counter++;
            }
        }

        /// <summary>
        /// Mets le serveurs comme étant allumé
        /// </summary>
        public void setStateOnline()
        {
            State = true;
            error_counter = 0;
        }
    }
}
