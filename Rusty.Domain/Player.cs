/*
 * Plain data holders for a server's status and its player list; the player class also turns its
 * text fields into numbers and keeps warning counters.
 */
using System;
using System.Collections.Generic;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class ServerInfo
    {
        public string HostName { get; set; }
        public string PlayerString { get; set; }

        public int MaxPlayers { get; set; }

        public int CurrentPlayers { get; set; }

        public double TimeValue { get; set; }

        public string Time { get; set; }

        public List<Player> Players { get; set; }

        public ServerInfo()
        {
            Players = new List<Player>();
        }
    }

    public class Player
    {
        public string Name { get; set; }
        public string Ping { get; set; }
        public int PingInt
        {
            get
            {
                // Yields 0 when Ping is null or not a whole number, because a failed TryParse
                // leaves v at 0.
                int v = 0;
                int.TryParse(Ping, out v);
                return v;
            }
        }
        public string Time { get; set; }
        public string Ip { get; set; }
        public string Id { get; set; }

        private string _vacBans { get; set; }

        public string VACBans
        {
            get
            {
                // Null and empty both read back as an empty string, so this getter never returns
                // null and VACBansInt then parses to 0.
                if (string.IsNullOrEmpty(_vacBans))
                {
                    return string.Empty;
                }
                else
                {
                    return _vacBans;
                }
            }
            set
            {
                _vacBans = value;
            }
        }

        public int VACBansInt
        {
            get
            {
                // Same rule as PingInt: any value that is not a whole number counts as 0 bans.
                int v = 0;
                int.TryParse(VACBans, out v);
                return v;
            }
        }

        public DateTime LastPingWarning { get; set; }
        public int PingWarningCount { get; set; }

        public int BannedWordWarningCount { get; set; }


        public override string ToString()
        {
            // Removes double quotes from the name for display; a null Name throws here.
            return Name.Replace("\"", "");
        }
    }
}
