/*
 * Asks the update service, on a thread the constructor starts, for "Key: value" lines about the
 * newest launcher build and stores them in UpdateInfos, raising OnCheckUpdateComplete once they
 * parse. IsNewerVersionAvailable compares the served "Build" with the local build number. Run
 * downloads the file named by "Link" on a second thread, starts it and shuts the application down
 * through the window's dispatcher, while a failed download sets LastError and raises
 * OnDownloadComplete. Both events fire on worker threads, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;

namespace Launcher_vellelix
{
    /// <summary>
    /// Class AutoUpdate
    /// Vérifier s'il y a des nouvelles mises à jours
    /// </summary>
    public class AutoUpdate
    {
        public const string DOMAIN = "blocportail.example";
        public delegate void EventCheckUpdateComplete(AutoUpdate autoupdate);
        private string version;
        private int buildversion;
        /// <summary>
        /// Stays null until a reply with at least two non-empty lines arrives; Run and
        /// IsNewerVersionAvailable read its "Link" and "Build" keys.
        /// </summary>
        private Dictionary<string, string> update_infos = null;
        private bool is_version_checked = false;

        /// <summary>
        /// Version du Launcher
        /// </summary>
        public string Version
		{
			get { return version; }
			set { version = value; }
		}
        /// <summary>
        /// Version de la build
        /// </summary>
		public int Build
		{
			get { return buildversion; }
			set { buildversion = value; }
        }
        /// <summary>
        /// Informations sur l'update
        /// </summary>
        public Dictionary<string, string> UpdateInfos
        {
            get { return update_infos; }
            set { update_infos = value; }
        }

        /// <summary>
        /// Les infos de mise à jour sont elles analysées ?
        /// </summary>
        public bool IsVersionChecked
        {
            get { return is_version_checked; }
            set { is_version_checked = value; }
        }

        /// <summary>
        /// Evenement lorsque la vérification est accomplie
        /// </summary>
        public event EventCheckUpdateComplete OnCheckUpdateComplete;

        /// <summary>
        /// Evenement lorsque le téléchargement de la mise à jour a échoué
        /// </summary>
        public event EventCheckUpdateComplete OnDownloadComplete;

        /// <summary>
        /// Raison de l'échec de la mise à jour
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Constructeur de AutoUpdate
        /// </summary>
        /// <param name="version">Version du Launcher</param>
        /// <param name="buildversion">Version de la build du Launcher</param>
        public AutoUpdate(string version, int buildversion)
        {
            this.version = version;
            this.buildversion = buildversion;

            // The check starts before the constructor returns, so OnCheckUpdateComplete may
            // already have fired when a caller subscribes; IsVersionChecked shows whether it did.
            Thread ConnexionThread = new Thread(getUpdateInfos);
            ConnexionThread.Priority = ThreadPriority.Lowest;
            ConnexionThread.Name = "Check Update Launcher";
            ConnexionThread.Start();
        }

        /// <summary>
        /// Thread de récuperation des infos
        /// </summary>
        private void getUpdateInfos()
        {
            try
            {
                string data = MCLib.httpGET(string.Format("http://{0}/launcher/update.php?version={1}&buildversion={2}", DOMAIN, version, buildversion));

                data = data.Replace("\r", "");
                string[] lines = data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // A reply of zero or one line counts as no update information and leaves every
                // field unchanged.
                if (lines.Length <= 1) return;

                update_infos = new Dictionary<string, string>();
                foreach (string line in lines)
                {
                    // Splitting into at most two parts keeps any later colons in the value, so an
                    // address with its own colon stays whole; a literal backslash-n in a value
                    // becomes a real line break.
                    string[] info = line.Split(new char[] { ':' }, 2);
                    // A line without a colon, or a repeated key, throws here; the empty catch
                    // swallows it, so is_version_checked stays false and no event is raised.
                    update_infos.Add(info[0].Trim(), info[1].Replace("\\n", Environment.NewLine).Trim());
                }

                is_version_checked = true;

                if (OnCheckUpdateComplete != null) OnCheckUpdateComplete(this);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Télécharger et lancer la mise à jour
        /// </summary>
        /// <returns>false si aucune mise à jour n'est connue</returns>
        public bool Run(Window gui)
        {
            // Returns false without starting a thread when nothing was parsed or there is no
            // "Link" entry.
            if (update_infos == null || !update_infos.ContainsKey("Link")) return false;

            Thread DownloadThread = new Thread(new ParameterizedThreadStart(DownloadUpdate));
            DownloadThread.Priority = ThreadPriority.Lowest;
            DownloadThread.Name = "Download Update Launcher";
            DownloadThread.Start(gui);
            return true;
        }

        /// <summary>
        /// Thread de téléchargement de la mise à jour, puis fermeture du launcher pour qu'elle le remplace
        /// </summary>
        private void DownloadUpdate(object gui)
        {
            try
            {
                string link = update_infos["Link"];
                // The file is saved in the temp folder under the last segment of the link's path,
                // e.g. a path ending in "/launcher/Setup.exe" gives "Setup.exe".
                string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(link).LocalPath));
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(link, file);
                }
                // The application is shut down through the window's dispatcher because
                // Application.Current belongs to the UI thread; the return after it means
                // OnDownloadComplete is raised only after a failure.
                Process.Start(file);
                ((Window)gui).Dispatcher.Invoke(delegate { Application.Current.Shutdown(); });
                return;
            }
            catch (Exception e)
            {
                LastError = "Échec de la mise à jour : " + e.Message;
            }

            if (OnDownloadComplete != null) OnDownloadComplete(this);
        }

        /// <summary>
        /// Vérifier s'il y a une mise à jour
        /// </summary>
        /// <returns>true si mise à jour</returns>
        public bool IsNewerVersionAvailable()
        {
            if (!is_version_checked || update_infos == null) return false;
            // Throws if there is no "Build" key or it isn't an integer; "Build: 43" against a
            // local build of 42 gives true, an equal build gives false.
            return (int.Parse(update_infos["Build"]) > buildversion);
        }
    }
}
