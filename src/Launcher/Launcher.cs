/*
 * Starts the game as a Java process running MCLauncher.jar from the launcher's own folder, hides
 * the launcher window while it runs and shows it again when the process exits. Every Launch
 * overload ends in the four-argument one, which returns null on success or an error message. A
 * background thread waits for the process and returns to the window through its dispatcher, where
 * a non-zero exit code on a MainWindow shows an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Launcher_vellelix.Version;

namespace Launcher_vellelix.Launcher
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

        public string Launch(MinecraftVersion version, Window gui, bool demo)
        {
            return Launch(version, null, gui, demo);
        }

        public string Launch(Server serveur, Window gui)
        {
            // A null server yields a message instead of an exception; otherwise the server's
            // linked version is launched with demo off.
            if (serveur == null)
                return "Ce serveur n'est pas disponible.";
            return Launch(serveur.VersionInfos, serveur, gui, false);
        }

        public string Launch(MinecraftVersion version, Server serveur, Window gui, bool demo)
        {
            Gui = gui;

            String javabin = MCLib.GetJavaInstallationPath(false);
            // Version "1.6.2" and server "Survie" give "BlocPortail.example - 1.6.2 - Survie"; a
            // missing version or server drops its part.
            String title = TITLE_PREFIXE + (!String.IsNullOrEmpty(version.Version) ? " - " + version.Version : "") + (serveur == null ? "" : " - " + serveur.Name);
            string arg_jar = version.Jar;
            OptMemory memory = new OptMemory(OptMemory.DefaultValue);

            // Path backslashes are doubled and quotes in user values are backslash-escaped before
            // wrapping; the memory value sets both -Xmx and -Xms.
            string args = string.Format("-Xmx{11}M -Xms{11}M -jar \"{0}\" \"--parent-dir={2}\" \"--jar={3}\" \"--username={4}\" \"--session-id={5}\" \"--title={6}\" --x={7} --y={8} --width={9} --height={10} ",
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
                gui.Height,
                memory.Megabytes
                );

            if (serveur != null)
            {
                args += string.Format("\"--server={0}\" --port={1} ", EscapeQuotes(serveur.IP), serveur.Port);
            }
            if (demo)
            {
                args += "--demo ";
            }
            // A local version first fetches its missing libraries and assets synchronously, then
            // its whole command line is rebuilt from its JSON, replacing the server, window and
            // title options built above.
            if (version.IsLocal)
            {
                version.Download();
                args = version.getArguments(user, memory, demo);
            }

            try
            {
                // Launch touches the window directly, so it must run on the window's thread; a
                // failure to start comes back as its message and the window stays visible.
                Process process = Process.Start(javabin, args);
                Thread.Sleep(1000);
                Gui.Visibility = Visibility.Hidden;

                Thread MCThread = new Thread(new ParameterizedThreadStart(MCListener));
                MCThread.Priority = ThreadPriority.Lowest;
                MCThread.Start(process);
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

        private void MCListener(Object mc_process)
        {
            Process process = (Process)mc_process;

            try
            {
                // Exceptions are ignored so the window is always shown again.
                process.WaitForExit();
            }
            catch (Exception)
            {

            }

            Gui.Dispatcher.Invoke(
            (Action)delegate
            {
                Gui.Visibility = Visibility.Visible;
                Gui.Focus();
                if (process.HasExited && process.ExitCode != 0 && Gui is MainWindow)
                {
                    ((MainWindow)Gui).ShowMCExitError(process);
                }
            }, null);
        }
    }
}
