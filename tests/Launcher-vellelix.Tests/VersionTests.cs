/*
 * Tests for MinecraftVersion cover reading a version from a listing XML element or from a folder
 * under versions, downloading a jar into the bin folder, and fetching the libraries, natives and
 * assets that a local version's JSON names. LocalVersion writes the folders on disk. An in-process
 * WebServer, built from a path-to-bytes dictionary, serves the downloads. The test then checks the
 * files written and how many requests the server saw. In the last test the Minecraft.Configure
 * calls point at the server and come before Download, so the fetches reach it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class VersionTests
    {
        /// <summary>Writes .minecraft/versions/name/name.json (and the jar) as installed outside the launcher.</summary>
        public static DirectoryInfo LocalVersion(string name, string json)
        {
            DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Minecraft.Path, "versions", name));
            if (json != null)
                File.WriteAllText(Path.Combine(folder.FullName, name + ".json"), json);
            File.WriteAllText(Path.Combine(folder.FullName, name + ".jar"), "jar");
            return folder;
        }

        [Fact]
        public void ListingElementsAndLocalFoldersAreRead()
        {
            // One element carries every attribute. getParam returns the raw attribute text, such
            // as size, or null for an absent one such as message.
            MinecraftVersion version = new MinecraftVersion(Minecraft.Xml("<version version=\"1.7.10\" jar=\"minecraft-1.7.10.jar\" link=\"http://127.0.0.1/1.7.10.jar\" launcherversion=\"3\" url=\"https://news.example/1.7.10\" date=\"2014-06-26\" alias=\"Pre-release\" last=\"1\" size=\"800;600\"/>"));
            Assert.True(version.IsValid);
            Assert.False(version.IsLocal);
            Assert.Equal("1.7.10", version.ID);
            Assert.Equal("1.7.10", version.ToString());
            Assert.Equal("minecraft-1.7.10.jar", version.Jar);
            Assert.Equal("http://127.0.0.1/1.7.10.jar", version.Link);
            Assert.Equal(3, version.LauncherVersion);
            Assert.Equal("https://news.example/1.7.10", version.URL);
            Assert.Equal(new DateTime(2014, 6, 26), version.Date);
            Assert.Equal("Pre-release", version.Alias);
            Assert.Equal("800;600", version.getParam("size"));
            Assert.Null(version.getParam("message"));
            // Until VersionName is set, ToString shows the version attribute.
            version.VersionName = "Votre minecraft.jar";
            Assert.Equal("Votre minecraft.jar", version.ToString());

            // Without a jar attribute the element is not valid, a missing launcherversion reads as
            // 0 and a missing date as null.
            MinecraftVersion without_jar = new MinecraftVersion(Minecraft.Xml("<snapshot version=\"14w02a\" link=\"http://127.0.0.1/\" last=\"1\"/>"));
            Assert.False(without_jar.IsValid);
            Assert.Equal(0, without_jar.LauncherVersion);
            Assert.Null(without_jar.Date);

            // For a folder, VersionName comes from the JSON id "1.7.10-Forge", not from the folder
            // name "read-local".
            MinecraftVersion local = new MinecraftVersion(LocalVersion("read-local", "{\"id\":\"1.7.10-Forge\",\"type\":\"release\",\"mainClass\":\"Main\",\"libraries\":[]}"));
            Assert.True(local.IsLocal);
            Assert.True(local.IsInstalled());
            Assert.Equal("1.7.10-Forge", local.VersionName);

            Assert.ThrowsAny<Exception>(() => new MinecraftVersion(LocalVersion("no-json", null)));
        }

        [Fact]
        public void ListingVersionDownloadsIntoBinOrStaysNotInstalled()
        {
            using (WebServer server = new WebServer(new Dictionary<string, byte[]> { { "/1.7.10.jar", Encoding.ASCII.GetBytes("jar-1.7.10") } }))
            {
                MinecraftVersion version = new MinecraftVersion("1.7.10", "download-1.7.10.jar", server.Url + "1.7.10.jar");
                Assert.False(version.IsInstalled());
                version.Download();
                Assert.True(version.IsInstalled());
                Assert.False(version.IsDownloading);
                Assert.Equal("jar-1.7.10", File.ReadAllText(MCLib.MinecraftBinPath + "download-1.7.10.jar"));

                // Download of an unserved path does not throw, and the version stays not
                // installed.
                MinecraftVersion missing = new MinecraftVersion("1.8", "download-1.8.jar", server.Url + "1.8.jar");
                missing.Download();
                Assert.False(missing.IsInstalled());
            }
        }

        [Fact]
        public void LocalVersionFetchesWhatItLacks()
        {
            // The natives archive holds a dll and a META-INF entry, so the exclude rule can be
            // checked after extraction.
            MemoryStream natives = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("lwjgl.dll", "dll");
                zip.AddEntry("META-INF/MANIFEST.MF", "manifest");
                zip.Save(natives);
            }
            MemoryStream damaged = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                // Stored without compression, the text "damaged" appears as raw bytes in the
                // archive.
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                zip.AddEntry("jinput.dll", "dll");
                zip.AddEntry("jinput64.dll", "damaged");
                zip.Save(damaged);
            }
            byte[] damaged_jar = damaged.ToArray();
            damaged_jar[Encoding.ASCII.GetString(damaged_jar).IndexOf("damaged")] ^= 1;
            string hash = "ab" + new string('0', 38);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "/libraries/com/example/lib/1.0/lib-1.0.jar", Encoding.ASCII.GetBytes("lib") },
                { "/libraries/org/lwjgl/platform/2.9/platform-2.9-natives-windows.jar", natives.ToArray() },
                { "/libraries/net/java/jinput/2.0/jinput-2.0-natives-windows.jar", damaged_jar },
                { "/indexes/fetch-index.json", Encoding.ASCII.GetBytes("{\"objects\":{\"icons/icon.png\":{\"hash\":\"" + hash + "\",\"size\":4}}}") },
                { "/objects/ab/" + hash, Encoding.ASCII.GetBytes("icon") },
            };
            using (WebServer server = new WebServer(files))
            {
                // {INDEX} in the index URL ends up as the assets name fetch-index, matching the
                // served path /indexes/fetch-index.json.
                Minecraft.Configure(server.Url + "libraries/", "url_libraries");
                Minecraft.Configure(server.Url + "indexes/{INDEX}.json", "url_assets_indexes");
                Minecraft.Configure(server.Url + "objects/", "url_resources");
                // The libraries are a plain jar, Windows natives with a META-INF exclude, an
                // osx-only rule, and the damaged natives archive.
                MinecraftVersion version = new MinecraftVersion(LocalVersion("fetch", "{\"id\":\"fetch\",\"assets\":\"fetch-index\",\"libraries\":[" +
                    "{\"name\":\"com.example:lib:1.0\"}," +
                    "{\"name\":\"org.lwjgl:platform:2.9\",\"natives\":{\"windows\":\"natives-windows\"},\"extract\":{\"exclude\":[\"META-INF/\"]}}," +
                    "{\"name\":\"com.example:osx-only:1.0\",\"rules\":[{\"action\":\"allow\",\"os\":{\"name\":\"osx\"}}]}," +
                    "{\"name\":\"net.java:jinput:2.0\",\"natives\":{\"windows\":\"natives-windows\"},\"extract\":{\"exclude\":[\"META-INF/\"]}}]}"));

                version.Download();

                string libraries = Path.Combine(Minecraft.Path, "libraries");
                Assert.Equal("lib", File.ReadAllText(Path.Combine(libraries, "com", "example", "lib", "1.0", "lib-1.0.jar")));
                string extracted = Path.Combine(libraries, "org", "lwjgl", "platform", "2.9", "platform-2.9-natives-windows");
                Assert.Equal("dll", File.ReadAllText(Path.Combine(extracted, "lwjgl.dll")));
                // Entries under the excluded META-INF/ prefix are skipped during extraction.
                Assert.False(Directory.Exists(Path.Combine(extracted, "META-INF")));
                // Its rule allows only osx and the server does not serve it, so no folder may
                // appear.
                Assert.False(Directory.Exists(Path.Combine(libraries, "com", "example", "osx-only")));
                Assert.False(Directory.Exists(Path.Combine(libraries, "net", "java", "jinput", "2.0", "jinput-2.0-natives-windows")));
                Assert.Equal("icon", File.ReadAllText(Path.Combine(Minecraft.Path, "assets", "objects", "ab", hash)));
                Assert.True(File.Exists(Path.Combine(Minecraft.Path, "assets", "indexes", "fetch-index.json")));
                // The request count equals the number of served files, so each was fetched once
                // and nothing else was asked for.
                Assert.Equal(files.Count, server.Requests.Count);

                // A second Download finds everything present and adds no request.
                version.Download();
                Assert.Equal(files.Count, server.Requests.Count);
            }
        }
    }
}
