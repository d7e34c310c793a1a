/*
 * Holds every setting that Utilities writes to rusty.dat with XmlSerializer. This covers the
 * server profiles, theme and notes flags, the kick and warning rules for ping, VAC bans and banned
 * words, and the lists of teleport locations, filters, timed commands and gear sets.
 * FilterEntries, TimedCommands and GearSets create an empty list on first read, so they never
 * return null. TeleportLocations is filled only by FillDefaultLocations or its setter. Each entry
 * type overrides ToString to give its display text.
 */
using MahApps.Metro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rusty
{
    public class SaveContainer
    {
        public SaveContainer()
        {
            this.Data = new List<ServerInformation>();
        }
        public List<ServerInformation> Data { get; set; }
        public string VersionNotesShown { get; set; }
        public Theme? RustyTheme { get; set; }
        public bool? LaunchedSinceLegacy { get; set; }

        //auto-kick on ping
        public bool KickHighPingPlayers { get; set; }
        /// <summary>
        /// Zero here and in PingWarnings and VacBannedLimit together make Utilities.Profile apply
        /// its defaults on load.
        /// </summary>
        public int PlayerPingLimit { get; set; }
        public bool WarnHighPingPlayers { get; set; }
        public int PingWarnings { get; set; }
        public bool KickVacBannedPlayers { get; set; }
        public int VacBannedLimit { get; set; }

        //banned words
        public bool KickForBannedWords { get; set; }
        public bool WarnForBannedWords { get; set; }
        public int BannedWordsWarningCount { get; set; }
        public string BannedWords { get; set; }

        /// <summary>
        /// Coordinates stay as the strings they are given; nothing parses them here.
        /// </summary>
        private TeleportLocation createLocation(string name, string x, string y, string z)
        {
            return new TeleportLocation() { Name = name, X = x, Y = y, Z = z };
        }

        /// <summary>
        /// Adds six preset locations, but only when the list is null or empty, so a list that
        /// already has entries is never replaced. Callers that need TeleportLocations to be
        /// non-null must call this first.
        /// </summary>
        public void FillDefaultLocations()
        {
            if (_teleportLocations == null || _teleportLocations.Count == 0)
            {
                this._teleportLocations = new List<TeleportLocation>();

                _teleportLocations.Add(createLocation("Big Rad Town", "5250", "370", "-4850"));
                _teleportLocations.Add(createLocation("Factory Rad Town", "6300", "360", "-4650"));
                _teleportLocations.Add(createLocation("Small Rad Town", "6050", "380", "-3620"));
                _teleportLocations.Add(createLocation("Hangar", "6600", "355", "-4400"));
                _teleportLocations.Add(createLocation("Oil tankers", "6690", "355", "-3880"));
                _teleportLocations.Add(createLocation("Resource Valley", "5000", "460", "-3000"));
            }
        }

        private List<TeleportLocation> _teleportLocations { get; set; }
        /// <summary>
        /// Unlike the other lists, the getter creates nothing and returns null until the list is
        /// filled or set.
        /// </summary>
        public List<TeleportLocation> TeleportLocations 
        { 
            get
            {
                return _teleportLocations;
            }
            set
            {
                _teleportLocations = value;
            }
        }


        private List<FilterEntry> _filters { get; set; }
        public List<FilterEntry> FilterEntries
        {
            get
            {
                if(_filters == null)
                {
                    _filters = new List<FilterEntry>();
                }
                return _filters;
            }
            set
            {
                _filters = value;
            }
        }

        /// <summary>
        /// Only the TimedCommands getter and setter take this lock. It guards creating and swapping
        /// the list reference, not reads or writes made through the list that is returned.
        /// </summary>
        private System.Object locker = new System.Object();

        private List<TimedCommand> _timedCommands { get; set; }
        /// <summary>
        /// The null check and the creation both run inside the lock, so two threads reading at once
        /// get the same list instance.
        /// </summary>
        public List<TimedCommand> TimedCommands
        {
            get
            {
                lock (locker)
                {
                    if (_timedCommands == null)
                    {
                        _timedCommands = new List<TimedCommand>();
                    }
                    return _timedCommands;
                }
            }
            set
            {
                lock (locker)
                {
                    _timedCommands = value;
                }
            }
        }

        private List<GearSet> _gearSets { get; set; }
        public List<GearSet> GearSets
        {
            get
            {
                if (_gearSets == null)
                {
                    _gearSets = new List<GearSet>();
                }
                return _gearSets;
            }
            set
            {
                _gearSets = value;
            }
        }

        /// <summary>
        /// Returns the first profile in Data with Active set. It returns null when Data is empty or
        /// no profile is marked active.
        /// </summary>
        public ServerInformation Active
        {
            get
            {
                return this.Data.FirstOrDefault(x => x.Active);
            }
        }
    }

    public class TeleportLocation
    {
        public string X { get; set; }
        public string Y { get; set; }
        public string Z { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A new Guid is made in the constructor. When the XML holds an Id, deserialization assigns the
    /// stored one over it, so ids stay stable across saves.
    /// </summary>
    public class TimedCommand
    {
        public TimedCommand()
        {
            this.Id = Guid.NewGuid();
        }
        public Guid Id { get; set; }
        public string CommandName { get; set; }
        public string Commands { get; set; }
        public bool Enabled { get; set; }

        public bool TriggerOnRustyConnect { get; set; }
        public bool TriggerOnPlayerConnect { get; set; }
        public int TriggerMinutes { get; set; }
        public bool TriggerAtInterval { get; set; }
        public bool TriggerSpecificSteamIds { get; set; }
        public string TriggerSteamIds { get; set; }

        public override string ToString()
        {
            return CommandName;
        }
    }

    public class FilterEntry
    {
        public string KeyWord { get; set; }
        public bool Alert { get; set; }
        public bool FilterFromConsole { get; set; }
        public bool SendToLog { get; set; }
        public Guid Id { get; set; }

        public override string ToString()
        {
            return KeyWord;
        }

        public FilterEntry()
        {
            this.Id = Guid.NewGuid();
        }
    }

    public class GearSet
    {
        public GearSet()
        {
            this.Items = new List<GearSetItem>();
            this.Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public override string ToString()
        {
            // A gear set with a null or empty Name shows as "Default".
            return string.IsNullOrEmpty(this.Name) ? "Default" : this.Name;
        }
        public List<GearSetItem> Items { get; set; }
        public string Name { get; set; }
    }

    public class GearSetItem
    {
        public string ItemName { get; set; }
        public int Amount { get; set; }
        public GearSetItem()
        {
            Id = Guid.NewGuid();
        }
        public override string ToString()
        {
            // An item with Amount 5 and ItemName "wood" shows as "5 - wood".
            return this.Amount.ToString() + " - " + this.ItemName;
        }
        public Guid Id { get; set; }
    }

    public class ServerInformation
    {
        public ServerInformation()
        {
            // Unlike the other entry types, the id is held as a string form of a new Guid.
            this.Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public int QueryPort { get; set; }
        public bool SavePassword { get; set; }
        public bool Active { get; set; }
    }

}
