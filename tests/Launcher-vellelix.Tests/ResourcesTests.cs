/*
 * Runs the resource types against a WebServer that serves a fixed map from paths to bytes. The
 * first test loads copy, extract and amazonaws entries through Resources_loader, starts the
 * background update, waits for the file of the last entry, and then checks all three outputs. The
 * second calls Update directly on each type with content that does not match what it expects. It
 * checks that both the return value and IsUpdated stay false.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using Lantelix.DataManager;
using Launcher_vellelix.Resources;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class ResourcesTests
    {
        static string MD5(byte[] data)
        {
            return MCLib.ComputeMD5(new DataString(data));
        }

        [Fact]
        public void LibsAreMirroredIntoMinecraft()
        {
            byte[] options = Encoding.ASCII.GetBytes("options v2");
            MemoryStream pack = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("textures/stone.png", "stone");
                zip.Save(pack);
            }
            byte[] sound = Encoding.ASCII.GetBytes("ogg");
            // The "sounds/" key with size 0 is a folder entry. step.ogg carries the MD5 of its
            // content as its ETag.
            string bucket = "<?xml version=\"1.0\"?><ListBucketResult><Contents><Key>sounds/</Key><Size>0</Size></Contents>" +
                "<Contents><Key>sounds/step.ogg</Key><LastModified>2013-01-01T00:00:00.000Z</LastModified><ETag>\"" + MD5(sound) + "\"</ETag><Size>3</Size></Contents></ListBucketResult>";
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "/files/options.txt", options },
                { "/files/pack.zip", pack.ToArray() },
                { "/bucket/", Encoding.ASCII.GetBytes(bucket) },
                { "/bucket/sounds/step.ogg", sound },
            };
            string config = Path.Combine(Minecraft.Path, "config");
            Directory.CreateDirectory(config);
            // The outdated "options v1" file has to be overwritten with v2, whose MD5 the copy
            // entry gives.
            File.WriteAllText(Path.Combine(config, "options.txt"), "options v1");

            using (WebServer server = new WebServer(files))
            {
                new Resources_loader(Minecraft.Xml("<libs>" +
                    "<copy url=\"" + server.Url + "files/options.txt\" dir=\"config\" md5=\"" + MD5(options) + "\"/>" +
                    "<extract url=\"" + server.Url + "files/pack.zip\" dir=\"texturepacks\" md5=\"" + MD5(pack.ToArray()) + "\"/>" +
                    "<amazonaws url=\"" + server.Url + "bucket/\" dir=\"resources/\"/>" +
                    "</libs>")).UpdateAsync();

                string sound_file = Path.Combine(Minecraft.Path, "resources", "sounds", "step.ogg");
                // The loader updates in list order on one thread. So once the amazonaws file
                // exists, the copy and extract entries before it have already been tried.
                Minecraft.WaitFor(() => File.Exists(sound_file));
                Assert.Equal("ogg", File.ReadAllText(sound_file));
                Assert.Equal("options v2", File.ReadAllText(Path.Combine(config, "options.txt")));
                // The zip entry keeps its folder path under texturepacks.
                Assert.Equal("stone", File.ReadAllText(Path.Combine(Minecraft.Path, "texturepacks", "textures", "stone.png")));
            }
        }

        [Fact]
        public void DamagedDownloadsAreNotCountedAsUpdated()
        {
            byte[] damaged = Encoding.ASCII.GetBytes("not a zip");
            string bucket = "<?xml version=\"1.0\"?><ListBucketResult><Contents><Key>sounds/hit.ogg</Key><LastModified>2013-01-01T00:00:00.000Z</LastModified><ETag>\"" + MD5(Encoding.ASCII.GetBytes("ogg")) + "\"</ETag><Size>3</Size></Contents></ListBucketResult>";
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "/files/servers.dat", Encoding.ASCII.GetBytes("servers v") },
                { "/files/damaged.zip", damaged },
                { "/bucket/", Encoding.ASCII.GetBytes(bucket) },
                { "/bucket/sounds/hit.ogg", Encoding.ASCII.GetBytes("oga") },
            };
            using (WebServer server = new WebServer(files))
            {
                // The server sends "servers v", but the expected MD5 is that of "servers v2".
                Resources_copy copy = new Resources_copy(server.Url + "files/servers.dat", "damaged-copy", MD5(Encoding.ASCII.GetBytes("servers v2")));
                Assert.False(copy.Update());
                Assert.False(copy.IsUpdated);

                // Here the MD5 matches the download, but the bytes are not a zip, so the
                // extraction is what fails.
                Resources_extract extract = new Resources_extract(server.Url + "files/damaged.zip", "damaged-extract", MD5(damaged));
                Assert.False(extract.Update());
                Assert.False(extract.IsUpdated);

                // The listing's ETag is the MD5 of "ogg", while the file served is "oga".
                Resources_amazonaws amazonaws = new Resources_amazonaws(server.Url + "bucket/", "damaged-resources/");
                Assert.False(amazonaws.Update());
                Assert.False(amazonaws.IsUpdated);
            }
        }
    }
}
