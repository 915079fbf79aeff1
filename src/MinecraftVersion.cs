using System;
using System.Net;
using System.IO;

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
        /// Vérifier si la version est déja installée
        /// </summary>
        /// <returns>true Si la version est déja installée</returns>
        public bool IsInstalled()
        {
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
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(binPath) ? "." : binPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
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
            if (IsInstalled())
            {
                return;
            }

            using (WebClient WebC = new WebClient())
            {
                string path = GetJarPath();
                if (path == null)
                {
                    throw new IOException("Invalid jar file name: " + Jar);
                }
                byte[] bin = WebC.DownloadData(Link);
                FileInfo info = new FileInfo(path);
                using (FileStream file = info.OpenWrite())
                {
                    file.Write(bin, 0, bin.Length);
                }
            }
        }
    }
}
