// Plain stand-in for the game server's RCON endpoint. It speaks the packet framing of
// Rusty.Domain (Int32 size, Int32 id, Int32 type, body, two NULs) and answers the commands the
// program sends from a small state of its own: players, bans and a host name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RconServer
{
    public class StandInPlayer
    {
        public string SteamId { get; set; }
        public string Name { get; set; }
        public int Ping { get; set; }
        public string Address { get; set; }
        public DateTime ConnectedAt { get; set; }
    }

    public class StandInServer
    {
        private const int ValueType = 0;
        private const int AuthType = 2;
        private const int ExecuteType = 2;
        private const int AuthenticateType = 3;
        private const int ConsoleType = 4;

        private readonly string _password;
        private readonly TcpListener _listener;
        private readonly List<NetworkStream> _authenticated = new List<NetworkStream>();
        private readonly Dictionary<string, Func<List<string>, string>> _commands;

        public StandInServer(int port, string password, IEnumerable<string> players)
        {
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            HostName = "Rusty stand-in server";
            Players = players.Select((p, i) =>
            {
                var parts = p.Split(':');
                return new StandInPlayer
                {
                    SteamId = parts[0],
                    Name = parts[1],
                    Ping = int.Parse(parts[2]),
                    Address = "127.0.0.1:" + (50000 + i),
                    ConnectedAt = DateTime.Now
                };
            }).ToList();
            Bans = new Dictionary<string, string>();

            _commands = new Dictionary<string, Func<List<string>, string>>
            {
                { "status", args => Status() },
                { "echo", args => string.Join(" ", args) },
                { "kick", Kick },
                { "banid", Ban },
                { "find", args => string.Join("\n", _commands.Keys) },
                { "say", args => "[SERVER] " + string.Join(" ", args) },
                { "notice.popupall", args => "Popup shown to all players: " + string.Join(" ", args) },
                { "inventory.giveto", GiveTo },
                { "inventory.giveall", args => "Gave " + args[1] + " x " + args[0] + " to " + Players.Count + " players" },
                { "airdrop.drop", args => "Air drop on its way" }
            };
        }

        public event Action<string> CommandReceived;

        public string HostName { get; set; }

        public int MaxPlayers { get { return 50; } }

        public List<StandInPlayer> Players { get; private set; }

        public Dictionary<string, string> Bans { get; private set; }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// Sends a line to every authenticated client as console output.
        /// </summary>
        public void Broadcast(string line)
        {
            List<NetworkStream> streams;
            lock (_authenticated)
            {
                streams = _authenticated.ToList();
            }
            foreach (var stream in streams)
            {
                Write(stream, 0, ConsoleType, line);
            }
        }

        public string Execute(string commandLine)
        {
            var words = Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            Func<List<string>, string> command;
            if (words.Count == 0 || !_commands.TryGetValue(words[0], out command))
            {
                return "Command not found";
            }
            try
            {
                lock (_commands)
                {
                    return command(words.Skip(1).ToList());
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return "Missing arguments for " + words[0];
            }
        }

        private string Status()
        {
            var lines = new List<string>
            {
                "hostname: " + HostName,
                "players : " + Players.Count + " (" + MaxPlayers + " max)",
                "id                name              ping connected addr"
            };
            lines.AddRange(Players.Select(p => p.SteamId + " \"" + p.Name + "\" " + p.Ping + " " +
                (int)(DateTime.Now - p.ConnectedAt).TotalSeconds + "s " + p.Address));
            return string.Join("\n", lines);
        }

        private string Kick(List<string> args)
        {
            var player = Players.FirstOrDefault(p => p.SteamId == args[0]);
            if (player == null)
            {
                return "Player not found: " + args[0];
            }
            Players.Remove(player);
            return "Kicked " + player.Name + (args.Count > 1 ? " (" + args[1] + ")" : "");
        }

        private string Ban(List<string> args)
        {
            Bans[args[0]] = args.Count > 1 ? args[1] : "";
            return "Banned " + args[0] + ": " + Bans[args[0]];
        }

        private string GiveTo(List<string> args)
        {
            if (!Players.Any(p => p.Name == args[0]))
            {
                return "Player not found: " + args[0];
            }
            return "Gave " + args[2] + " x " + args[1] + " to " + args[0];
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var authenticated = false;
            try
            {
                while (true)
                {
                    var size = BitConverter.ToInt32(Read(stream, 4), 0);
                    // This stub answers any size in one packet, whereas a Source RCON server caps
                    // packets at 4096 bytes and may split a long reply over several.
                    var data = Read(stream, size);
                    var id = BitConverter.ToInt32(data, 0);
                    var type = BitConverter.ToInt32(data, 4);
                    var body = Encoding.UTF8.GetString(data, 8, size - 10);

                    if (type == AuthenticateType)
                    {
                        authenticated = body == _password;
                        Write(stream, id, ValueType, "");
                        Write(stream, authenticated ? id : -1, AuthType, "");
                        if (!authenticated)
                        {
                            break;
                        }
                        lock (_authenticated)
                        {
                            _authenticated.Add(stream);
                        }
                    }
                    else if (type == ExecuteType && authenticated)
                    {
                        if (CommandReceived != null)
                        {
                            CommandReceived(body);
                        }
                        var output = Execute(body);
                        Write(stream, id, ValueType, output);
                        Broadcast(output);
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            lock (_authenticated)
            {
                _authenticated.Remove(stream);
            }
            client.Close();
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var count = stream.Read(buffer, read, length - read);
                if (count == 0)
                {
                    throw new IOException("Connection closed");
                }
                read += count;
            }
            return buffer;
        }

        private static void Write(NetworkStream stream, int id, int type, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var packet = new MemoryStream();
            packet.Write(BitConverter.GetBytes(bodyBytes.Length + 10), 0, 4);
            packet.Write(BitConverter.GetBytes(id), 0, 4);
            packet.Write(BitConverter.GetBytes(type), 0, 4);
            packet.Write(bodyBytes, 0, bodyBytes.Length);
            packet.Write(new byte[2], 0, 2);
            lock (stream)
            {
                try
                {
                    stream.Write(packet.ToArray(), 0, (int)packet.Length);
                }
                catch (IOException)
                {
                    // The client went away; its reader ends the session.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
