/*
 * Builds a JSON login or refresh request from a UserLogin, POSTs it to the matching auth URL, and
 * copies the returned tokens, selected profile and account properties back into that same object.
 * Errors come back as a string rather than an exception: a refusal that carries a body gives its
 * errorMessage, a reply with no selectedProfile gives a fixed message, and null means success. A
 * WebException with no response is rethrown to the caller. A refresh depends on the AccessToken
 * and ClientToken that an earlier login stored in the user.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Launcher_vellelix
{
    /// <summary>
    /// Authentification d'un compte de jeu auprès du serveur d'authentification (MCConfig.URL_AUTH_*).
    /// </summary>
    public class Authentification
    {
        /// <summary>
        /// This object supplies the request fields and also receives the results, so callers see
        /// the changes on their own reference.
        /// </summary>
        private UserLogin user;

        public Authentification(UserLogin user)
        {
            this.user = user;
        }

        /// <summary>
        /// Connexion (ou renouvellement de la session)
        /// </summary>
        /// <param name="refresh">Renouveler la session en cours au lieu de se connecter</param>
        /// <returns>null si réussi, sinon le message d'erreur</returns>
        public string MojangLogin(bool refresh)
        {
            JObject request = new JObject();
            // A full login sends the agent and the credentials, while a refresh sends only the old
            // access token. Both send clientToken and requestUser, and requestUser asks for the
            // user block that is read further down.
            if (!refresh)
            {
                request["agent"] = new JObject { { "name", "Minecraft" }, { "version", 1 } };
                request["username"] = user.Login;
                request["password"] = user.Password;
            }
            else
            {
                request["accessToken"] = user.AccessToken;
            }
            request["clientToken"] = user.ClientToken;
            request["requestUser"] = true;

            JObject response;
            try
            {
                response = JObject.Parse(MCLib.httpPOST(refresh ? MCConfig.URL_AUTH_REFRESH : MCConfig.URL_AUTH_AUTHENTICATE, request.ToString(Formatting.None), "application/json"));
            }
            catch (WebException e)
            {
                // Refus du serveur : {"error": ..., "errorMessage": ...}
                if (e.Response == null)
                    throw;
                using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
                {
                    // If the refusal body has no errorMessage, the exception text is returned
                    // instead. A body that is not JSON makes JObject.Parse throw out of this
                    // method.
                    return (string)JObject.Parse(sr.ReadToEnd())["errorMessage"] ?? e.Message;
                }
            }

            JObject profile = response["selectedProfile"] as JObject;
            // When this check fails, nothing in user has been changed yet.
            if (profile == null)
                return "Aucun profil de jeu n'est associé à ce compte";

            user.AccessToken = (string)response["accessToken"];
            user.AuthAccessToken = user.AccessToken;
            user.ClientToken = (string)response["clientToken"];
            user.Username = (string)profile["name"];
            user.UserUniqueId = (string)profile["id"];
            // For example, access token "token-1" gives "token:token-1".
            user.SessionId = "token:" + user.AccessToken;
            // A missing or false legacy field gives Mojang, and only a true one gives Legacy.
            user.userType = profile["legacy"] != null && (bool)profile["legacy"] ? UserLogin.eUserType.Legacy : UserLogin.eUserType.Mojang;

            JObject account = response["user"] as JObject;
            if (account != null)
            {
                user.UserId = (string)account["id"];
                // Properties are added by name into the existing dictionary: a duplicate name
                // keeps its last value, and entries the reply does not list are kept.
                if (account["properties"] != null)
                    foreach (JToken property in account["properties"])
                        user.Properties[(string)property["name"]] = (string)property["value"];
            }
            return null;
        }
    }
}
