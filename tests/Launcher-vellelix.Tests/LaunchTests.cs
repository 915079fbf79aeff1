/*
 * Checks the Java command line that MinecraftVersion.getArguments builds for a locally defined
 * version. InstalledLocalVersion lays out a library jar, a natives folder and a virtual asset
 * index with its one object under Minecraft.Path, then calls Download. User gives a fixed account.
 * The assertions match a prefix and some fragments of the string rather than the whole line.
 */
using System.IO;
using Launcher_vellelix.Launcher;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class LaunchTests
    {
        /// <summary>
        /// Every ${...} placeholder here must be replaced, as checked by the DoesNotContain
        /// assertion.
        /// </summary>
        const string ARGUMENTS = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${game_assets} --assetsRoot ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --session ${auth_session} --userProperties ${user_properties} --userType ${user_type} --versionType ${version_type}";

        /// <summary>
        /// An installed local version: its library, its natives and its virtual asset index are already on disk,
        /// so that Download, which Launch calls first, fetches nothing.
        /// </summary>
        static MinecraftVersion InstalledLocalVersion()
        {
            string libraries = Path.Combine(Minecraft.Path, "libraries");
            string lib_dir = Path.Combine(libraries, "com", "example", "cmdlib", "2.0");
            Directory.CreateDirectory(lib_dir);
            File.WriteAllText(Path.Combine(lib_dir, "cmdlib-2.0.jar"), "lib");
            string natives_dir = Path.Combine(libraries, "org", "example", "natives", "1.0");
            Directory.CreateDirectory(Path.Combine(natives_dir, "natives-1.0-natives-windows"));
            File.WriteAllText(Path.Combine(natives_dir, "natives-1.0-natives-windows.jar"), "zip");
            // The hash is 40 characters long ("cd" plus 38 ones), and the object is stored under
            // objects/cd/, named after its first two characters.
            string hash = "cd" + new string('1', 38);
            Directory.CreateDirectory(Path.Combine(Minecraft.Path, "assets", "objects", "cd"));
            File.WriteAllText(Path.Combine(Minecraft.Path, "assets", "objects", "cd", hash), "snd");
            Directory.CreateDirectory(Path.Combine(Minecraft.Path, "assets", "indexes"));
            // Because the index is virtual, the expected --assetsDir is the virtual assets path
            // followed by "cmd-index".
            File.WriteAllText(Path.Combine(Minecraft.Path, "assets", "indexes", "cmd-index.json"), "{\"virtual\":true,\"objects\":{\"sound/a.ogg\":{\"hash\":\"" + hash + "\",\"size\":3}}}");
            Minecraft.Configure("http://127.0.0.1:1/indexes/{INDEX}.json", "url_assets_indexes");

            // The natives library is expected as its unpacked natives-1.0-natives-windows folder
            // in java.library.path. The cmdlib jar comes first on the classpath, before
            // versions/cmd/cmd.jar.
            MinecraftVersion version = new MinecraftVersion(VersionTests.LocalVersion("cmd", "{\"id\":\"cmd\",\"type\":\"release\",\"mainClass\":\"net.minecraft.client.main.Main\",\"assets\":\"cmd-index\",\"minecraftArguments\":\"" + ARGUMENTS + "\",\"libraries\":[" +
                "{\"name\":\"com.example:cmdlib:2.0\"},{\"name\":\"org.example:natives:1.0\",\"natives\":{\"windows\":\"natives-windows\"},\"extract\":{}}]}"));
            version.Download();
            return version;
        }

        static UserLogin User()
        {
            UserLogin user = new UserLogin();
            user.Username = "Steve";
            user.UserUniqueId = "uuid-1";
            user.AuthAccessToken = "token-1";
            user.SessionId = "token:token-1";
            user.Properties["twitch_access_token"] = "tw-1";
            user.userType = UserLogin.eUserType.Mojang;
            return user;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LocalVersionCommandLine(bool demo)
        {
            MinecraftVersion version = InstalledLocalVersion();
            using (UserLogin user = User())
            {
                // With Twitch off, the expected --userProperties value is "{}" even though the
                // user has a property.
                OptTwitch.EnableTwitch = false;
                // OptMemory(2) is expected to give -Xmx2048M -Xms2048M, that is 2 × 1024 MB.
                string args = version.getArguments(user, new OptMemory(2), demo);

                string libraries = Path.Combine(Minecraft.Path, "libraries");
                string natives = Path.Combine(libraries, "org", "example", "natives", "1.0", "natives-1.0-natives-windows");
                string classpath = Path.Combine(libraries, "com", "example", "cmdlib", "2.0", "cmdlib-2.0.jar") + Path.PathSeparator + Path.Combine(Minecraft.Path, "versions", "cmd", "cmd.jar");
                Assert.StartsWith("-Xmx2048M -Xms2048M -Djava.library.path=" + natives + " -cp " + classpath + " net.minecraft.client.main.Main --username Steve --version cmd ", args);
                Assert.Contains(" --gameDir " + Minecraft.Path + " --assetsDir " + MCLib.MinecraftAssetsVirtualPath + "cmd-index --assetsRoot " + MCLib.MinecraftAssetsPath + " --assetIndex cmd-index ", args);
                Assert.Contains(" --uuid uuid-1 --accessToken token-1 --session token:token-1:uuid-1 --userProperties {} --userType mojang --versionType release", args);
                Assert.DoesNotContain("${", args);
                // " --demo" appears at the end when demo is true, and only then.
                Assert.Equal(demo, args.EndsWith(" --demo"));
            }
        }

        [Fact]
        public void TwitchHandsTheAccountPropertiesOn()
        {
            MinecraftVersion version = InstalledLocalVersion();
            using (UserLogin user = User())
            {
                OptTwitch.EnableTwitch = true;
                string args = version.getArguments(user, new OptMemory(OptMemory.DefaultValue), false);
                // EnableTwitch is static, so it is set back to false for the other tests.
                OptTwitch.EnableTwitch = false;
                // With Twitch on, each property value sits in an array, and the JSON is quoted
                // with its inner quotes escaped.
                Assert.Contains(" --userProperties \"{\\\"twitch_access_token\\\":[\\\"tw-1\\\"]}\" ", args);
            }
        }
    }
}
