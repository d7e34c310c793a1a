// Plain stand-in for the game server's RCON endpoint: start it, then type lines to send them to
// every authenticated client as console output.
using System;
using System.Linq;
using System.Threading;

namespace RconServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RconServer <port> <password> [<steamid>:<name>:<ping> ...]");
                return 1;
            }

            var server = new StandInServer(int.Parse(args[0]), args[1], args.Skip(2));
            server.CommandReceived += command => Console.WriteLine("> " + command);
            server.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                server.Broadcast(line);
            }

            // No more input: keep serving until stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
