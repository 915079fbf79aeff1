/*
 * Keeps one downloaded file in a folder under MCLib.MinecraftPath and judges whether it is current
 * by comparing its MD5 with the expected value. Update checks the disk, downloads when the hash
 * differs, then checks again. IsUpdated runs the same test once and caches the result.
 */
using System;
using System.IO;
using System.Net;
using Lantelix.DataManager;

namespace Launcher_vellelix.Resources
{
    public class Resources_copy : Resource
    {
        public string URL_RESOURCES { get; private set; }
        public string DIR_RESOURCES { get; private set; }
        public string FILE_RESOURCES { get; private set; }
        public string MD5 { get; private set; }

        protected bool? is_updated;

        public Resources_copy(string url, string dir, string md5)
        {
            this.URL_RESOURCES = url;
            this.DIR_RESOURCES = Path.Combine(MCLib.MinecraftPath, dir);
            // The file name is the last segment of the URL. A URL ending in 'pack.zip' with dir
            // 'mods' gives MinecraftPath\mods\pack.zip.
            this.FILE_RESOURCES = Path.Combine(DIR_RESOURCES, Path.GetFileName(URL_RESOURCES));
            this.MD5 = md5;
            is_updated = null;
        }

        override public bool IsUpdated
        {
            get
            {
                if (!is_updated.HasValue)
                {
                    // The file is hashed only on the first read. Later reads return the cached
                    // value until Update sets it to true or Resources_extract resets it.
                    is_updated = IsFileUpdated();
                }
                return (bool)is_updated;
            }
            protected set { this.is_updated = value; }
        }

        override public bool Update()
        {
            // Update always hashes the file on disk again instead of relying on the cached
            // IsUpdated.
            if (IsFileUpdated())
            {
                return true;
            }

            // A download that writes a file with a different MD5 reports false, and that file
            // stays on disk.
            if (!Download_File() || !IsFileUpdated())
            {
                return false;
            }

            IsUpdated = true;
            return true;
        }

        bool IsFileUpdated()
        {
            if (!new FileInfo(FILE_RESOURCES).Exists)
            {
                return false;
            }
            if (MCLib.ComputeMD5(FILE_RESOURCES) != MD5)
            {
                return false;
            }
            return true;
        }

        bool Download_File()
        {
            try
            {
                using (WebClient webb = new WebClient())
                {
                    byte[] data = webb.DownloadData(URL_RESOURCES);

                    if (data.Length == 0)
                    {
                        return false;
                    }

                    DataString content = new DataString(data);
                    // Any exception from the request or the write is caught below and reported as
                    // false.
                    content.EcrireFichier(FILE_RESOURCES);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

    }
}
