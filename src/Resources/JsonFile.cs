/*
 * Reads a JSON file descriptor into an id, a checksum, a URL and a size. It also builds a local
 * file name from the URL, with the SHA-1 optionally placed before the extension.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace Launcher_vellelix.Resources
{
    public class JsonFile
    {
        public string Id { get; private set; }
        public string Sha1 { get; private set; }
        public string Url { get; private set; }
        public int Size { get; private set; }
        public JsonFile(JObject json_file_descriptor)
        {
            Id = null;
            // Only the keys id, sha1, url and size are read; any other key is ignored. A missing
            // key leaves Sha1 and Url null and Size zero.
            foreach (KeyValuePair<string, JToken> kp in json_file_descriptor)
            {
                switch (kp.Key)
                {
                    case "id":
                        Id = (string)kp.Value;
                        break;
                    case "sha1":
                        Sha1 = (string)kp.Value;
                        break;
                    case "url":
                        Url = (string)kp.Value;
                        break;
                    case "size":
                        // The size is cast to text and then parsed, so a value that is not numeric
                        // throws FormatException out of the constructor.
                        Size = int.Parse((string)kp.Value);
                        break;
                }
            }
        }

        public string getFileName(bool include_checksum)
        {
            if (include_checksum)
            {
                // For a Url ending in 'client.jar' and a Sha1 of 'abc', this returns
                // 'client-abc.jar'.
                return string.Format("{0}-{1}{2}", Path.GetFileNameWithoutExtension(Url), Sha1, Path.GetExtension(Url));
            }
            else
            {
                return Path.GetFileName(Url);
            }
        }
        public string getFileName()
        {
            return getFileName(false);
        }
    }
}
