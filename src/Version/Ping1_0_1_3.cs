/*
 * Queries a game server's status over TCP and writes the outcome into its Server object: online or
 * offline state, latency, slot counts, player names and reported version. APing.PingServeur owns
 * the connection, the 50 second timeout and the state update, while each subclass supplies the
 * byte exchange in SendPing and the reply decoding in ParsePingParams. Instanciate picks Ping1_7
 * for "1_7" and Ping1_0 for anything else. SetVersion lets a parsed reply switch to, or download,
 * the game version the server is played with through Serveurs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Lantelix.DataManager;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Launcher_vellelix.Version
{
	public abstract class APing
	{
		protected Serveurs serveurs;
		protected Server ping_serv;

		protected abstract int SendPing(ref DataString received_data, TimeSpan TimeOut, TcpClient sock, NetworkStream s);
		protected abstract bool ParsePingParams(DataString datas);
		public APing(Serveurs serveurs, Server ping_serv)
		{
			this.serveurs = serveurs;
			this.ping_serv = ping_serv;
		}
		public virtual int PingServeur()
		{
			// A disabled server is never contacted and reports -1.
			if (!ping_serv.Enabled)
				return -1;
			TimeSpan TimeOut = new TimeSpan(0, 0, 50);
			try
			{
				// Only the first resolved address is tried.
				IPAddress Address = Dns.GetHostAddresses(ping_serv.IP)[0];
				int pingTime = -1;
				DataString received_data = new DataString();
				using (TcpClient sock = new TcpClient(Address.AddressFamily))
				{
					sock.ReceiveTimeout = (int)TimeOut.TotalMilliseconds;
					sock.SendTimeout = (int)TimeOut.TotalMilliseconds;
					IAsyncResult result = sock.BeginConnect(Address, ping_serv.Port, null, null);
					WaitHandle wait = result.AsyncWaitHandle;
					try
					{
						// Closing the socket on timeout abandons the pending connect; the thrown
						// exception is caught below and marks the server offline.
						if (!result.AsyncWaitHandle.WaitOne(TimeOut, false))
						{
							sock.Close();
							throw new TimeoutException();
						}
						sock.EndConnect(result);
					}
					finally
					{
						wait.Close();
					}
					using (NetworkStream stream = sock.GetStream())
					{
						pingTime = SendPing(ref received_data, TimeOut, sock, stream);
						sock.Close();
					}
				}
				// A negative time or one reaching the timeout means offline even if bytes arrived;
				// only a timely, non-empty reply is parsed.
				if (pingTime < 0 || pingTime >= TimeOut.TotalMilliseconds)
				{
					ping_serv.setStateOffline();
				}
				else if (received_data != null && received_data.Length > 0)
				{
					ping_serv.State = true;
					ping_serv.Ping = pingTime;
					ping_serv.setStateOnline();
					ParsePingParams(received_data);
				}
				else
				{
					ping_serv.setStateOffline();
				}
			}
			catch (Exception)
			{
				ping_serv.setStateOffline();
			}
			return ping_serv.Ping;
		}

		protected virtual void SetVersion(string new_version)
		{
			// new_version is only recorded; the switch below is driven by PlayVersion, using that
			// version when installed and otherwise asking Serveurs to download it.
			ping_serv.RealVersion = new_version;
			if (ping_serv.PlayVersion != ping_serv.VersionInfos.Version)
			{
				if (serveurs.VersionList.ContainsKey(ping_serv.PlayVersion))
				{
					MinecraftVersion mc_version = serveurs.VersionList[ping_serv.PlayVersion];
					if (mc_version.IsInstalled())
					{
						ping_serv.VersionInfos = mc_version;
						return;
					}
					serveurs.Download(mc_version);
				}
			}
		}

		public static APing Instanciate(string ping_version, Serveurs serveurs, Server ping_serv)
		{
			switch (ping_version)
			{
				case "1_7":
					return new Ping1_7(serveurs, ping_serv);
				// Any other value, null included, falls through to Ping1_0.
				default:
				case "1_0":
					return new Ping1_0(serveurs, ping_serv);
			}
		}
	}
	public class Ping1_7 : APing
	{
		public Ping1_7(Serveurs serveurs, Server ping_serv) : base(serveurs, ping_serv) { }
		protected override int SendPing(ref DataString received_data, TimeSpan TimeOut, TcpClient sock, NetworkStream s)
		{
			DateTime debutPing = DateTime.Now;
			int timePass = 0;
			// The host and port from ping_serv are embedded in the first packet, and the next line
			// prefixes the whole packet with its own length as a single byte.
			DataString temp = new DataString(new byte[] { 0x00, 0x04 }) + new DataString((byte)ping_serv.IP.Length) + new DataString(ping_serv.IP) + new DataString((ushort)ping_serv.Port, true) + new DataString(new byte[] { 0x01 });
			temp = new DataString((byte)temp.Length) + temp;
			s.Write(temp.ByteArray, 0, temp.Length);
			s.Flush();
			// Each fixed 200 ms wait is added to timePass and subtracted from the measured time,
			// so the sleeps do not count as latency.
			Thread.Sleep(200);
			timePass += 200;
			// Drains any reply to the first packet so it does not mix with the response read
			// below.
			if (sock.Available > 0)
			{
				byte[] buffer = new byte[sock.ReceiveBufferSize];
				s.Read(buffer, 0, sock.ReceiveBufferSize);
			}
			temp = new DataString(new byte[] { 0x01, 0x00 });
			s.Write(temp.ByteArray, 0, temp.Length);
			s.Flush();
			Thread.Sleep(200);
			timePass += 200;
			// Nothing available after the second wait throws, which PingServeur turns into
			// offline.
			if (sock.Available == 0)
				throw new Exception("Aucune réponse du serveur");
			// 6 is a placeholder until more than six bytes have arrived; the real total then comes
			// from the reply header.
			int length = 6;
			do
			{
				byte[] receive_buffer = new byte[sock.ReceiveBufferSize];
				int byte_recu = sock.GetStream().Read(receive_buffer, 0, sock.ReceiveBufferSize);
				received_data += new DataString(receive_buffer).Cut(0, byte_recu);

				if (received_data.Length > length)
				{
					// E.g. a third byte of 10 expects 10 * 2 + 3 = 23 bytes.
					if (received_data[0] == 0xFF)
						length = received_data[2] * 2 + 3;
					else
					{
						// Longueur du paquet (VarInt) suivie du paquet
						int packet_length = 0, i = 0;
						// Seven bits per byte, lowest group first, while the high bit is set:
						// bytes 0x85 0x01 give 5 + (1 << 7) = 133 with i = 2, so 135 bytes are
						// expected.
						do packet_length |= (received_data[i] & 0x7F) << (7 * i); while ((received_data[i++] & 0x80) != 0);
						length = packet_length + i;
					}
				}
				Thread.Sleep(5);
			} while (received_data.Length < length && (DateTime.Now - debutPing) < TimeOut);

			TimeSpan result = DateTime.Now - debutPing;
			int pingTime = (int)result.TotalMilliseconds - timePass;
			// Clamped to at least 1 ms: 395 ms elapsed gives 395 - 400 = -5, which becomes 1 and
			// is still accepted as online.
			if (pingTime <= 1) pingTime = 1;
			return pingTime;
		}

		protected override bool ParsePingParams(DataString datas)
		{
			string s = datas.StringUTF8;
			// Skips the binary prefix so parsing starts at the first brace of the JSON status.
			s = s.Substring(s.IndexOf('{'));

			JObject json;
			try
			{
				json = JObject.Parse(s);
			}
			catch (Exception) { return false; }
			if (json == null)
				return false;
			// Cleared first and replaced only once the whole object has been read.
			ping_serv.PlayerList = null;
			List<string> PlayerList = new List<string>();
			foreach (KeyValuePair<string, JToken> root_element in json)
			{
				switch (root_element.Key)
				{
					case "players":
						foreach (KeyValuePair<string, JToken> players_element in (JObject)root_element.Value)
						{
							switch (players_element.Key)
							{
								case "max":
									ping_serv.SlotMax = (int)players_element.Value;
									break;
								case "online":
									ping_serv.SlotUsed = (int)players_element.Value;
									break;
								case "sample":
									foreach (JToken player in (JArray)players_element.Value)
									{
										string id = null, name = null;
										foreach (KeyValuePair<string, JToken> player_element in (JObject)player)
										{
											switch (player_element.Key)
											{
												case "id":
													id = (string)player_element.Value;
													break;
												case "name":
													name = (string)player_element.Value;
													break;
											}
										}
										// Only the name of each sampled player is kept.
										PlayerList.Add(name);
									}
									break;
							}
						}
						break;
					case "version":
						foreach (KeyValuePair<string, JToken> version_element in (JObject)root_element.Value)
						{

							switch (version_element.Key)
							{
								case "name":
									string version = CleanVersion((string)version_element.Value);
									SetVersion(version);
									break;
								case "protocol":
									break;
							}
						}
						break;
					case "description":
						break;
					case "favicon":
						break;
				}
			}
			ping_serv.PlayerList = PlayerList;
			return true;
		}

		protected string CleanVersion(string Version)
		{
			// Strings of six characters or fewer, like 1.12.2, pass through; longer ones keep the
			// first version-shaped number, e.g. Spigot 1.8.8 gives 1.8.8, or null when none is
			// found.
			if (Version.Length > 6)
			{
				Regex regex = new Regex(@"(^|\D)(?<version>\d{1,2}\.\d{1,2}(\.\d{1,2})?)(\D|$)");
				var match = regex.Match(Version);
				if (match.Success)
					return match.Groups["version"].Value;
				return null;
			}
			return Version;
		}
	}

	public class Ping1_0 : APing
	{
		public Ping1_0(Serveurs serveurs, Server ping_serv) : base(serveurs, ping_serv) { }
		protected override int SendPing(ref DataString received_data, TimeSpan TimeOut, TcpClient sock, NetworkStream s)
		{
			DateTime debutPing = DateTime.Now;

			// A single two-byte request with no fixed wait, so the elapsed time is returned whole.
			DataString Challenge = new DataString(new byte[] { 0xFE, 0x01 });
			s.Write(Challenge.ByteArray, 0, Challenge.Length);
			int length = 6;
			do
			{
				byte[] receive_buffer = new byte[sock.ReceiveBufferSize];
				int byte_recu = sock.GetStream().Read(receive_buffer, 0, sock.ReceiveBufferSize);
				received_data += new DataString(receive_buffer).Cut(0, byte_recu);

				if (received_data.Length > length)
				{
					// E.g. a third byte of 32 expects 32 * 2 + 3 = 67 bytes; a reply not starting
					// with 0xFF stops reading as soon as more than six bytes are in.
					if (received_data[0] == 0xFF)
						length = received_data[2] * 2 + 3;
					else
						break;
				}
				Thread.Sleep(5);
			} while (received_data.Length < length && (DateTime.Now - debutPing) < TimeOut);

			TimeSpan result = DateTime.Now - debutPing;
			return (int)result.TotalMilliseconds;
		}
		protected override bool ParsePingParams(DataString datas)
		{
			datas += new DataString(new byte[1]);
			datas.ToCut(4);
			string unicode = datas.StringUnicode;

			// The newer format is tried first: §1, then protocol, version, name, player count and
			// maximum separated by NUL characters; the older one is name§count§max.
			Regex regex_newversion = new Regex(@"§1\0(?<protocol>\d+)\0(?<version>[0-9.]+)\0(?<name>[^\0]*)\0(?<count>\d+)\0(?<max>\d+)");
			Match match = regex_newversion.Match(unicode);
			if (!match.Success)
			{
				Regex regex_oldversion = new Regex(@"(?<name>[^§]*)§(?<count>\d+)§(?<max>\d+)");
				match = regex_oldversion.Match(unicode);
			}
			if (match.Success)
			{
				ping_serv.SlotUsed = Int32.Parse(match.Groups["count"].Value);
				ping_serv.SlotMax = Int32.Parse(match.Groups["max"].Value);
				// Only the newer format carries a version group, so an older reply records
				// RealVersion as < 1.3 without touching the played version.
				if (match.Groups["version"].Success)
					SetVersion(match.Groups["version"].Value);
				else
					ping_serv.RealVersion = "< 1.3";
				return true;
			}
			// When neither format matches, slot counts and version stay as they were.
			return false;
		}
	}
}
