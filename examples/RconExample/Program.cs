using System;
using System.Linq;
using System.Threading;
using Rusty.Domain;

namespace RconExample
{
    /// <summary>
    /// Connects, sends each command, prints each reply and each console line, then disconnects.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: RconExample <host> <port> <password> <command>...");
                return 1;
            }

            var client = new Client(
                console => Console.WriteLine("console: " + console.Content),
                error => Console.Error.WriteLine("error: " + error.Content),
                fatal =>
                {
                    Console.Error.WriteLine("fatal: " + fatal.Content);
                    Environment.Exit(2);
                });
            if (!client.Connect(args[0], int.Parse(args[1]), args[2]))
            {
                Console.Error.WriteLine("Could not connect to " + args[0] + ":" + args[1]);
                return 2;
            }

            foreach (var command in args.Skip(3))
            {
                var replied = new ManualResetEvent(false);
                client.Send(command, reply =>
                {
                    Console.WriteLine("reply to " + command + ":\n" + reply.Content);
                    replied.Set();
                });
                replied.WaitOne(10000);
            }

            // Give the console copies of the last reply time to arrive.
            Thread.Sleep(500);
            client.Dispose();
            return 0;
        }
    }
}
