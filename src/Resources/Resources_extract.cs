/*
 * Treats the downloaded file as a zip archive and unpacks it into DIR_RESOURCES once the base
 * class has ensured the archive's MD5 matches. Extraction runs on every successful Update,
 * overwriting existing files, even when the archive was already current.
 */
using Ionic.Zip;
using System;
using System.IO;

namespace Launcher_vellelix.Resources
{
    public class Resources_extract : Resources_copy
    {
        public Resources_extract(string url, string dir, string md5) : base(url, dir, md5)
        {

        }

        override public bool Update()
        {
            // Update zip file (Copy)
            if (!base.Update())
            {
                return false;
            }

            if (!ExtractZip())
            {
                return false;
            }

            return true;
        }

        bool ExtractZip()
        {
            DirectoryInfo dossier = new DirectoryInfo(DIR_RESOURCES);

            // Cas possible ou le client a accidentellement supprimé le repertoire
            if (!dossier.Exists)
            {
                // DirectoryInfo.Create does nothing when the folder already exists, so the second
                // call below is harmless.
                dossier.Create();
            }

            try
            {
                dossier.Create();

                using (ZipFile zip1 = ZipFile.Read(FILE_RESOURCES))
                {
                    foreach (ZipEntry zitem in zip1)
                    {
                        // mode overwrite
                        zitem.Extract(DIR_RESOURCES, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
            }
            catch (Exception)
            {
                // On any read or extract error the cached state is cleared and the archive
                // deleted, so the next Update downloads it again.
                IsUpdated = false;
                FileInfo fichier = new FileInfo(FILE_RESOURCES);
                if (fichier.Exists)
                {
                    fichier.Delete();
                }
                return false;
            }
            return true;
        }
    }
}
