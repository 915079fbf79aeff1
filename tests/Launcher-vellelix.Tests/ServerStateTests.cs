/*
 * Tests the server ping implementations against a one-shot TCP server on loopback. GameServer
 * accepts one client on a background thread and lets the test's callback read and record what the
 * client sent and build the reply. It writes that reply, then drains the connection until the
 * client closes it. Each test then runs PingServeur from APing.Instanciate and checks the fields
 * it filled in on the Server. The last test checks that a server marked online stays online
 * through three failed pings in a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Launcher_vellelix.Version;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class ServerStateTests
    {
        /// <summary>
        /// A game server on 127.0.0.1 that answers one ping: it checks what the client sent and writes the answer.
        /// </summary>
        static int GameServer(Func<NetworkStream, byte[]> answer)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] reply = answer(stream);
                        stream.Write(reply, 0, reply.Length);
                        // Read returns 0 only once the client has closed its side, so the
                        // connection stays open until the client is done.
                        while (stream.Read(new byte[256], 0, 256) > 0) { }
                    }
                }
                catch (Exception) { }
                finally { listener.Stop(); }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static byte[] Read(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            // NetworkStream.Read may return fewer bytes than asked for, hence the loop.
            for (int read = 0; read < length;)
                read += stream.Read(buffer, read, length - read);
            return buffer;
        }

        static Server NewServer(string version, int port)
        {
            Server server = new Server(Server.REF_FB, "Freebuild", version, "127.0.0.1", port, false, true, 0);
            server.VersionInfos = new MinecraftVersion(version, "minecraft-" + version + ".jar", "http://127.0.0.1/");
            return server;
        }

        [Theory]
        [InlineData("§1\u00004\u00001.6.4\u0000Un serveur\u00005\u000020", "1.6.4")]
        [InlineData("Un serveur§5§20", "< 1.3")]
        public void Ping1_0ReadsTheServerState(string text, string version)
        {
            List<byte[]> received = new List<byte[]>();
            int port = GameServer(stream =>
            {
                received.Add(Read(stream, 2));
                byte[] utf16 = Encoding.BigEndianUnicode.GetBytes(text);
                return new byte[] { 0xFF, 0, (byte)text.Length }.Concat(utf16).ToArray();
            });
            Server server = NewServer("1.6.4", port);

            APing.Instanciate("1_0", null, server).PingServeur();

            // The client must send exactly FE 01 before the server answers.
            Assert.Equal(new byte[] { 0xFE, 0x01 }, received.Single());
            Assert.True(server.State);
            Assert.True(server.Ping > 0);
            Assert.Equal(5, server.SlotUsed);
            Assert.Equal(20, server.SlotMax);
            Assert.Equal(version, server.RealVersion);
        }

        /// <summary>
        /// A VarInt holds 7 bits per byte, lowest group first, with the high bit set on every byte
        /// except the last. For example, 300 gives 0xAC 0x02.
        /// </summary>
        static byte[] VarInt(int value)
        {
            List<byte> bytes = new List<byte>();
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
            return bytes.ToArray();
        }

        [Fact]
        public void Ping1_7ReadsTheServerStateAndPlayers()
        {
            List<byte[]> received = new List<byte[]>();
            int port = GameServer(stream =>
            {
                // The first byte is the handshake's length, and that many bytes are then recorded.
                received.Add(Read(stream, Read(stream, 1)[0]));
                // Next comes the status request: length 1, packet id 0.
                received.Add(Read(stream, 2));
                byte[] json = Encoding.UTF8.GetBytes("{\"version\":{\"name\":\"Spigot 1.7.10\",\"protocol\":5},\"players\":{\"max\":50,\"online\":2,\"sample\":[{\"name\":\"Alice\",\"id\":\"a\"},{\"name\":\"Bob\",\"id\":\"b\"}]},\"description\":{\"text\":\"Un serveur\"}}");
                byte[] packet = new byte[] { 0x00 }.Concat(VarInt(json.Length)).Concat(json).ToArray();
                // The reply is packet id 0, then the JSON's VarInt length and the JSON itself, all
                // prefixed by the VarInt length of the whole packet.
                byte[] reply = VarInt(packet.Length).Concat(packet).ToArray();
                // The reply comes in two reads, as a long one does
                stream.Write(reply, 0, 20);
                Thread.Sleep(500);
                // GameServer writes this remainder after the pause.
                return reply.Skip(20).ToArray();
            });
            Server server = NewServer("1.7.10", port);

            APing.Instanciate("1_7", null, server).PingServeur();

            byte[] handshake = new byte[] { 0x00, 0x04, 9 }.Concat(Encoding.ASCII.GetBytes("127.0.0.1")).Concat(new byte[] { (byte)(port >> 8), (byte)port, 0x01 }).ToArray();
            Assert.Equal(handshake, received[0]);
            Assert.Equal(new byte[] { 0x01, 0x00 }, received[1]);
            Assert.True(server.State);
            Assert.True(server.Ping > 0);
            Assert.Equal(2, server.SlotUsed);
            Assert.Equal(50, server.SlotMax);
            Assert.Equal("1.7.10", server.RealVersion);
            Assert.Equal(new[] { "Alice", "Bob" }, server.PlayerList);
        }

        [Fact]
        public void ServerTurnsOfflineOnlyAtTheFourthFailedCheckInARow()
        {
            // No GameServer listens on this port, so every ping fails.
            Server server = NewServer("1.7.10", Minecraft.FreePort());
            APing ping = APing.Instanciate("1_7", null, server);
            server.setStateOnline();

            for (int i = 0; i < 3; i++)
                ping.PingServeur();
            Assert.True(server.State);

            // Setting the server online again resets the run of failures, so three more failures
            // still leave it online. Only the fourth in a row returns -1, turns the server offline
            // and clears SlotUsed.
            server.setStateOnline();
            for (int i = 0; i < 3; i++)
                ping.PingServeur();
            Assert.True(server.State);

            Assert.Equal(-1, ping.PingServeur());
            Assert.False(server.State);
            Assert.Equal(0, server.SlotUsed);
        }
    }
}
