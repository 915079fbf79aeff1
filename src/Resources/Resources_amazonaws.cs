/*
 * Mirrors a bucket listing into a folder under MCLib.MinecraftPath. Update first fetches the XML
 * listing at URL_RESOURCES, up to three tries one second apart, and turns each Contents entry into
 * a ResourceFile. Each file is then checked against its size, modification date and ETag, and
 * downloaded again when any check fails. The listing is kept in ListFile, so later Update calls
 * skip fetching it again. Setting dispose through Dispose stops the file loop between two files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Lantelix.DataManager;

namespace Launcher_vellelix.Resources
{
    public class Resources_amazonaws : Resource
    {
        public string URL_RESOURCES { get; private set; }
        public string DIR_RESOURCES { get; private set; }

        /// <summary>
        /// Obtenir les resources spécifiques à l'amazonaws
        /// </summary>
        public List<ResourceFile> ListFile = new List<ResourceFile>();

        /// <summary>
        /// The base constructor assigns IsUpdated = false through this override, so the field
        /// starts as false rather than null. Only a successful Update sets it to true.
        /// </summary>
        protected bool? is_updated;

        public override bool IsUpdated { get { return (bool)is_updated; } protected set { this.is_updated = value; } }

        public Resources_amazonaws(string url, string dir)
        {
            URL_RESOURCES = url;
            DIR_RESOURCES = dir;
        }

        public override bool Update()
        {
            // téléchargemet de la liste des models
            if (!Download_List())
            {
                // The list load is tried up to three times with a one second pause between tries.
                // Once ListFile is filled, Download_List returns true at once.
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

            // IsUpdated is left unchanged when any file still fails after its retries.
            if (!Update_Files())
            {
                return false;
            }

            IsUpdated = true;
            return IsUpdated;
        }
        bool Update_Files()
        {
            bool isupdate = true;
            // A file that fails all three attempts marks the batch as failed, but the loop goes on
            // with the remaining files, so one bad file does not block the others.
            foreach (ResourceFile rf in ListFile)
            {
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

        bool Download_List()
        {
            // A filled list is reused as is, so the remote listing is read once per instance; an
            // empty result is fetched again on the next call.
            if (ListFile.Count > 0)
            {
                return true;
            }

            try
            {
                using (WebClient webb = new WebClient())
                {
                    byte[] data = webb.DownloadData(URL_RESOURCES);

                    if (data.Length == 0)
                    {
                        return false;
                    }

                    DataString xml = new DataString(data);
                    XmlDocument xmlDoc = new XmlDocument();
                    // The bytes become text through DataString.StringASCIIBin before XML parsing.
                    // Any download or parse error lands in the catch, which returns false.
                    xmlDoc.LoadXml(xml.StringASCIIBin);

                    foreach (XmlNode root_node in xmlDoc.ChildNodes)
                    {
                        if (root_node.Name == "ListBucketResult")
                        {
                            foreach (XmlNode node in root_node.ChildNodes)
                            {
                                if (node.Name == "Contents")
                                {
                                    ResourceFile rf = new ResourceFile(node, this);
                                    // Keys ending in '/' are folder markers with no content and
                                    // are skipped. Entries whose local path resolves outside
                                    // MinecraftPath + DIR_RESOURCES are dropped as well.
                                    if (!rf.Key.EndsWith("/") && IsInsideFolder(rf.getLocalFullName(), MCLib.MinecraftPath + DIR_RESOURCES))
                                    {
                                        ListFile.Add(rf);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            // An empty or unmatched listing counts as a failure, so Update retries it.
            return ListFile.Count > 0;
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether one starts with the other, ignoring
        /// case. The added trailing separator keeps 'C:\g\res' from matching 'C:\g\resources\x'. An
        /// empty folder means the current directory, and any path exception gives false.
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
        /// One Contents entry. Its Key is both the download path below URL_RESOURCES and the
        /// relative local path below DIR_RESOURCES.
        /// </summary>
        public class ResourceFile
        {
            Resources_amazonaws parent;
            public string Key { get; private set; }
            public DateTime LastModified { get; private set; }
            public string ETag { get; private set; }
            public int Size { get; private set; }

            static string MinecraftFolder = MCLib.MinecraftPath;

            public ResourceFile(XmlNode node, Resources_amazonaws parent)
            {
                this.parent = parent;
                foreach (XmlNode sub in node.ChildNodes)
                {
                    switch (sub.Name)
                    {
                        case "Key":
                            this.Key = sub.InnerText;
                            break;

                        case "LastModified":
                            // DateTime.Parse uses the current culture. A date that cannot be
                            // parsed throws out of the constructor, and Download_List then returns
                            // false.
                            this.LastModified = DateTime.Parse(sub.InnerText);
                            break;

                        case "ETag":
                            // The surrounding quotes are stripped so the ETag can be compared
                            // directly with the string from MCLib.ComputeMD5.
                            this.ETag = sub.InnerText.Trim(new char[] { '"' });
                            break;

                        case "Size":
                            this.Size = int.Parse(sub.InnerText);
                            break;
                    }
                }
            }

            public string getLocalFullName()
            {
                // Slashes become backslashes and no separator is inserted, so DIR_RESOURCES must
                // end with one. For example, key 'a/b.png' with DIR_RESOURCES 'res\' gives
                // MinecraftFolder + 'res\a\b.png'.
                return MinecraftFolder + parent.DIR_RESOURCES + Key.Replace('/', '\\');
            }
            public string getDownloadURL()
            {
                return parent.URL_RESOURCES + Key;
            }

            // Test la mise a jour
            public bool isUpdated()
            {
                FileInfo file = new FileInfo(getLocalFullName());
                if (!file.Exists)
                {
                    //Not Exist
                    return false;
                }
                if (file.Length != Size)
                {
                    // Bad Size
                    return false;
                }
                // A local file older than the listing's LastModified counts as stale even when its
                // size matches.
                if (file.LastWriteTime < LastModified)
                {
                    // Update Date
                    return false;
                }
                // Hashing reads the whole file, so it comes last, after the cheaper existence,
                // size and date checks.
                if (getMD5() != ETag)
                {
                    // Conflict ETag
                    return false;
                }
                return true;
            }
            // Get Eta
            string getMD5()
            {
                return MCLib.ComputeMD5(getLocalFullName());
            }
            // Mise a jour
            public bool Update()
            {
                // Skips the download when the local copy already passes every check.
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
                }
                // Re-checks the written file. A download that does not match Size, the date or the
                // ETag reports false, and Update_Files retries it.
                return isUpdated();
            }
        }
    }
}
