/*
 * Holds the launcher's server address settings, a browser window for version web pages,
 * application-wide startup flags and crash handling, and the signed-in user's session state.
 * MCConfig starts with built-in authentication, library, asset and resource URLs, which Parse can
 * replace from XML. UserLogin signs in on a worker thread through Authentification and reports the
 * result with the OnLogon event. A background thread in UserLogin signs in again every two hours
 * until Dispose is called. The session can be saved to an encrypted file under MCLib.MinecraftPath
 * and loaded back from it, trying several ciphers in a fixed order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Linq;
using System.CodeDom.Compiler;
using System.Threading;
using System.ComponentModel;
using System.Web;
using Ionic.Zip;
using Launcher_vellelix.Version;
using Launcher_vellelix.Launcher;
using Newtonsoft.Json;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Media;
using System.Windows.Input;
using Lantelix.DataManager;
using System.Windows.Media.Animation;
using System.Security.Cryptography;

namespace Launcher_vellelix
{
    public static class MCConfig
    {

        /// <summary>
        /// Set when the type is first initialized, so Trace times are measured from about the first
        /// use of MCConfig rather than from process start.
        /// </summary>
        private static DateTime Start = DateTime.Now;

        public static string URL_STATUS { get; private set; } = "http://status.mojang.com/check";

        public static string URL_LIBRARIES { get; private set; } = "https://s3.amazonaws.com/Minecraft.Download/libraries/";

        /// <summary>
        /// The {INDEX} token is literal text in the default value; this class never substitutes it.
        /// </summary>
        public static string URL_ASSETS_INDEXES { get; private set; } = "https://s3.amazonaws.com/Minecraft.Download/indexes/{INDEX}.json";

        public static string URL_RESOURCES { get; private set; } = "http://resources.download.minecraft.net/";

        /// <summary>
        /// Holds {USER}, {PASSWORD} and {VERSION} tokens; nothing here fills them in.
        /// </summary>
        public static string URL_LOGIN { get; private set; } = "https://login.minecraft.net?user={USER}&password={PASSWORD}&version={VERSION}";

        public static string URL_AUTH_AUTHENTICATE { get; private set; } = "https://authserver.mojang.com/authenticate";

        public static string URL_AUTH_REFRESH { get; private set; } = "https://authserver.mojang.com/refresh";

        public static string URL_GET_UUID { get; private set; } = "https://api.mojang.com/profiles/page/1";

        /// <summary>
        /// Only child elements named "config" are read, and their "name" attribute picks the URL to
        /// replace with the "value" attribute. Unknown names are ignored. A config element without
        /// a "name" attribute gives a null attribute, and reading its Value throws.
        /// </summary>
        public static void Parse(XmlNode node)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.Name == "config")
                {
                    switch (n.Attributes["name"].Value)
                    {
                        case "url_status":
                            URL_STATUS = n.Attributes["value"].Value;
                            break;
                        case "url_libraries":
                            URL_LIBRARIES = n.Attributes["value"].Value;
                            break;
                        case "url_assets_indexes":
                            URL_ASSETS_INDEXES = n.Attributes["value"].Value;
                            break;
                        case "url_resources":
                            URL_RESOURCES = n.Attributes["value"].Value;
                            break;
                        case "url_login":
                            URL_LOGIN = n.Attributes["value"].Value;
                            break;
                        case "url_auth_authenticate":
                            URL_AUTH_AUTHENTICATE = n.Attributes["value"].Value;
                            break;
                        case "url_auth_refresh":
                            URL_AUTH_REFRESH = n.Attributes["value"].Value;
                            break;
                        case "url_get_uuid":
                            URL_GET_UUID = n.Attributes["value"].Value;
                            break;
                    }
                }
            }

        }

        /// <summary>
        /// Writes nothing unless the process was started with --console. For example, a call 3.5
        /// seconds after Start prints the elapsed TimeSpan, then the runtime type name of source,
        /// then the message.
        /// </summary>
        public static void Trace(object source, string message)
        {
            TimeSpan span = DateTime.Now - Start;
            if (App.CONSOLE)
            {
                Console.WriteLine("[{0}] {1} : {2}", span, source.GetType().Name, message);
            }
        }

    }

    public partial class WebApplet : Window
    {

        /// <summary>
        /// Points at the open window; Window_Closing sets it back to null so other code, such as
        /// the unhandled-exception handler, can tell whether one is open.
        /// </summary>
        public static WebApplet instance = null;

        public bool is_closed = false;

        public WebApplet()
        {
            instance = this;
            InitializeComponent();
        }

        /// <summary>
        /// Shows the window, then navigates to mc.Link. The optional "size" parameter is
        /// "width;height". The optional "margin" parameter, read only when size is present, is
        /// "left;top;right;bottom". A non-empty "message" parameter is shown as a warning box after
        /// the page starts loading. Text that is not a number makes double.Parse throw.
        /// </summary>
        public void loadForm(MinecraftVersion mc)
        {
            Show();
            setContent(mc.Link);

            string param = mc.getParam("size");
            if (param != null)
            {
                string[] cp = param.Split(';');
                Size size = new Size(double.Parse(cp[0]), double.Parse(cp[1]));

                param = mc.getParam("margin");
                Thickness? margin = null;
                if (param != null)
                {
                    cp = param.Split(';');
                    margin = new Thickness(double.Parse(cp[0]), double.Parse(cp[1]), double.Parse(cp[2]), double.Parse(cp[3]));
                }

                setSize(size, margin);
            }

            param = mc.getParam("message");
            if (!string.IsNullOrEmpty(param))
            {
                MessageBox.Show(param, Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

        }

        /// <summary>
        /// The source is cleared before Close so the embedded page stops before the window goes
        /// away.
        /// </summary>
        public void closeWindows()
        {

            setContent(null);
            Close();

        }

        /// <summary>
        /// A null url empties the browser control instead of navigating.
        /// </summary>
        public void setContent(string url)
        {
            if (url != null)
            {
                vellelixWebcontent.Navigate(new Uri(url));
            }
            else
            {
                vellelixWebcontent.Source = null;
            }
        }

        /// <summary>
        /// The size takes effect at once. The margin is applied 500 ms later on the UI thread.
        /// Example: size 800×600 with margin 10;20;10;20 ends up as a 780×560 browser offset 10
        /// left and 20 top.
        /// </summary>
        public void setSize(Size size, Thickness? margin)
        {
            vellelixWebcontent.Width = size.Width;
            vellelixWebcontent.Height = size.Height;
            if (margin != null)
            {
                Thread t = new Thread(new ThreadStart(delegate
                {
                    Thread.Sleep(500);
                    Dispatcher.Invoke(new Action(delegate
                    {
                        // Switched to manual so the window keeps its current size when the browser
                        // control shrinks.
                        SizeToContent = SizeToContent.Manual;
                        vellelixWebcontent.Width -= margin.Value.Left + margin.Value.Right;
                        vellelixWebcontent.Height -= margin.Value.Top + margin.Value.Bottom;
                        vellelixWebcontent.Margin = new Thickness(margin.Value.Left, margin.Value.Top, 0, 0);
                    }));
                }));
                t.Start();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            instance = null;
            is_closed = true;
        }
    }

    public partial class App : Application
    {

        public static bool OFFLINE = false;
        public static bool CONSOLE = false;

        /// <summary>
        /// Flags are read only from the raw command-line arguments, and other arguments are
        /// ignored.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            OFFLINE = e.Args.Contains("--offline");
            CONSOLE = e.Args.Contains("--console");
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {

            try
            {
                Exception ex = e.Exception;

                // A WebException while a web window is open only closes that window and skips the
                // report. Either way, the error dialog below is still shown.
                if (ex is WebException && WebApplet.instance != null)
                {
                    WebApplet.instance.Close();
                }
                else
                {

                    // Sends one report per exception in the InnerException chain, with level 0 for
                    // the outermost one, and pauses 500 ms between requests. Messages are cut to
                    // 128 characters and stack traces to 512. Any failure, such as a null
                    // StackTrace making Substring throw, is absorbed by the surrounding catch and
                    // ends the reporting.
                    int lvl_indent = 0;
                    while (ex != null)
                    {
                        //send error to server
                        MCLib.httpGET(string.Format(
                            "http://{0}/launcher/exception.php?" +
                            "version={1}&" +
                            "buildversion={2}&" +
                            "exception={3}&" +
                            "message={4}&" +
                            "trace={5}&" +
                            "source={6}&" +
                            "level={7}",
                            "launcher.example",
                            HttpUtility.UrlEncode(Launcher_vellelix.MainWindow.VERSION),
                            Launcher_vellelix.MainWindow.BUILD_VERSION,
                            HttpUtility.UrlEncode(ex.GetType().Name),
                            HttpUtility.UrlEncode(ex.Message.Substring(0, Math.Min(ex.Message.Length, 128))),
                            HttpUtility.UrlEncode(ex.StackTrace.Substring(0, Math.Min(ex.StackTrace.Length, 512))),
                            HttpUtility.UrlEncode(ex.Source),
                            lvl_indent));

                        //cat next exception
                        ex = ex.InnerException;
                        lvl_indent++;
                        Thread.Sleep(500);
                    }

                }

            }
            catch (Exception)
            {

            }

            //custom message
            MessageBox.Show("Une erreur s'est produite," + Environment.NewLine + "l'application va se terminer.", null, MessageBoxButton.OK, MessageBoxImage.Error);

        }

        /// <summary>
        /// The overloads without a caption pass null as the title and default to an OK button.
        /// </summary>
        public static void MsgBox(string msg)
        {
            MessageBox.Show(msg);
        }

        public static void MsgBox(string msg, MessageBoxImage icon)
        {
            MessageBox.Show(msg, null, MessageBoxButton.OK, icon);
        }

        public static void MsgBox(string msg, MessageBoxImage icon, MessageBoxButton button)
        {
            MessageBox.Show(msg, null, button, icon);
        }

    }

    /// <summary>
    /// Fields are written by the connection, offline and refresh threads and read by UI code with
    /// no locking. OnLogon is raised on a worker thread, so handlers must switch to the dispatcher
    /// before touching controls.
    /// </summary>
    public class UserLogin : IDisposable
    {

        #region EVENTS

        public delegate void EventLogon(UserLogin user);

        public event EventLogon OnLogon;

        #endregion

        #region CONST

        public const string USER_LOGIN_FILE = "vellelix_user.dat";

        #endregion

        public readonly DataString CRYPT_KEY = new DataString("CRYPT_KEY_PLACEHOLDER");

        #region VARIABLES

        public string Login { get { return login; } set { login = value; } }

        private string login;

        public string Password { get { return password; } set { password = value; } }

        private string password;

        /// <summary>
        /// The ID and token getters return 32 zeros when no value is set, so callers never receive
        /// null.
        /// </summary>
        public string SessionId { get { return session_id == null ? "00000000000000000000000000000000" : session_id; } set { session_id = value; } }

        private string session_id;

        public string UserId { get { return user_id == null ? "00000000000000000000000000000000" : user_id; } set { user_id = value; } }

        private string user_id;

        public string UserUniqueId { get { return user_unique_id == null ? "00000000000000000000000000000000" : user_unique_id; } set { user_unique_id = value; } }

        private string user_unique_id;

        public string Username { get { return username; } set { username = value; } }

        private string username;

        public string LoginError { get { return login_error; } set { login_error = value; } }

        private string login_error;

        /// <summary>
        /// With nothing set this gives two 32-zero strings joined by a colon.
        /// </summary>
        public string SessionUserToken { get { return SessionId + ":" + UserUniqueId; } }

        /// <summary>
        /// Unlike SessionId, an empty string also falls back to the zeros here.
        /// </summary>
        public string AccessToken { get { return string.IsNullOrEmpty(access_token) ? "00000000000000000000000000000000" : access_token; } set { access_token = value; } }

        private string access_token;

        public string AuthAccessToken { get { return string.IsNullOrEmpty(auth_access_token) ? "00000000000000000000000000000000" : auth_access_token; } set { auth_access_token = value; } }

        private string auth_access_token;

        /// <summary>
        /// Created on first read as 32 random digits from DataString and kept afterwards, so every
        /// later request in the session sends the same value.
        /// </summary>
        public string ClientToken { get { return client_token == null ? client_token = DataString.GetRandomNumber(32).ToLower() : client_token; } set { client_token = value; } }

        private string client_token;

        public Dictionary<string, string> Properties { get { return properties; } set { properties = value; } }

        private Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A value loaded from the save file is returned as is while the dictionary is empty.
        /// Otherwise the text is rebuilt from the dictionary and cached. Example: {"a":"b"} becomes
        /// {"a":["b"]}, and an empty dictionary with no cache gives "{}". Keys and values are not
        /// escaped.
        /// </summary>
        public string userProperties {
            get {

                if (!string.IsNullOrEmpty(user_properties) && properties.Count == 0)
                    return user_properties;

                List<string> cp = new List<string>();
                foreach (KeyValuePair<string, string> value in properties)
                {
                    cp.Add(string.Format("\"{0}\":[\"{1}\"]", value.Key, value.Value));
                }
                user_properties = "{" + string.Join(",", cp.ToArray()) + "}";
                return user_properties;
            }
        }

        private string user_properties;

        public eUserType userType { get { return user_type; } set { user_type = value; } }

        private eUserType user_type;

        public string userTypeString
        {
            get
            {
                return user_type.ToString().ToLower();
            }
        }

        private Thread t_update;

        private Authentification auth;

        #endregion

        /// <summary>
        /// The refresh thread starts here, so the two-hour timer in UpdateLoginThread counts from
        /// construction, not from the first successful login.
        /// </summary>
        public UserLogin()
        {
            auth = new Authentification(this);

            //start login update thread
            t_update = new Thread(new ThreadStart(UpdateLoginThread));
            t_update.Name = "Update Login";
            t_update.Priority = ThreadPriority.Lowest;
            t_update.Start();
        }

        public void Connect(string login, string password)
        {
            this.login = login;
            this.password = password;
            Thread t = new Thread(new ThreadStart(ConnectionThread));
            t.Start();
        }

        /// <summary>
        /// Every session field is cleared first so a failed login leaves no stale token behind.
        /// MojangLogin returns null on success or an error text otherwise, and any exception is
        /// reported as "Time out". OnLogon fires in every case.
        /// </summary>
        private void ConnectionThread()
        {
            session_id = null;
            user_unique_id = null;
            username = null;
            login_error = null;
            access_token = null;
            properties.Clear();

            try
            {
                login_error = auth.MojangLogin(false);
                if (!IsLoginError())
                {
                    // Because the constructor already started the thread, this branch only runs if
                    // that start has not happened.
                    if (t_update.ThreadState == ThreadState.Unstarted)
                        t_update.Start();
                }
            }
            catch (Exception)
            {
                login_error = "Time out";
            }

            if (OnLogon != null)
                OnLogon(this);

        }

        public void PlayOffline(string login)
        {
            this.login = login;
            Thread t = new Thread(new ThreadStart(PlayOfflineThread));
            t.Start();
        }

        /// <summary>
        /// Clearing password puts the object into offline mode. The stored IDs are kept only when
        /// the same name plays offline again.
        /// </summary>
        public void PlayOfflineThread()
        {

            password = null;
            login_error = null;

            if (username != login)
            {
                session_id = null;
                user_unique_id = null;
                username = login;
            }

            if (OnLogon != null)
                OnLogon(this);

        }

        /// <summary>
        /// An error means a password was given but no access token came back. Offline mode has a
        /// null password, so it is never an error.
        /// </summary>
        public bool IsLoginError()
        {
            return password != null && access_token == null;
        }

        public bool IsOfflineMode()
        {
            return password == null;
        }

        /// <summary>
        /// Sauvegarde des informations de l'utilisateur
        /// </summary>
        public bool SaveLoginInfos()
        {

            // Nothing is written, and true is returned, unless a login and password are both
            // present.
            if (login == null || password == null)
                return true;

            try
            {

                // Three lines, each ended by a newline: login§username§password, then
                // uniqueId§sessionId§accessToken§authAccessToken, then the properties JSON.
                // LoadLoginInfos depends on this exact layout.
                DataString data = new DataString(string.Format("{0}§{1}§{2}\n{3}§{4}§{5}§{6}\n{7}\n", login, username, password, user_unique_id, session_id, access_token, auth_access_token, userProperties));
                DataString data_c = null;

                // data_c is still null here, so this first check always passes. The ciphers are
                // tried in order, and a cipher is tried only when every earlier one threw or gave
                // empty output.
                if (DataString.IsNullOrEmpty(data_c))
                {
                    try
                    {
                        data_c = data.Crypt_AES_net(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (DataString.IsNullOrEmpty(data_c))
                {
                    try
                    {
                        data_c = data.Crypt_v2(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (DataString.IsNullOrEmpty(data_c))
                {
                    try
                    {
                        data_c = data.Crypt(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (DataString.IsNullOrEmpty(data_c))
                {
                    App.MsgBox(
                        "Aucune méthode de cryptage n'ai installé sur votre système" + Environment.NewLine +
                        "L'enregistrement de vos informations d'authentifications a été annulé", MessageBoxImage.Error);
                    return false;
                }

                FileInfo fi = new FileInfo(MCLib.MinecraftPath + USER_LOGIN_FILE);
                if (!fi.Directory.Exists)
                    fi.Directory.Create();
                // FileMode.Create truncates any earlier save, so the file always holds exactly one
                // encrypted record.
                using (FileStream fs = new FileStream(fi.FullName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(data_c, 0, data_c.Length);
                    fs.Close();
                }

                return true;

            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Chargement des informations de l'utilisateur
        /// </summary>
        public bool LoadLoginInfos()
        {

            FileInfo fi = new FileInfo(MCLib.MinecraftPath + USER_LOGIN_FILE);
            if (!fi.Exists)
                return false;

            try
            {

                byte[] buff = null;
                using (FileStream fs = fi.OpenRead())
                {
                    buff = new byte[fi.Length];
                    // Reads the whole file in one call, which limits it to files below 2 GB
                    // because of the int cast.
                    fs.Read(buff, 0, (int)fi.Length);
                    fs.Close();
                }

                DataString data = new DataString(buff);
                DataString data_d = null;

                // Tries decryption in the same order as SaveLoginInfos, and the first non-empty
                // result wins.
                if (DataString.IsNullOrEmpty(data_d))
                {
                    try
                    {
                        data_d = data.Decrypt_AES_net(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (DataString.IsNullOrEmpty(data_d))
                {
                    try
                    {
                        data_d = data.Decrypt_v2(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (DataString.IsNullOrEmpty(data_d))
                {
                    try
                    {
                        data_d = data.Decrypt(CRYPT_KEY);
                    }
                    catch (Exception) { }
                }

                if (!DataString.IsNullOrEmpty(data_d))
                {

                    string[] lines = data_d.StringASCIIBin.Split('\n');

                    // Split into at most three parts, so a password that contains § stays whole in
                    // cp[2].
                    string[] cp = lines[0].Split(new char[] { '§' }, 3);
                    if (cp.Count() == 3)
                    {
                        login = cp[0];
                        username = cp[1];
                        password = cp[2];

                        if (lines.Length > 2)
                        {

                            // Files with only IDs and no tokens still load, because the token
                            // fields are read only when enough parts exist.
                            cp = lines[1].Split('§');
                            user_unique_id = cp[0];
                            session_id = cp[1];
                            if (cp.Length >= 3)
                                access_token = cp[2];
                            if (cp.Length >= 4)
                                auth_access_token = cp[3];
                        }

                        if (lines.Length > 3)
                        {
                            // Cached directly, so userProperties returns this text until the
                            // dictionary gets entries.
                            user_properties = lines[2];
                        }

                        return true;
                    }

                }

            }
            catch (Exception)
            {
            }

            // Reached when the file is unreadable, no cipher works, the first line lacks three
            // fields, or any step throws.
            return false;

        }

        public bool DeleteLoginInfos()
        {

            // Like saving, this does nothing and reports success when no password login is active.
            if (login == null || password == null)
                return true;

            try
            {
                FileInfo fi = new FileInfo(MCLib.MinecraftPath + USER_LOGIN_FILE);
                if (fi.Exists)
                    fi.Delete();
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        #region THREADS

        /// <summary>
        /// Checks every 100 ms. When Sleep is false and more than two hours have passed, it signs
        /// in again. The timer resets only after a null (successful) result, so a failed refresh is
        /// tried again on the next pass.
        /// </summary>
        private void UpdateLoginThread()
        {

            DateTime last_ping = DateTime.Now;
            while (!dispose)
            {

                if (!Sleep)
                {

                    // 2h after last connection, a new authentification must be established
                    if (new TimeSpan(DateTime.Now.Ticks - last_ping.Ticks).TotalHours > 2d)
                    {

                        if (auth.MojangLogin(true) == null)
                            last_ping = DateTime.Now;

                    }

                }

                Thread.Sleep(100);

            }



        }

        /// <summary>
        /// The 150 ms wait is longer than one 100 ms loop pass, which gives the thread a chance to
        /// see the flag and exit before Abort is used.
        /// </summary>
        public void Dispose()
        {

            dispose = true;

            Thread.Sleep(150);

            if (t_update != null && t_update.ThreadState == ThreadState.Running)
                t_update.Abort();

        }

        #endregion

        #region ENUMS

        public enum eUserType
        {
            Legacy, Mojang
        }

        #endregion

        private bool dispose = false;

        /// <summary>
        /// While true, the refresh loop keeps polling but skips the two-hour check.
        /// </summary>
        public bool Sleep = false;

    }

}
