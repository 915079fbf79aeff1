/*
 * Keeps an asset index and its hashed object files up to date. The index JSON is read from
 * MCLib.MinecraftPath + DIR_JSON; when that file is absent it is downloaded from URL_RESOURCES and
 * saved there first. Each entry under 'objects' becomes a ResourceFile stored by its hash under
 * DIR_RESOURCES. Update loads that list (three tries), downloads missing or wrong-sized objects
 * and, when the index is flagged 'virtual', copies each object into a folder named after the index
 * under its original name. Instances are shared per index through getResource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Lantelix.DataManager;

namespace Launcher_vellelix.Resources
{
    /// <summary>
    /// Liste des assets.
    /// </summary>
    public class Resources_assets_index : Resource
    {
        // Url : https://s3.amazonaws.com/Minecraft.Download/indexes/<1.7.3.json>
        public string URL_RESOURCES { get; private set; } // lien du json qd itn'existe pas, on le télécharge
        // Rep : %appdata%/.minecraft/assets/indexes/<1.7.3.json>
        public string DIR_JSON { get; private set; }// chemin du json local
        // Rep : %appdata%/.minecraft/assets/objects/
        public string DIR_RESOURCES { get; private set; } // repertoire des resources

        /// <summary>
        /// Indique que la liste des assets doit être virtualisée.
        /// </summary>
        public bool IsVirtual { get; private set; } // variable pour virtualisation

        /// <summary>
        /// Becomes true once a full virtualization pass has succeeded; later Update calls then skip
        /// the copying.
        /// </summary>
        bool is_virtualized;

        /// <summary>
        /// Obtenir les resources spécifiques à cette lsite d'assets
        /// </summary>
        public List<ResourceFile> ListFile = new List<ResourceFile>();

        /// <summary>
        /// Null until the first read of IsUpdated or until Update finishes; after that the getter
        /// returns the cached result.
        /// </summary>
        protected bool? is_updated;
        public override bool IsUpdated
        {
            get
            {
                if (!is_updated.HasValue)
                {
                    // Reading IsUpdated can load the index, possibly over the network, and check
                    // every object file. A failed load returns false without caching, so the next
                    // read tries again.
                    if (!Download_List())
                    {
                        return false;
                    }
                    is_updated = IsUpdate();
                }

                return (bool)is_updated;
            }
            protected set { this.is_updated = value; }
        }

        /// <summary>
        /// Instances are cached in ResList keyed by index only. A second call with the same index
        /// returns the first instance and ignores the url and dir passed in.
        /// </summary>
        public static Resources_assets_index getResource(string url, string dir, string index)
        {
            if (ResList.ContainsKey(index))
            {
                return ResList[index];
            }
            else
            {
                Resources_assets_index R = new Resources_assets_index(url, dir, index);
                ResList[index] = R;
                return R;
            }
        }

        private Resources_assets_index(string url, string dir, string index)
        {
            URL_RESOURCES = url;
            DIR_JSON = index;
            DIR_RESOURCES = dir;
            // The base constructor already set this to false through the override. Resetting it to
            // null makes the first IsUpdated read do a real check.
            is_updated = null;
        }

        /// <summary>
        /// Test la mise a jour des fichiers 
        /// </summary>
        /// <returns></returns>
        bool IsUpdate()
        {
            // Auncune ressources
            if (ListFile.Count == 0)
            {
                // An empty list counts as not updated.
                return false;
            }

            // Dès qu'une ressource n'est pas a jour, je stop de suite.
            foreach (ResourceFile rf in ListFile)
            {
                if (!rf.isUpdated())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mise a jour des fichiers
        /// </summary>
        /// <returns> isUpdated() </returns>
        // retourne true si isupdate, false sinon
        public override bool Update()
        {
            // téléchargement du Json et récupération du lien de téléchargement
            if (!Download_List())
            {
                Thread.Sleep(1000);
                if (!Download_List())
                {
                    Thread.Sleep(1000);
                    if (!Download_List())
                    {
                        return false;
                    }
                }
            }

            // mise a jour des ressources restantes
            if (!Update_Files())
            {
                return false;
            }

            // Virtualisation    
            if (IsVirtual)
            {
                // Copying runs only after every object has passed its download, so the copies come
                // from files of the right length.
                Virtualize();
            }

            IsUpdated = true;
            return IsUpdated;
        }


        private bool Virtualize()
        {
            // After one fully successful pass, later calls return true without touching the disk.
            if (is_virtualized)
            {
                return true;
            }
            bool success = true;
            foreach (ResourceFile rf in ListFile)
            {
                // Disposal stops the pass and leaves is_virtualized false, so the next call starts
                // again from the first file.
                if (dispose)
                {
                    return false;
                }
                if (!rf.Virtualize())
                {
                    success = false;
                }
            }
            if (success)
            {
                is_virtualized = true;
            }
            return success;
        }

        /// <summary>
        /// Met a jour les fichiers manquant
        /// </summary>
        bool Update_Files()
        {
            bool isupdate = true;
            // Each object gets up to three attempts, one second apart. An object that still fails
            // marks the batch as failed without stopping the others.
            for (int i = 0; i < ListFile.Count; i++)
            {
                ResourceFile rf = ListFile[i];
                if (dispose)
                {
                    return false;
                }
                if (!rf.Update())
                {
                    Thread.Sleep(1000);
                    if (!rf.Update())
                    {
                        Thread.Sleep(1000);
                        if (!rf.Update())
                        {
                            isupdate = false;
                        }
                    }
                }
            }
            return isupdate;
        }

        /// <summary>
        /// Récupère l'index
        /// </summary>
        /// <returns></returns>
        string getIndexFullname()
        {
            // Rep : %appdata%/.minecraft/assets/indexes/<1.7.3.json>
            return MCLib.MinecraftPath + DIR_JSON;
        }

        /// <summary>Obtenir la liste des assets</summary>
        /// <returns>Booléen</returns>
        bool Download_List()
        {
            // The list is built once per instance. A filled ListFile is reused, which also keeps
            // the IsVirtual value from the first load.
            if (ListFile.Count > 0)
            {
                return true;
            }

            // Reset before parsing, so a failed load leaves IsVirtual false.
            IsVirtual = false;

            try
            {
                DataString result;
                FileInfo file_index = new FileInfo(getIndexFullname());
                // The index is downloaded only when no local copy exists. An existing file is
                // always used as is, even if it differs from the remote one.
                if (!file_index.Exists)
                {
                    using (WebClient webb = new WebClient())
                    {
                        byte[] data = webb.DownloadData(URL_RESOURCES);

                        if (data.Length == 0)
                        {
                            return false;
                        }

                        result = new DataString(data);
                        // sauvegarde d'index de resources
                        result.EcrireFichier(file_index.FullName);
                    }
                }
                else
                {
                    result = DataString.LireFichierS(file_index.FullName);
                }

                JObject json = JObject.Parse(result.StringASCIIBin);
                // A missing 'virtual' key means false; a present one is cast to bool.
                IsVirtual = (json["virtual"] != null && (bool)json["virtual"]);

                // Each property of 'objects' maps a name to an object holding hash and size. A
                // missing 'objects' key or a malformed entry sends control to the catch, and the
                // method returns false.
                foreach (JToken tok in json["objects"])
                {
                    JProperty jp = (JProperty)tok;
                    ResourceFile rf = new ResourceFile(jp.Name, (JObject)jp.Value, this);
                    // Objects whose path would resolve outside the object folder are left out.
                    if (IsInsideFolder(rf.getLocalFullName(), MCLib.MinecraftPath + DIR_RESOURCES))
                    {
                        ListFile.Add(rf);
                    }
                }
            }
            catch (Exception)
            {
                // en cas d'erreur, on retourne false
                return false;
            }
            return ListFile.Count > 0;
        }

        /// <summary>
        /// Process-wide cache used by getResource; entries are never removed.
        /// </summary>
        static Dictionary<string, Resources_assets_index> ResList = new Dictionary<string, Resources_assets_index>();

        /// <summary>
        /// Same containment test as in Resources_amazonaws: both paths are made full, a separator
        /// is added to the root, the prefix is compared ignoring case, and any path error gives
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One asset object. Name is its logical path from the index, and Hash decides both where
        /// it is stored and where it is downloaded from.
        /// </summary>
        public class ResourceFile
        {
            Resources_assets_index parent;
            public string Name { get; private set; }
            public string Hash { get; private set; }
            public int Size { get; private set; }

            static string MinecraftFolder = MCLib.MinecraftPath;

            public ResourceFile(string name, JObject node, Resources_assets_index parent)
            {
                this.parent = parent;
                this.Name = name;
                this.Hash = (string)node["hash"];
                // The size is parsed from its text form. A missing hash or size throws and ends
                // Download_List with false.
                this.Size = int.Parse((string)node["size"]);
            }

            // Je recupere le chemin complet de mon fichier actuel "Objet"
            public string getLocalFullName()
            {
                // %appdata%
                // DIR_JSON = /.minecraft/assets/objets/
                // Hash.Substring = /dd [0;2]
                // \\ séparateur du système
                // Hash = ddbe626f88c3df2c446c22539f45f2f9a4775f0d

                return MinecraftFolder + parent.DIR_RESOURCES + Hash.Substring(0, 2) + Path.DirectorySeparatorChar + Hash;
            }
            // Je recupere le lien de téléchargement
            public string getDownloadURL()
            {
                // http://resources.download.minecraft.net/
                return MCConfig.URL_RESOURCES + Hash.Substring(0, 2) + "/" + Hash;
            }

            // Test la mise a jour de mon fichier
            public bool isUpdated()
            {
                // Checks only that the file exists and has exactly Size bytes; the content is not
                // hashed.
                FileInfo file = new FileInfo(getLocalFullName());
                if (!file.Exists)
                {
                    return false;
                }
                if (file.Length != Size)
                {
                    return false;
                }
                return true;
            }
            // Calcul du MD5
            string getMD5()
            {
                return MCLib.ComputeMD5(getLocalFullName());
            }

            /// <summary>
            /// Mise a jour de mon fichier "Objet"
            /// </summary>
            /// <returns>bool</returns>
            public bool Update()
            {
                // Already present with the right length, so no download is needed.
                if (isUpdated())
                {
                    return true;
                }

                // Local
                string file = getLocalFullName();

                // Distant
                string file_url = getDownloadURL();

                using (WebClient webb = new WebClient())
                {
                    try
                    {
                        byte[] data = webb.DownloadData(file_url);

                        if (data.Length == 0)
                        {
                            return false;
                        }

                        DataString content = new DataString(data);
                        content.EcrireFichier(file);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    finally
                    {
                        // Runs after a successful write, after the empty-data return and after an
                        // exception alike. A written file of the wrong length is deleted, so the
                        // next attempt starts from nothing.
                        FileInfo test = new FileInfo(file);
                        if (test.Exists)
                        {
                            if (test.Length != Size)
                            {
                                test.Delete();
                            }
                        }
                    }
                }
                // The final result comes from the same existence and length test.
                return isUpdated();
            }

            /// <summary>
            /// Copies the object to MCLib.MinecraftAssetsVirtualPath + index name + Name. With
            /// URL_RESOURCES ending in 'legacy.json' and Name 'sounds/a.ogg', the copy goes to the
            /// virtual path + 'legacy\sounds\a.ogg'.
            /// </summary>
            public bool Virtualize()
            {
                //Rep : %appdata%\.minecraft\assets\objects\e5\e5d10330a96b4bc7407f5cce2e90bf1b319dd97d
                string nom_folder = MCLib.MinecraftAssetsVirtualPath;

                // URL : https://s3.amazonaws.com/Minecraft.Download/indexes/pre-1.6.json
                // Rep : pre-1.6
                string version_folder = Path.GetFileNameWithoutExtension(parent.URL_RESOURCES);

                // Rep : .minecraft\assets\virtual\pre-1.6
                string dir_vir = nom_folder + version_folder + Path.DirectorySeparatorChar;

                // J'ai mon fichier mis a jour, je peux le copier
                // Local
                string file = getLocalFullName();

                // Distant
                //Nom : fonts/minecraft.png
                string file_url = dir_vir + Name.Replace('/', Path.DirectorySeparatorChar);
                // A Name that would resolve outside the virtual folder is refused and counts as a
                // failed copy.
                if (!IsInsideFolder(file_url, dir_vir))
                {
                    return false;
                }

                FileInfo fichier_o = new FileInfo(file);
                FileInfo fichier_d = new FileInfo(file_url);


                //Nom : fonts/minecraft.png
                DirectoryInfo dir_info = new DirectoryInfo(Path.GetDirectoryName(file_url));

                // Copies only when the source exists and the target does not. An existing target
                // is never overwritten, and a missing source still returns true.
                if (fichier_o.Exists && !fichier_d.Exists)
                {
                    try
                    {
                        if (!dir_info.Exists)
                        {
                            // Folders taken from Name, such as 'sounds', are created first because
                            // CopyTo does not create them.
                            dir_info.Create();
                        }
                        fichier_o.CopyTo(file_url);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
