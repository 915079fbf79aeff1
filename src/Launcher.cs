using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Launcher_vellelix
{
    public class Launcher
    {
        public static readonly string CD = Environment.CurrentDirectory + Path.DirectorySeparatorChar;

        public const string TITLE_PREFIXE = "BlocPortail.example";

        UserLogin user;
        private Window Gui;

        public Launcher(UserLogin user)
        {
            this.user = user;
        }

        public string Launch(MinecraftVersion version, Window gui)
        {
            return Launch(version, null, gui);
        }

        public string Launch(Server serveur, Window gui)
        {
            return Launch(serveur.VersionInfos, serveur, gui);
        }

        public string Launch(MinecraftVersion version, Server serveur, Window gui)
        {
            Gui = gui;

            String javabin = MCLib.GetJavaInstallationPath(false);
            String title = TITLE_PREFIXE + (!String.IsNullOrEmpty(version.Version) ? " - " + version.Version : "") + (serveur == null ? "" : " - " + serveur.Name);
            string arg_jar = version.Jar;

            string args = string.Format("-Xmx1024M -Xms1024M -jar \"{0}\" \"--parent-dir={2}\" \"--jar={3}\" \"--username={4}\" \"--session-id={5}\" \"--title={6}\" --x={7} --y={8} --width={9} --height={10} ",
                Path.GetDirectoryName(Assembly.GetAssembly(typeof(Launcher)).CodeBase).Replace("file:\\", "") + Path.DirectorySeparatorChar + "MCLauncher.jar",
                MCLib.MinecraftBinPath.Replace("\\", "\\\\"),
                MCLib.MinecraftPath.Replace("\\", "\\\\"),
                MCLib.MinecraftBinPath.Replace("\\", "\\\\") + arg_jar,
                EscapeQuotes(user.Username),
                EscapeQuotes(user.SessionId),
                EscapeQuotes(title),
                gui.Left,
                gui.Top,
                gui.Width,
                gui.Height
                );

            if (serveur != null)
            {
                args += string.Format("\"--server={0}\" --port={1} ", EscapeQuotes(serveur.IP), serveur.Port);
            }

            try
            {
                Process process = Process.Start(javabin, args);
                Thread.Sleep(1000);
                Gui.Visibility = Visibility.Hidden;

                Thread MCThread = new Thread(new ParameterizedThreadStart(MCListener));
                MCThread.Priority = ThreadPriority.Lowest;
                MCThread.Start(process.Id);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        private static string EscapeQuotes(string value)
        {
            return value == null ? value : value.Replace("\"", "\\\"");
        }

        private void MCListener(Object process_id)
        {
            int pid = (int)process_id;

            try
            {
                while (Process.GetProcessById(pid) != null)
                {
                    Thread.Sleep(200);
                }
            }
            catch (Exception)
            {

            }

            Gui.Dispatcher.Invoke(
            (Action)delegate
            {
                Gui.Visibility = Visibility.Visible;
                Gui.Focus();
            }, null);
        }
    }
}
