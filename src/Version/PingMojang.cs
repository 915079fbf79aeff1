/*
 * Polls a status endpoint on a background thread and keeps a table of sites marked up or down,
 * which callers read through getState. The constructor marks the status server's own entry Unknow
 * and starts the polling thread at lowest priority. Each cycle downloads the status text, parses
 * it, raises OnPingUpdated, then waits about five seconds. Setting Sleep pauses polling, and
 * Dispose sets a flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Threading;
using System.Threading;
using Launcher_vellelix.Version;

using Lantelix.DataManager;
using System.Text.RegularExpressions;

namespace Launcher_vellelix.Version
{
    public class PingMojang:IDisposable
    {

        public enum EState
        {
            /// <summary>
            /// Unknow is what getState returns for any site that no response has named.
            /// </summary>
            Unknow, Off, On
        }

        private const string STATUS_SERVER = "status.mojang.com";
        /// <summary>
        /// Seconds between polls; the wait is split into one-second sleeps so the loop notices
        /// disposal within about a second.
        /// </summary>
        private const int TEST_EVERY_SECOND = 5;

        public event EventPingUpdated      OnPingUpdated;

        public delegate void         EventPingUpdated (PingMojang ping_tool);

        protected Dictionary<string, EState> States = new Dictionary<string, EState>();

        private bool dispose = false;

        private Thread t_ping;

        /// <summary>
        /// When true the loop skips polling and only idles in 100 ms steps, so the table keeps its
        /// last values.
        /// </summary>
        public bool Sleep; 

        public PingMojang()
        {
            // Seeded so the status server's own entry exists before the first poll finishes.
            States.Add(STATUS_SERVER, EState.Unknow);
            

            t_ping = new Thread(PingThread);
            t_ping.Name = "Ping des serveurs Mojang";
            t_ping.Priority = ThreadPriority.Lowest;
            t_ping.Start();

        }

        public EState getState(string site)
        {
            lock (States)
            {
                if (States.ContainsKey(site))
                    return States[site];
            }
            return EState.Unknow;
        }

        private void PingThread()
        {
            while (!dispose)
            {
                if (!Sleep)
                {
                    UpdateStatus();

                    for(int i = 0; i < TEST_EVERY_SECOND; i++)
                    {
                        if (dispose)
                            return;
                        Thread.Sleep(1000);
                    }
                }

                // Keeps the paused loop from spinning, and adds 100 ms after each normal wait.
                Thread.Sleep(100);
            }
        }
        private void UpdateStatus()
        {
            try
            {
                // Any failure while downloading or parsing marks the status server Off, and the
                // event is raised either way.
                using (WebClient client = new WebClient())
                {
                    DataString s = new DataString(client.DownloadData(MCConfig.URL_STATUS));

                    Parse(s.StringASCIIBin);
                }
            }
            catch (Exception) { States[STATUS_SERVER] = EState.Off; }

            if (OnPingUpdated != null)
                OnPingUpdated.Invoke(this);
        }

        private void Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                States[STATUS_SERVER] = EState.Off;
                return;
            }

            // Matches flat {"name":"colour"} pairs, e.g. {"session.example":"green"} gives site
            // session.example with state On; any other colour, such as red, counts as Off.
            Regex rgx = new Regex(@"{""(?<site>(\w|\.)+)"":""(?<state>\w+)""}");

            MatchCollection mc = rgx.Matches(json);

            // Text with no matching pair is treated the same as an unreachable server.
            if (mc.Count == 0)
            {
                States[STATUS_SERVER] = EState.Off;
                return;
            }

            foreach (Match m in mc)
            {
                string site = m.Groups["site"].Value;
                EState state = m.Groups["state"].Value == "green" ? EState.On : EState.Off;

                lock (States)
                {
                    // Sites are added the first time they appear, so the table grows to every name
                    // ever reported.
                    if (States.ContainsKey(site))
                    {
                        States[site] = state;
                    }
                    else
                    {
                        States.Add(site, state);
                    }
                }
            }
            // Reached only when at least one pair parsed, so the status server itself counts as
            // reachable.
            States[STATUS_SERVER] = EState.On;
        }

        public void Dispose()
        {
            dispose = true;
            // Gives the loop, which checks the flag at least once a second, time to exit before
            // the abort fallback.
            Thread.Sleep(150);

            if(t_ping != null && t_ping.ThreadState == ThreadState.Running)
                t_ping.Abort();
        }
    }
}
