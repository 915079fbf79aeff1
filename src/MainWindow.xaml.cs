/*
 * Runs the launcher's main window, which moves from a login panel to a server and version panel
 * and can switch to self-update panels. The constructor resets every control and reloads saved
 * credentials. Window_Loaded starts the launcher update check, and a successful logon builds the
 * Launcher and Serveurs objects. Events from Serveurs then fill the version combo and refresh each
 * server's status, player count and play buttons. Those events and the updater callbacks can
 * arrive off the UI thread, so every control change goes through the Dispatcher. The static
 * VERSION and BUILD_VERSION are compared with each server's and version's LauncherVersion to
 * decide which play buttons may be used.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Launcher_vellelix.Launcher;
using Launcher_vellelix.Version;

namespace Launcher_vellelix
{
    public partial class MainWindow : Window
    {
        public static string VERSION;
        public static int BUILD_VERSION;

        /// <summary>
        /// Runs once before the first MainWindow is created or a static member is read, so both
        /// version fields and the protocol setting are ready before any updater or server object
        /// exists.
        /// </summary>
        static MainWindow()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Version version = assembly.GetName().Version;
            MainWindow.VERSION = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            MainWindow.BUILD_VERSION = version.Revision;

            // Process-wide ServicePointManager setting: every later ServicePointManager-based
            // request may negotiate TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Created only in user_OnLogon; RunVersion and RunServeur use it, so they only work after
        /// a logon.
        /// </summary>
        public Launcher_vellelix.Launcher.Launcher launch;
        /// <summary>
        /// Created in Window_Loaded rather than the constructor.
        /// </summary>
        public AutoUpdate autoUpdater;
        /// <summary>
        /// Null until InitServer runs after logon; Window_Closing and Window_IsVisibleChanged check
        /// for that.
        /// </summary>
        public Serveurs serveurs;
        /// <summary>
        /// Created with the window, so its OnLogon can be subscribed before saved credentials are
        /// read.
        /// </summary>
        public UserLogin user = new UserLogin();
        /// <summary>
        /// Set only by the demo button and passed to Launch only for solo and snapshot versions,
        /// not for server launches.
        /// </summary>
        public bool demo_mode;
        public bool Is64bit;

        /// <summary>
        /// Loaded from the Template.xaml resource dictionary when the window is constructed and
        /// applied to every player-list tooltip.
        /// </summary>
        private readonly Style ToolTipPlayerListStyle = (Style)((ResourceDictionary)Application.LoadComponent(new Uri("Template.xaml", UriKind.Relative)))["ToolTipPlayerList"];

        public MainWindow()
        {
            InitializeComponent();

            // The designer values are cleared so labels stay empty until real data arrives; the
            // per-server error, count and state controls stay hidden until the first status check.
            lblLoginError.Text = "";
            txtLogin.Text = "";
            txtPassword.Password = "";

            tb_Server_FB.Text = "";
            tb_Server_HC.Text = "";
            tb_Server_SRP.Text = "";
            tb_Server_CREA.Text = "";
            tbSnapshotVersion.Text = "";

            imgLoading.Visibility = Visibility.Hidden;
            imgLogo.Visibility = Visibility.Visible;
            imgCreeper.Visibility = Visibility.Visible;

            grdLogin.Visibility = Visibility.Visible;
            grdServer.Visibility = Visibility.Hidden;
            grdUpdating.Visibility = Visibility.Hidden;
            grdUpdate.Visibility = Visibility.Hidden;
            grdServerUpdate.Visibility = Visibility.Hidden;
            grdOptions.Visibility = Visibility.Hidden;

            tb_PlayerCount_Total.Visibility = Visibility.Hidden;
            img_State_FB.Visibility = Visibility.Hidden;
            img_State_HC.Visibility = Visibility.Hidden;
            img_State_SRP.Visibility = Visibility.Hidden;
            img_State_CREA.Visibility = Visibility.Hidden;

            tb_PlayerCount_FB.Visibility = Visibility.Hidden;
            tb_PlayerCount_HC.Visibility = Visibility.Hidden;
            tb_PlayerCount_SRP.Visibility = Visibility.Hidden;
            tb_PlayerCount_CREA.Visibility = Visibility.Hidden;

            tbErrorFB.Visibility = Visibility.Hidden;
            tbErrorHC.Visibility = Visibility.Hidden;
            tbErrorSRP.Visibility = Visibility.Hidden;
            tbErrorCrea.Visibility = Visibility.Hidden;

            tb_DescriptionLink.Visibility = Visibility.Hidden;
            tb_Date.Visibility = Visibility.Hidden;
            tbSnapshotNewsLink.Visibility = Visibility.Hidden;
            tbOffline.Visibility = Visibility.Hidden;

            this.Detect64bit();

            // For example VERSION "1.2.3", BUILD_VERSION 45 on a 64-bit system gives " (Version
            // 1.2.3 b45 x64)".
            this.Title += string.Format(" (Version {0} b{1} {2})", MainWindow.VERSION, MainWindow.BUILD_VERSION, (this.Is64bit ? "x64" : "x32"));

            this.imgLoading.StartAnimation();
            this.imgUpdatingServer.StartAnimation();

            // Subscribed before LoadLoginInfos and before any Connect call, so no logon result is
            // missed.
            this.user.OnLogon += new UserLogin.EventLogon(user_OnLogon);

            // Stored credentials also enable offline play, since butPlayOffline_Click can then
            // reuse the stored username.
            if (this.user.LoadLoginInfos())
            {
                this.txtLogin.Text = this.user.Login;
                this.txtPassword.Password = this.user.Password;
                this.chkRemember.IsChecked = true;
                this.butPlayOffline.IsEnabled = true;
            }
            if (App.OFFLINE)
            {
                this.butPlayOffline.IsEnabled = true;
            }

            this.cboMemory.Items.Clear();
            // One entry per preset memory size; the entry whose value equals the current
            // OptMemory.DefaultValue exactly starts selected, and none is selected if no preset
            // matches.
            foreach (float mem in OptMemory.DefaultValues)
            {
                ComboBoxItem item = new ComboBoxItem();
                OptMemory om = new OptMemory(mem);
                item.Content = om;
                if (mem == OptMemory.DefaultValue)
                {
                    item.IsSelected = true;
                }
                this.cboMemory.Items.Add(item);
            }

            this.chkActiveTwitch.IsChecked = OptTwitch.EnableTwitch;

            Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.autoUpdater = new AutoUpdate(MainWindow.VERSION, MainWindow.BUILD_VERSION);
            this.autoUpdater.OnCheckUpdateComplete += new AutoUpdate.EventCheckUpdateComplete(this.autoUpdater_OnCheckUpdateComplete);
            this.autoUpdater.OnDownloadComplete += new AutoUpdate.EventCheckUpdateComplete(this.autoUpdater_OnDownloadComplete);
            // La vérification a pu finir avant l'abonnement
            if (this.autoUpdater.IsVersionChecked)
                this.autoUpdater_OnCheckUpdateComplete(this.autoUpdater);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Both objects may hold running work, so both are disposed; serveurs is null if the
            // user never logged on.
            if (this.serveurs != null)
            {
                this.serveurs.Dispose();
            }
            if (this.user != null)
            {
                this.user.Dispose();
            }
        }

        /// <summary>
        /// Completion callback for Connect, PlayOffline and the demo mode. The whole body runs on
        /// the UI thread because the event may be raised from another thread.
        /// </summary>
        private void user_OnLogon(UserLogin user)
        {
            this.Dispatcher.Invoke(() => {
                // The login form is re-enabled before the error check, so after a failed login the
                // user can correct the fields and retry.
                this.grdLogin.IsEnabled = true;
                this.imgLoading.Visibility = Visibility.Hidden;
                if (user.IsLoginError())
                {
                    lblLoginError.Text = user.LoginError;
                    return;
                }
                // Credentials are saved or deleted only for a real online logon; an offline or
                // demo logon leaves the stored file untouched.
                if (!user.IsOfflineMode())
                {
                    bool result;
                    if (this.chkRemember.IsChecked.Value)
                    {
                        result = user.SaveLoginInfos();
                    }
                    else
                    {
                        result = user.DeleteLoginInfos();
                    }
                    if (!result)
                    {
                        MessageBox.Show("L'enregistrement de vos informations d'authentifications a échoué", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    this.tbOffline.Visibility = Visibility.Visible;
                }
                // The Launcher must exist before InitServer shows the server buttons, because
                // their handlers call this.launch directly.
                this.launch = new Launcher_vellelix.Launcher.Launcher(user);
                this.InitServer();
            });
        }

        private void Detect64bit()
        {
            this.Is64bit = MCLib.Is64bit();
        }

        /// <summary>
        /// Switches from the login panel to the server panel and creates the Serveurs object that
        /// reports versions and server states through the three events below.
        /// </summary>
        private void InitServer()
        {
            this.grdLogin.Visibility = Visibility.Hidden;
            this.grdServer.Visibility = Visibility.Visible;
            this.tb_PlayerCount_Total.Visibility = Visibility.Visible;
            this.tb_PlayerCount_Total.Text = "";
            this.grdServerUpdate.Visibility = Visibility.Visible;
            this.grdOptions.Visibility = Visibility.Visible;

            this.serveurs = new Serveurs(MainWindow.VERSION, MainWindow.BUILD_VERSION, user.Username);
            this.serveurs.OnCheckUpdateComplete += new Serveurs.EventCheckUpdateComplete(this.serverUpdater_OnCheckUpdateComplete);
            this.serveurs.OnVersionInstalled += new Serveurs.EventVersionInstalled(this.serverUpdater_OnVersionInstalled);

            this.serveurs.OnCheckedState += new Serveurs.EventCheckedState(this.serveurs_OnCheckedState);

            // The version combo and the solo button stay unusable until Serveurs reports its
            // version lists through OnCheckUpdateComplete.
            this.cboServerVersion.IsEnabled = false;
            this.cboServerVersion.Visibility = Visibility.Hidden;
            this.butPlaySolo.IsEnabled = false;
        }

        /// <summary>
        /// Fills the combo on a separate thread and refreshes the server controls on the calling
        /// thread. The thread's first step disables the combo again, so the enabled state set here
        /// only lasts until filling begins.
        /// </summary>
        private void serverUpdater_OnCheckUpdateComplete(Serveurs server_update)
        {
            new System.Threading.Thread(new System.Threading.ThreadStart(CreateComboVersion)) { Name = "Populate ComboList" }.Start();

            this.Dispatcher.Invoke(() =>
            {
                this.cboServerVersion.IsEnabled = true;
                this.cboServerVersion.Visibility = Visibility.Visible;
                this.butPlaySolo.IsEnabled = true;

            });

           UpdateServerInfos(server_update);
        }

        /// <summary>
        /// Runs on a worker thread and adds each ComboBoxItem through its own Dispatcher.Invoke.
        /// The order is a title, a release header, releases, a snapshot header, snapshots, a local
        /// header, the default jar, then local versions. Headers are disabled items with string
        /// content, so getSelectedVersion and UpdateComboVersion see them as non-versions.
        /// </summary>
        private void CreateComboVersion()
        {
            MCConfig.Trace(this, "CreateComboVersion()");

            Brush title_color    = Brushes.Green;
            Brush disabled_color = Brushes.Gray;

            this.Dispatcher.Invoke(() =>
            {
                this.cboServerVersion.IsEnabled = false;
                cboServerVersion.Items.Clear();
            });

            this.Dispatcher.Invoke(() =>
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = "-- Choisissez votre version --";
                cbi.Foreground = title_color;
                cbi.IsEnabled = false;
                cboServerVersion.Items.Add(cbi);

                cbi = new ComboBoxItem();
                cbi.Content = "-- Versions Releases --";
                cbi.Foreground = title_color;
                cbi.IsEnabled = false;
                cbi.FontWeight = FontWeights.Bold;
                cboServerVersion.Items.Add(cbi);
            });

            // IsInstalled is evaluated on this worker thread, outside the Invoke, and the lambda
            // only captures the result.
            foreach (var version in serveurs.VersionList)
            {
                bool is_installed = version.Value.IsInstalled();
                this.Dispatcher.Invoke(() =>
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Content = version.Value;
                    // Bold marks an installed release whose LauncherVersion this build satisfies;
                    // releases are never greyed out, even when offline.
                    if (is_installed &&
                        BUILD_VERSION >= version.Value.LauncherVersion)
                    {
                        cbi.FontWeight = FontWeights.Bold;
                    }
                    cboServerVersion.Items.Add(cbi);
                });
            }

            this.Dispatcher.Invoke(() =>
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = "-- Versions Snapshots --";
                cbi.Foreground = title_color;
                cbi.IsEnabled = false;
                cbi.FontWeight = FontWeights.Bold;
                cboServerVersion.Items.Add(cbi);
            });

            foreach (var version in serveurs.SnapshotList)
            {
                bool is_installed = version.Value.IsInstalled();
                this.Dispatcher.Invoke(() =>
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Content = version.Value;
                    // A snapshot is greyed only when it cannot be used and Serveurs is offline,
                    // because then it cannot be downloaded; online, a missing snapshot keeps the
                    // normal colour since selecting it offers an install.
                    if (! is_installed ||
                        BUILD_VERSION < version.Value.LauncherVersion)
                    {
                        if (this.serveurs.IsOffline)
                        {
                            cbi.Foreground = disabled_color;
                        }
                    }
                    else
                    {
                        cbi.FontWeight = FontWeights.Bold;
                    }
                    cboServerVersion.Items.Add(cbi);
                });

            }

            this.Dispatcher.Invoke(() =>
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = "-- Versions Locales --";
                cbi.Foreground = title_color;
                cbi.IsEnabled = false;
                cbi.FontWeight = FontWeights.Bold;
                cboServerVersion.Items.Add(cbi);
            });

            if (serveurs.DefaultMinecraft != null)
            {
                this.Dispatcher.Invoke(() =>
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    // The shared DefaultMinecraft object is renamed in place, so the new name is
                    // also seen wherever else that object is used.
                    serveurs.DefaultMinecraft.VersionName = "Votre minecraft.jar";
                    cbi.Content = serveurs.DefaultMinecraft;
                    if (!serveurs.DefaultMinecraft.IsInstalled())
                    {
                        if (this.serveurs.IsOffline)
                        {
                            cbi.Foreground = disabled_color;
                        }
                    }
                    else
                    {
                        cbi.FontWeight = FontWeights.Bold;
                    }
                    cboServerVersion.Items.Add(cbi);
                });
            }

            foreach (var version in serveurs.LocalList)
            {
                bool is_installed = version.Value.IsInstalled();
                this.Dispatcher.Invoke(() =>
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Content = version.Value;
                    if (! is_installed)
                    {
                        if (this.serveurs.IsOffline)
                        {
                            cbi.Foreground = disabled_color;
                        }
                    }
                    else
                    {
                        cbi.FontWeight = FontWeights.Bold;
                    }
                    cboServerVersion.Items.Add(cbi);
                });
            }

            this.Dispatcher.Invoke(() =>
            {
                // SelectedIndex is set while the combo is still disabled, so
                // cboServerVersion_SelectionChanged returns early for this initial selection. The
                // title item at index 0 makes getSelectedVersion fall back to serveurs.Release.
                cboServerVersion.SelectedIndex = 0;
                cboServerVersion.IsEnabled = true;
            });
        }

        /// <summary>
        /// Only adds bold to entries that became installed and allowed; it never removes bold. It
        /// reads Items directly, so it must run on the UI thread, as it does inside
        /// UpdateServerInfos.
        /// </summary>
        private void UpdateComboVersion()
        {
            MCConfig.Trace(this, "UpdateComboVersion()");

            foreach (var item in cboServerVersion.Items)
            {
                var cbi = item as ComboBoxItem;
                // Header items hold strings, so mc is null for them and they are skipped.
                var mc = cbi.Content as MinecraftVersion;

                if (mc != null &&
                    mc.IsInstalled() &&
                    MainWindow.BUILD_VERSION >= mc.LauncherVersion)
                {
                    cbi.FontWeight = FontWeights.Bold;
                }
            }
        }


        private void serverUpdater_OnVersionInstalled( MinecraftVersion server_version )
        {
            UpdateServerInfos(serveurs);
        }

        /// <summary>
        /// Sets one play button from its version, checking in order: null version, then a local
        /// version with nothing installed, then a build older than required, then not installed
        /// (install text, or disabled while downloading), else run text. Example: BUILD_VERSION 45
        /// and LauncherVersion 50 gives a disabled "Launcher pas à jour" button.
        /// </summary>
        private void UpdateServerInfosButton(Button but, MinecraftVersion version, string text_run, string text_install)
        {
            if (version == null)
            {
                but.IsEnabled = false;
                but.Content = "Serveur désactivé";
                return;
            }

            if (version.IsLocal && !version.IsInstalled())
            {
                but.IsEnabled = false;
                but.Content = "Installation corrompu";
                return;
            }

            // Provisional enabled state; the not-installed branch below replaces it, so an
            // uninstalled but allowed version gets an enabled install button.
            but.IsEnabled = version != null && !version.IsDownloading && 
                            MainWindow.BUILD_VERSION >= version.LauncherVersion;

            if (version != null && MainWindow.BUILD_VERSION < version.LauncherVersion)
            {
                but.Content = "Launcher pas à jour";
            }
            else if (version != null && !version.IsInstalled())
            {
                but.Content = version.IsDownloading ? "Installation en cours" : text_install;
                but.IsEnabled = !version.IsDownloading;
            }
            else
            {
                but.Content = text_run;
            }
        }

        /// <summary>
        /// Refreshes every enabled server's state image, error label and play button, then the solo
        /// and snapshot buttons. It hides the server update panel only when no enabled server needs
        /// updating and nothing is downloading. It returns silently if the server list has not
        /// arrived yet.
        /// </summary>
        private void UpdateServerInfos(Serveurs server_update)
        {
            if (server_update == null || server_update.ServerList == null)
            {
                return;
            }

            this.Dispatcher.Invoke(() =>
            {
                MCConfig.Trace(this, "UpdateServerInfos()");

                bool server_to_update = false;

                foreach (KeyValuePair<string, Server> entry in server_update.ServerList)
                {
                    Server server = entry.Value;
                    if (server.Enabled)
                    {
                        // The state image is clickable (MouseDown runs the server) only when the
                        // server is up to date and the session is online.
                        this.get_img_stateServer(server.Ref).IsEnabled = server.IsUpdate() && !user.IsOfflineMode();
                        bool but_enabled = false;
                        var label = get_tb_Error(server.Ref);
                        label.Text = "";
                        // Error priority, first match wins: offline session, launcher build too
                        // old for the server or its version, server not up to date, else the play
                        // button is enabled. Example: online, up to date, LauncherVersion 40 with
                        // BUILD_VERSION 45 leaves the label empty and enables the button.
                        if (user.IsOfflineMode())
                        {
                            label.Text = "Connexion impossible hors-ligne";
                        }
                        else if (server.LauncherVersion > MainWindow.BUILD_VERSION ||
                                 (server.VersionInfos != null && server.VersionInfos.LauncherVersion > MainWindow.BUILD_VERSION))
                        {
                            label.Text = "Veuillez mettre le launcher à jour";
                        }
                        else if (!server.IsUpdate())
                        {
                            // A not-up-to-date server whose version this build can handle is
                            // reported as installing; otherwise the version is reported as
                            // missing.
                            if (server.VersionInfos != null && server.VersionInfos.LauncherVersion <= MainWindow.BUILD_VERSION)
                            {
                                label.Text = "Installation en cours ...";
                            }
                            else
                            {
                                label.Text = "Version non installée";
                            }
                        }
                        else
                        {
                            but_enabled = true;
                        }
                        // The label is shown only when one of the branches above set a message.
                        label.Visibility = label.Text != "" ? Visibility.Visible : Visibility.Hidden;

                        this.get_but_Server(server.Ref).IsEnabled = but_enabled;

                        if (!server.IsUpdate())
                        {
                            server_to_update = true;
                        }
                    }
                }

                UpdateServerInfosButton(this.butPlaySolo, getSelectedVersion(), "Lancer Minecraft", "Installer cette version");

                var ss = this.serveurs.Snapshot;
                UpdateServerInfosButton(this.butPlaySnapshot, ss, "Lancer la Snapshot", "Installer la Snapshot");
                // Example: Version "X" with Alias "pre" shows "X (pre)"; with no alias only "X";
                // with no snapshot the text is cleared.
                this.tbSnapshotVersion.Text = ss != null ? ss.Version + (String.IsNullOrEmpty(ss.Alias) ? "" : " (" + ss.Alias + ")") : "";
                // The news link is only ever made visible here; it stays visible if a later
                // snapshot has no URL.
                if (ss != null && !String.IsNullOrEmpty(ss.URL))
                {
                    this.tbSnapshotNewsLink.Visibility = Visibility.Visible;
                }

                if (this.serveurs.isDownloading)
                {
                    server_to_update = true;
                }

                UpdateComboVersion();

                if (!server_to_update)
                {
                    this.grdServerUpdate.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        /// Index 0 (the title item) or -1 (no selection) maps to serveurs.Release. Any other index
        /// returns the item's MinecraftVersion, or null if its content is a header string.
        /// </summary>
        private MinecraftVersion getSelectedVersion()
        {
            if (this.cboServerVersion.SelectedIndex <= 0)
            {
                return this.serveurs.Release;
            }
            else
            {
                var cbi = this.cboServerVersion.SelectedItem as ComboBoxItem;
                return cbi.Content as MinecraftVersion;
            }
        }

        /// <summary>
        /// Per-server status callback. Strings are built on the calling thread and only the control
        /// updates are marshalled. A null State means the server has not been checked yet, so
        /// nothing changes. A false State gives an empty player count and no player list.
        /// </summary>
        private void serveurs_OnCheckedState(Server server)
        {
            if (!server.State.HasValue)
            {
                return;
            }

            string playerlist_format = null;

            var playercount_format = !server.State.Value ? null :
                    string.Format("{0} / {1}", server.SlotUsed, server.SlotMax);

            if (server.State.Value &&
                server.PlayerList != null)
            {
                var playerlist = new StringBuilder();

                int count = 0;
                // Names are joined with ", " and a line break follows the separator before every
                // tenth name after the first. Example: 12 players give ten names on the first line
                // and the last two on the second.
                foreach (var player in server.PlayerList)
                {
                    if (count > 0)
                    {
                        playerlist.Append(", ");
                        if ((count % 10) == 0)
                        {
                            playerlist.AppendLine();
                        }
                    }
                    
                    playerlist.Append(player);
                    count ++;
                }

                playerlist_format = playerlist.ToString();
            }

            Action delegate_check_state = () =>
            {
                if (server.VersionInfos != null)
                {
                    get_tb_Server(server.Ref).Text = server.VersionInfos.VersionName;
                }

                var tb = get_tb_PlayerCount(server.Ref);

                tb.Visibility = Visibility.Visible;
                tb.Text = playercount_format;

                // The tooltip is replaced only when there is a list to show; otherwise the
                // previous tooltip stays on the control.
                if (! String.IsNullOrEmpty(playerlist_format))
                {
                    var tt = new ToolTip();
                    tt.Content = playerlist_format;
                    tt.Style = this.ToolTipPlayerListStyle;
                    tb.ToolTip = tt;
                }

                this.get_img_stateServer(server.Ref).Visibility = Visibility.Visible;
                // Pack URI into this assembly's Images folder, with the file name chosen by
                // getPingImage.
                this.get_img_stateServer(server.Ref).Source = new BitmapImage(new Uri("/Launcher-vellelix;component/Images/" + getPingImage(server), UriKind.Relative));
            };

            // tb_Server_FB belongs to this window, so its Dispatcher is the window's, and
            // CheckAccess tells whether this callback is already on the UI thread.
            if (this.tb_Server_FB.Dispatcher.CheckAccess())
            {
                delegate_check_state();
            }
            else
            {
                this.Dispatcher.Invoke(delegate_check_state);
            }

            // Called outside the delegate because it does its own thread check.
            UpdateTotalPlayerCount();
        }

        /// <summary>
        /// Sums only positive slot counts, so servers reporting zero or negative values add
        /// nothing. Example: 20/50 and -1/-1 give "20 / 50"; if every SlotMax is zero or less the
        /// total text is empty.
        /// </summary>
        private void UpdateTotalPlayerCount()
        {
            int slot_max  = 0;
            int slot_used = 0;

            foreach (var entry in serveurs.ServerList)
            {
                var server = entry.Value;

                slot_max  += server.SlotMax  > 0 ? server.SlotMax  : 0;
                slot_used += server.SlotUsed > 0 ? server.SlotUsed : 0;
            }

            var count_str = slot_max > 0 ? string.Format("{0} / {1}", slot_used, slot_max) : "";

            if (this.tb_PlayerCount_Total.Dispatcher.CheckAccess())
            {
                tb_PlayerCount_Total.Text = count_str;
            }
            else
            {
                tb_PlayerCount_Total.Dispatcher.Invoke(() =>
                {
                    tb_PlayerCount_Total.Text = count_str;

                });
            }
        }

        /// <summary>
        /// Bands: zero or less gives ping-0, up to 100 gives ping-4, up to 200 gives ping-3, up to
        /// 500 gives ping-2, above 500 gives ping-1. Example: a ping of 150 picks ping-3.png.
        /// </summary>
        private String getPingImage(Server server)
        {
            if (server.Ping <= 0)
            {
                return "ping-0.png";
            }
            else if (server.Ping <= 100)
            {
                return "ping-4.png";
            }
            else if (server.Ping <= 200)
            {
                return "ping-3.png";
            }
            else if (server.Ping <= 500)
            {
                return "ping-2.png";
            }
            else
            {
                return "ping-1.png";
            }
        }

        /// <summary>
        /// This helper and the four below map a server Ref to its control. An unknown Ref returns
        /// null, and callers use the result without a null check, so every server Ref must be one
        /// of the four constants.
        /// </summary>
        private TextBlock get_tb_Server(string ServRef)
        {
            switch (ServRef)
            {
                case Server.REF_FB:   return this.tb_Server_FB;
                case Server.REF_HC:   return this.tb_Server_HC;
                case Server.REF_SRP:  return this.tb_Server_SRP;
                case Server.REF_CREA: return this.tb_Server_CREA;
            }
            return null;
        }

        private Button get_but_Server(string ServRef)
        {
            switch (ServRef)
            {
                case Server.REF_FB:   return this.but_Server_FB;
                case Server.REF_HC:   return this.but_Server_HC;
                case Server.REF_SRP:  return this.but_Server_RP;
                case Server.REF_CREA: return this.but_Server_Crea;
            }
            return null;
        }

        private Image get_img_stateServer(string ServRef)
        {
            switch (ServRef)
            {
                case Server.REF_FB:   return this.img_State_FB;
                case Server.REF_HC:   return this.img_State_HC;
                case Server.REF_SRP:  return this.img_State_SRP;
                case Server.REF_CREA: return this.img_State_CREA;
            }
            return null;
        }

        private TextBlock get_tb_PlayerCount(string ServRef)
        {
            switch (ServRef)
            {
                case Server.REF_FB:   return this.tb_PlayerCount_FB;
                case Server.REF_HC:   return this.tb_PlayerCount_HC;
                case Server.REF_SRP:  return this.tb_PlayerCount_SRP;
                case Server.REF_CREA: return this.tb_PlayerCount_CREA;
            }
            return null;
        }

        private TextBlock get_tb_Error(string ServRef)
        {
            switch (ServRef)
            {
                case Server.REF_FB:   return this.tbErrorFB;
                case Server.REF_HC:   return this.tbErrorHC;
                case Server.REF_SRP:  return this.tbErrorSRP;
                case Server.REF_CREA: return this.tbErrorCrea;
            }
            return null;
        }

        /// <summary>
        /// The form is disabled and the spinner shown before validation. On a validation failure
        /// both are restored here. Otherwise they are restored by user_OnLogon when Connect reports
        /// back.
        /// </summary>
        private void butConnect_Click(object sender, RoutedEventArgs e)
        {
            this.grdLogin.IsEnabled = false;
            lblLoginError.Text = "";
            this.imgLoading.Visibility = Visibility.Visible;
            // Short-circuit: an empty login shows only the login message, and the password is not
            // checked.
            if (!this.CheckLogin() || !this.CheckPassword())
            {
                this.grdLogin.IsEnabled = true;
                this.imgLoading.Visibility = Visibility.Hidden;
                return;
            }
            this.user.Connect(this.txtLogin.Text, this.txtPassword.Password);
        }

        /// <summary>
        /// Picks the offline username. Outside App.OFFLINE, a username already known to the user
        /// object wins. Otherwise the login field is required, and the stored username is reused
        /// only when the field still matches the stored login.
        /// </summary>
        private void butPlayOffline_Click(object sender, RoutedEventArgs e)
        {
            string username;

            if (!App.OFFLINE &&
                this.user != null &&
                !string.IsNullOrEmpty(this.user.Username))
            {
                username = this.user.Username;
            }
            else
            {
                if (!this.CheckLogin())
                {
                    return;
                }
                username = this.user != null && this.user.Login == this.txtLogin.Text ?
                           this.user.Username : this.txtLogin.Text;
            }
            this.user.PlayOffline(username);
            this.tbOffline.Text = "Vous êtes actuellement en mode hors-ligne";
        }

        /// <summary>
        /// Demo uses the same offline path with a fixed name and sets demo_mode, which RunVersion
        /// later passes to Launch.
        /// </summary>
        private void butDemo_Click(object sender, RoutedEventArgs e)
        {
            this.demo_mode = true;
            this.user.PlayOffline("Demo");
            this.tbOffline.Text = "Vous êtes actuellement en mode demo";
        }

        private bool CheckLogin()
        {
            if (string.IsNullOrEmpty(this.txtLogin.Text))
            {
                MessageBox.Show("Veuillez entrer votre login Minecraft", this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }

        private bool CheckPassword()
        {
            if (string.IsNullOrEmpty(this.txtPassword.Password))
            {
                MessageBox.Show("Veuillez entrer votre mot de passe Minecraft", this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }

        /// <summary>
        /// setUpdating runs only when Run reports success; the outcome arrives later through
        /// autoUpdater_OnDownloadComplete.
        /// </summary>
        private void tbUpdateDownload_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.autoUpdater.Run(this))
            {
                this.setUpdating(true, null);
            }
        }

        /// <summary>
        /// Hides every other panel and shows the update panel. In downloading mode it shows the
        /// animation and disables the home button. Otherwise it shows the error text and the link
        /// taken from UpdateInfos["Link"], which must then contain that key.
        /// </summary>
        private void setUpdating(bool downloading, string error)
        {
            grdLogin.Visibility = Visibility.Hidden;
            grdServer.Visibility = Visibility.Hidden;
            grdOptions.Visibility = Visibility.Hidden;
            this.tb_PlayerCount_Total.Visibility = Visibility.Hidden;
            this.grdUpdating.Visibility = Visibility.Visible;

            if (downloading)
            {
                this.tbUpdating.Visibility = Visibility.Visible;
                this.tbUpdateFailled.Visibility = Visibility.Hidden;
                this.imgUpdating.Visibility = Visibility.Visible;
                this.imgUpdating.StartAnimation();
                this.but_Acceuil.IsEnabled = false;
                this.tbInfoLinkUpdate.Visibility = Visibility.Hidden;
                this.tbLinkUpdate.Visibility = Visibility.Hidden;
                this.tbLinkUpdate.Text = "";
                return;
            }
            this.tbUpdating.Visibility = Visibility.Hidden;
            this.tbUpdateFailled.Visibility = Visibility.Visible;
            this.tbUpdateFailled.Text = error;
            this.imgUpdating.Visibility = Visibility.Hidden;
            this.imgUpdating.StopAnimation();
            this.but_Acceuil.IsEnabled = true;
            this.tbInfoLinkUpdate.Visibility = Visibility.Visible;
            this.tbLinkUpdate.Visibility = Visibility.Visible;
            this.tbLinkUpdate.Text = this.autoUpdater.UpdateInfos["Link"];
        }

        /// <summary>
        /// Always returns to the login panel, whatever panel was shown before the update started.
        /// </summary>
        private void but_Acceuil_Click(object sender, RoutedEventArgs e)
        {
            grdLogin.Visibility = Visibility.Visible;
            grdUpdating.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// May be called from the updater's thread or directly from Window_Loaded; in both cases
        /// the banner is filled through the Dispatcher. It reads the "Version", "Build" and "Info"
        /// entries of UpdateInfos.
        /// </summary>
        private void autoUpdater_OnCheckUpdateComplete(AutoUpdate autoupdate)
        {
            if (autoupdate.IsNewerVersionAvailable())
            {
                this.Dispatcher.Invoke(() => {
                    this.grdUpdate.Visibility = Visibility.Visible;
                    this.lblUpdateVersion.Content = string.Format("{0} Build {1}", autoupdate.UpdateInfos["Version"], autoupdate.UpdateInfos["Build"]);
                    this.lblUpdateInfo.Text = autoupdate.UpdateInfos["Info"];
                });
            }
        }

        /// <summary>
        /// Switches the update panel to its result view, showing LastError as the message and
        /// re-enabling the home button.
        /// </summary>
        private void autoUpdater_OnDownloadComplete(AutoUpdate autoupdate)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.setUpdating(false, autoupdate.LastError);

            });
        }

        private void tbLink_MouseEnter(object sender, MouseEventArgs e)
        {
            var tb = sender as TextBlock;
            tb.Foreground = Brushes.Lime;
        }

        private void tbLink_MouseLeave(object sender, MouseEventArgs e)
        {
            var tb = sender as TextBlock;
            // Restores the fixed green link colour that tbLink_MouseEnter replaced with lime.
            tb.Foreground = new SolidColorBrush(Color.FromArgb(255, 4, 161, 4));
        }

        private void tbLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBlock;
            if (tb != null && tb.Text.StartsWith("https://"))
            {
                Process.Start(tb.Text);
            }
            else
            {
            	Process.Start("https://launcher-home.example/");
            }
        }

        private void imgLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Each server button and state image passes its own Ref constant to RunServeur.
        /// </summary>
        private void but_Server_FB_Click(object sender, RoutedEventArgs e)
        {
            this.RunServeur(Server.REF_FB);
        }

        private void but_Server_HC_Click(object sender, RoutedEventArgs e)
        {
            this.RunServeur(Server.REF_HC);
        }

        private void but_Server_RP_Click(object sender, RoutedEventArgs e)
        {
            this.RunServeur(Server.REF_SRP);
        }

        private void but_Server_Crea_Click(object sender, RoutedEventArgs e)
        {
            this.RunServeur(Server.REF_CREA);
        }
        
        private void img_State_FB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.RunServeur(Server.REF_FB);
        }

        private void img_State_HC_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.RunServeur(Server.REF_HC);
        }

        private void img_State_SRP_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.RunServeur(Server.REF_SRP);
        }

        private void img_State_CREA_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.RunServeur(Server.REF_CREA);
        }

        private void butPlaySolo_Click(object sender, RoutedEventArgs e)
        {
            var version = getSelectedVersion();
            RunVersion(version, this.butPlaySolo);
        }

        private void butPlaySnapshot_Click(object sender, RoutedEventArgs e)
        {
            var version = this.serveurs.Snapshot;
            RunVersion(version, this.butPlaySnapshot);
        }

       /// <summary>
       /// Callers use versions whose buttons UpdateServerInfosButton enables only for non-null
       /// versions. A version that is not installed is downloaded when online, and its button stays
       /// disabled until the next refresh. An installed version is launched, with demo_mode passed
       /// along.
       /// </summary>
       private void RunVersion( MinecraftVersion version, Button but )
       {
            if (!version.IsInstalled())
            {
                if (! this.serveurs.IsOffline)
                {
                    // The update panel is shown again because UpdateServerInfos may have hidden
                    // it; isDownloading keeps it visible on the next refresh.
                    this.grdServerUpdate.Visibility = Visibility.Visible;
                    this.serveurs.Download(version);
                    if (but != null)
                    {
                        but.IsEnabled = false;
                    }
                }
                else
                {
                    MessageBox.Show("Connexion internet indisponible actuellement, le launcher fonctionne actuellement en mode hors-ligne.");
                }
            }
            else
            {
                this.RunCheckError(this.launch.Launch(version, this, this.demo_mode));
            }
       }

        /// <summary>
        /// Uses the server indexer of Serveurs and the Launch overload without the demo flag.
        /// </summary>
        private void RunServeur( string server_ref )
        {
            this.RunCheckError(this.launch.Launch(this.serveurs[server_ref], this));
        }

        /// <summary>
        /// Launch returns null on success; any other string is shown as an error.
        /// </summary>
        private void RunCheckError( string error_message )
        {
            if (error_message != null)
            {
                MessageBox.Show(error_message, this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void txtLogin_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.txtPassword.Focus();
            }
        }

        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the password field submits the form; the handler ignores its event
                // argument, so null is passed.
                this.butConnect_Click(sender, null);
            }
        }

        /// <summary>
        /// Puts Serveurs to sleep while the window is hidden and wakes it when shown again; before
        /// logon there is no Serveurs object to update.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isInVisible = !((Window)sender).IsVisible;

            if (this.serveurs != null)
            {
                this.serveurs.Sleep = isInVisible;
            }
        }

        private void cboServerVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while CreateComboVersion fills the combo, including the initial
            // SelectedIndex = 0.
            if (! this.cboServerVersion.IsEnabled)
            {
                return;
            }

            var version = getSelectedVersion();

            this.tb_DescriptionLink.Visibility = String.IsNullOrEmpty(version.URL) ? Visibility.Hidden : Visibility.Visible;
            this.tb_Date.Visibility = !version.Date.HasValue ? Visibility.Hidden : Visibility.Visible;

            if (version.Date.HasValue)
            {
                // Short date in the current culture's format.
                this.tb_Date.Text = version.Date.Value.ToShortDateString();
            }

            // The solo play button depends on the selected version, so server and button states
            // are refreshed after every selection.
            UpdateServerInfos(serveurs);
        }

        private void tb_DescriptionLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!this.cboServerVersion.IsEnabled)
            {
                return;
            }
            var cbi  = this.cboServerVersion.SelectedItem as ComboBoxItem;
            var vers = cbi.Content as MinecraftVersion;

            // Only absolute http or https URLs are opened; the same check guards the snapshot news
            // link below.
            if (vers != null && IsWebLink(vers.URL))
            {
                Process.Start(vers.URL);
            }
        }

        private void tb_tbSnapshotNewsLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.serveurs == null)
            {
                return;
            }

            var vers = this.serveurs.Snapshot;
            if (vers != null && IsWebLink(vers.URL))
            {
                Process.Start(vers.URL);
            }            
        }

        /// <summary>
        /// Example: an absolute https address returns true, while a relative path, a file URI or an
        /// empty string returns false.
        /// </summary>
        private static bool IsWebLink(string url)
        {
            Uri uri;
            return !string.IsNullOrEmpty(url) &&
                   Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Must be called after p has exited, because Process.ExitCode throws for a running
        /// process.
        /// </summary>
        public void ShowMCExitError(Process p)
        {
            MessageBox.Show("Une erreur s'est produite lors de l'éxecution de Minecraft." + Environment.NewLine + "Code d'erreur : " + p.ExitCode, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void chkActiveTwitch_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the checkbox state straight into the shared OptTwitch option that the
            // constructor read.
            OptTwitch.EnableTwitch = this.chkActiveTwitch.IsChecked.Value;
        }

        private void cboMemory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers a selection change that leaves nothing selected, such as the
            // Items.Clear in the constructor.
            var item = this.cboMemory.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                OptMemory.DefaultValue = ((OptMemory)item.Content).Value;
            }
        }

        private void butCloseUpdate_Click(object sender, RoutedEventArgs e)
        {
            this.grdUpdate.Visibility = Visibility.Hidden;
        }
    }
}
