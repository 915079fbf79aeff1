/*
 * Tests login, refresh and remembered-login reading against an in-process HTTP server, with
 * AuthServer playing the auth service. Connect points both auth URLs at that server, starts
 * UserLogin.Connect and waits up to 30 seconds for OnLogon. The refusal theory therefore relies on
 * OnLogon being raised for a refused login as well. The success test then calls MojangLogin(true)
 * directly. The last theory encrypts a saved login with each of the three DataString cipher
 * methods and checks that LoadLoginInfos reads it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Lantelix.DataManager;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class AuthTests
    {
        const string INVALID = "Invalid credentials. Invalid username or password.";

        static KeyValuePair<int, byte[]> Answer(int status, string json)
        {
            return new KeyValuePair<int, byte[]>(status, Encoding.UTF8.GetBytes(json));
        }

        static string Account(string token, string client_token, bool legacy)
        {
            return "{\"accessToken\":\"" + token + "\",\"clientToken\":\"" + client_token + "\",\"selectedProfile\":{\"id\":\"uuid-1\",\"name\":\"Alice\"" + (legacy ? ",\"legacy\":true" : "") + "}," +
                   "\"user\":{\"id\":\"user-1\",\"properties\":[{\"name\":\"twitch_access_token\",\"value\":\"tw-1\"}]}}";
        }

        /// <summary>The auth server's part: alice@example.com with "secret"; noprofile@example.com has no game profile.</summary>
        static KeyValuePair<int, byte[]> AuthServer(string path, string body)
        {
            JObject request = JObject.Parse(body);
            string client_token = (string)request["clientToken"];
            // Any request without a clientToken, or without requestUser set to true, gets a 400.
            // This makes both request modes of MojangLogin prove that they send these fields.
            if (string.IsNullOrEmpty(client_token) || (bool?)request["requestUser"] != true)
                return Answer(400, "{\"error\":\"IllegalArgumentException\",\"errorMessage\":\"Bad request\"}");
            // Only /authenticate with agent Minecraft, version 1 and password "secret" can
            // succeed. The path test comes first, so refresh bodies, which have no agent, never
            // reach the agent lookups.
            if (path == "/authenticate" && (string)request["agent"]["name"] == "Minecraft" && (int)request["agent"]["version"] == 1 && (string)request["password"] == "secret")
            {
                if ((string)request["username"] == "noprofile@example.com")
                    return Answer(200, "{\"accessToken\":\"token-0\",\"clientToken\":\"" + client_token + "\",\"availableProfiles\":[]}");
                if ((string)request["username"] == "alice@example.com")
                    return Answer(200, Account("token-1", client_token, false));
            }
            // A refresh is accepted only for token-1. It returns token-2 and a legacy profile,
            // which is how the test sees both the token and the user type change.
            if (path == "/refresh" && (string)request["accessToken"] == "token-1")
                return Answer(200, Account("token-2", client_token, true));
            // Every other request, such as a wrong password, gets a 403 whose errorMessage is
            // INVALID, and that text becomes LoginError.
            return Answer(403, "{\"error\":\"ForbiddenOperationException\",\"errorMessage\":\"" + INVALID + "\"}");
        }

        static UserLogin Connect(WebServer server, string login, string password)
        {
            Minecraft.Configure(server.Url + "authenticate", "url_auth_authenticate");
            Minecraft.Configure(server.Url + "refresh", "url_auth_refresh");
            UserLogin user = new UserLogin();
            ManualResetEvent logon = new ManualResetEvent(false);
            user.OnLogon += u => logon.Set();
            user.Connect(login, password);
            Assert.True(logon.WaitOne(30000));
            return user;
        }

        [Fact]
        public void LoginSetsTheAccountAndRefreshRenewsIt()
        {
            using (WebServer server = new WebServer(AuthServer))
            using (UserLogin user = Connect(server, "alice@example.com", "secret"))
            {
                Assert.Null(user.LoginError);
                // The bitwise AND is zero only if Ssl3 is not among the enabled protocols after
                // the login.
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
                Assert.False(user.IsLoginError());
                Assert.Equal("token-1", user.AccessToken);
                Assert.Equal("token-1", user.AuthAccessToken);
                Assert.Equal("Alice", user.Username);
                Assert.Equal("uuid-1", user.UserUniqueId);
                // The expected value is SessionId "token:token-1" followed by ":" and the profile
                // id "uuid-1".
                Assert.Equal("token:token-1:uuid-1", user.SessionUserToken);
                Assert.Equal("user-1", user.UserId);
                Assert.Equal("tw-1", user.Properties["twitch_access_token"]);
                Assert.Equal("mojang", user.userTypeString);

                Assert.Null(new Authentification(user).MojangLogin(true));
                Assert.Equal("token-2", user.AccessToken);
                Assert.Equal("token:token-2:uuid-1", user.SessionUserToken);
                Assert.Equal(UserLogin.eUserType.Legacy, user.userType);
            }
        }

        [Theory]
        [InlineData("alice@example.com", "wrong", INVALID)]
        [InlineData("noprofile@example.com", "secret", "Aucun profil de jeu n'est associé à ce compte")]
        public void RefusedLoginGivesTheMessage(string login, string password, string message)
        {
            using (WebServer server = new WebServer(AuthServer))
            using (UserLogin user = Connect(server, login, password))
            {
                Assert.Equal(message, user.LoginError);
                Assert.True(user.IsLoginError());
            }
        }

        [Theory]
        [InlineData("Crypt_AES_net")]
        [InlineData("Crypt_v2")]
        [InlineData("Crypt")]
        public void RememberedLoginIsReadBack(string crypt)
        {
            using (UserLogin saved = new UserLogin())
            {
                // The saved text has three lines. The first is login§username§password, the second
                // is uuid§sessionId§accessToken§authAccessToken, and the third is the properties
                // JSON.
                DataString data = new DataString("alice@example.com§Alice§secret\nuuid-1§token:token-1§token-1§auth-1\n{\"twitch_access_token\":[\"tw-1\"]}\n");
                // Reflection picks the cipher method by name, so one theory covers all three with
                // the same CRYPT_KEY.
                DataString crypted = (DataString)typeof(DataString).GetMethod(crypt).Invoke(data, new object[] { saved.CRYPT_KEY });
                File.WriteAllBytes(MCLib.MinecraftPath + UserLogin.USER_LOGIN_FILE, crypted);
            }
            using (UserLogin user = new UserLogin())
            {
                Assert.True(user.LoadLoginInfos());
                Assert.Equal("alice@example.com", user.Login);
                Assert.Equal("secret", user.Password);
                Assert.Equal("Alice", user.Username);
                Assert.Equal("uuid-1", user.UserUniqueId);
                Assert.Equal("token:token-1", user.SessionId);
                Assert.Equal("token-1", user.AccessToken);
                Assert.Equal("auth-1", user.AuthAccessToken);
                Assert.Equal("{\"twitch_access_token\":[\"tw-1\"]}", user.userProperties);
            }
        }
    }
}
