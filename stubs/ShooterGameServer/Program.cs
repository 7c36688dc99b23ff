// Stand-in for ARK: Survival Evolved's dedicated server, which can't be had here. It takes ARK's command line
// and prints what it was given, answers RCON on MultiHome:RCONPort with the ServerAdminPassword, and takes game
// clients as UDP datagrams on MultiHome:Port: "join <name> <steamid>", "chat <steamid> <text>", "leave <steamid>".
// It never reads standard input: it shares the host's console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ShooterGameServer
{
    public static class Program
    {
        private const string NoResponseText = "Server received, But no response!!";
        private static readonly List<string> gameLog = new List<string>();
        private static readonly Dictionary<string, string> players = new Dictionary<string, string>(); // Steam ID to name

        public static void Main(string[] args)
        {
            var options = args[0].Split('?');
            var settings = new Dictionary<string, string>();
            Console.WriteLine($"Map: {options[0]}");
            foreach (var option in options.Skip(1).Select(o => o.Split('=', 2)).Where(o => o.Length == 2))
            {
                settings[option[0]] = option[1];
                Console.WriteLine($"Setting: {option[0]}={option[1]}");
            }
            Console.WriteLine($"Flags: {string.Join(" ", args.Skip(1))}");

            var address = IPAddress.Parse(settings["MultiHome"]);
            var game = new UdpClient(new IPEndPoint(address, int.Parse(settings["Port"])));
            Task.Run(() => ReceiveClients(game));
            var rcon = new TcpListener(address, int.Parse(settings["RCONPort"]));
            rcon.Start();
            while (true)
            {
                var client = rcon.AcceptTcpClient();
                Task.Run(() => ServeRcon(client, settings["ServerAdminPassword"]));
            }
        }

        private static void ReceiveClients(UdpClient game)
        {
            var sender = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var words = Encoding.UTF8.GetString(game.Receive(ref sender)).Trim().Split(' ', 3);
                lock (players)
                {
                    switch (words[0])
                    {
                        case "join" when words.Length == 3:
                            players[words[2]] = words[1];
                            Log($"{words[1]} joined this ARK!");
                            break;
                        case "chat" when words.Length == 3 && players.TryGetValue(words[1], out var name):
                            Log($"{name} ({name}): {words[2]}");
                            break;
                        case "leave" when words.Length == 2 && players.Remove(words[1], out var leaving):
                            Log($"{leaving} left this ARK!");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Answers one RCON connection: a login (type 3) and then commands (type 2), each reply one packet
        /// </summary>
        private static void ServeRcon(TcpClient client, string password)
        {
            using (client)
            {
                var reader = new BinaryReader(client.GetStream());
                var writer = new BinaryWriter(client.GetStream());
                var loggedIn = false;
                while (true)
                {
                    var size = reader.ReadInt32();
                    var id = reader.ReadInt32();
                    var type = reader.ReadInt32();
                    var body = Encoding.UTF8.GetString(reader.ReadBytes(size - 10));
                    reader.ReadBytes(2);
                    if (type == 3)
                    {
                        loggedIn = body == password;
                        Send(writer, loggedIn ? id : -1, 2, "");
                    }
                    else if (loggedIn)
                    {
                        Send(writer, id, 0, Execute(body));
                        if (body.Equals("doexit", StringComparison.OrdinalIgnoreCase))
                            Environment.Exit(0);
                    }
                }
            }
        }

        private static void Send(BinaryWriter writer, int id, int type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            writer.Write(bytes.Length + 10);
            writer.Write(id);
            writer.Write(type);
            writer.Write(bytes);
            writer.Write((short)0);
            writer.Flush();
        }

        private static string Execute(string command)
        {
            lock (players)
            {
                switch (command.Split(' ')[0].ToLowerInvariant())
                {
                    case "listplayers":
                        if (players.Count == 0)
                            return "No Players Connected";
                        return string.Join("\n", players.Select((p, i) => $"{i}. {p.Value}, {p.Key}"));
                    case "getgamelog":
                        var lines = string.Join("\n", gameLog);
                        gameLog.Clear();
                        return lines == "" ? NoResponseText : lines;
                    case "saveworld":
                        return "World Saved";
                    case "doexit":
                        return "Exiting...";
                    case "serverchat":
                        Log($"SERVER: {command.Substring("ServerChat".Length).Trim()}");
                        return NoResponseText;
                    default:
                        return NoResponseText;
                }
            }
        }

        private static void Log(string text)
        {
            gameLog.Add($"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {text}");
        }
    }
}
