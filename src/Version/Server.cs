/*
 * Holds one game server's fixed settings and its live status (state, ping, slot counts, detected
 * version, player list), all of whose fields other code can set. Failures are debounced:
 * setStateOffline only marks the server offline once the error counter reaches its limit, and
 * setStateOnline resets that counter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Launcher_vellelix.Version
{ 
    public class Server
    {
        /// <summary>
        /// With the counter starting at 0, the fourth setStateOffline call with no setStateOnline
        /// in between is the first to mark the server offline.
        /// </summary>
        private const int MAX_ERROR = 3;

        public const string REF_FB = "FB";
        public const string REF_HC = "HC";
        public const string REF_SRP = "SRP";
        public const string REF_CREA = "CREA";

        public string Ref { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string IP { get; private set; }
        public int Port { get; private set; }
        public bool ForceVersion { get; private set; }
        public bool Enabled { get; private set; }
        public int LauncherVersion { get; private set; }
        public MinecraftVersion VersionInfos { get; set; }
        public APing SendPing { get; set; }

        public List<String> PlayerList { get; set; }
        /// <summary>
        /// null means not yet checked, true online, false offline after repeated failures.
        /// </summary>
        public bool? State {
            get;
            set;
        }
        public int Ping
        {
            get;
            set;
        }
        public int SlotUsed {
            get;
            set;
        }
        public int SlotMax {
            get;
            set;
        }
        public String RealVersion {
            get;
            set;
        }
        public String PlayVersion
        {
            get
            {
                // The configured Version wins when ForceVersion is set or no version was detected;
                // otherwise the detected RealVersion is used.
                if (ForceVersion || String.IsNullOrEmpty(RealVersion))
                {
                    return Version;
                }
                else
                {
                    return RealVersion;
                }
            }
        }

        private int error_counter;
		public Server( string ref_, string name, string version,  string ip, int port, bool force, bool enabled, int launcherversion)
        {
            this.Ref = ref_;
            this.Name = name;
            this.Version = version;
            this.IP = ip;
            this.Port = port;
            this.ForceVersion = force;
            this.Enabled = enabled;
            this.LauncherVersion = launcherversion;

            this.State = null;
            this.Ping = 0;
            // -1 marks the slot counts as unknown until they are set.
            this.SlotUsed = -1;
            this.SlotMax = -1;
            this.RealVersion = null;  
            this.PlayerList = null;
        }

        public bool IsUpdate()
        {
            // Without version info the server counts as not up to date.
            if (this.VersionInfos == null)
            {
                return false;
            }

            return this.VersionInfos.IsInstalled();
        }

        public void setStateOffline()
        {
            if(error_counter < MAX_ERROR)
            {
                error_counter++;
            }
            else
            {
                this.State = false;
                this.Ping = -1;
                // The counter stays at MAX_ERROR, so every later failure keeps the server offline
                // until setStateOnline runs.
                this.SlotUsed = 0;
            }
            
        }

        public void setStateOnline()
        {
            this.State = true;
            this.error_counter = 0;
        }
       
    }
}
