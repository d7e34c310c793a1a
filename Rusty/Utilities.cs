/*
 * Loads, migrates and saves the application's settings, and logs errors. Profile is the single
 * shared SaveContainer: the first read loads it from rusty.dat, converts data.dat when only the
 * old file exists, or builds a default. SaveProfile writes it back through Serialize. Deserialize
 * reads files, or an XML string through StringToStream, and returns default(T) on any failure.
 * LogError writes an exception chain to a text file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Rusty
{
    public static class Utilities
    {
        /// <summary>
        /// These file names are relative, so they resolve against the process's current directory.
        /// </summary>
        private static string originalFileName = "data.dat";
        private static string saveFileName = "rusty.dat";

        /// <summary>
        /// Reading Profile here loads it first if needed. The new profile is not marked active.
        /// </summary>
        public static ServerInformation AddDefaultConfig()
        {
            ServerInformation serverInformation = new ServerInformation() { Name = "Default" };
            Profile.Data.Add(serverInformation);

            return serverInformation;
        }

        private static SaveContainer _profileData { get; set; }
        /// <summary>
        /// Loaded lazily on first read. An old data.dat, while there is no rusty.dat yet, is
        /// converted into one active Default profile, deleted and saved as rusty.dat. Any failure
        /// deletes rusty.dat and falls back to an empty container with one active Default profile.
        /// </summary>
        public static SaveContainer Profile
        {
            get
            {
                if (_profileData == null)
                {
                    try
                    {
                        var exists = File.Exists(originalFileName) && !File.Exists(saveFileName);

                        ProfileData data = null;
                        SaveContainer container = null;

                        if (exists)
                        {
                            data = Utilities.Deserialize<ProfileData>(originalFileName);

                            // If data.dat fails to parse, data is null and control falls through
                            // to reading rusty.dat. Since that file is absent, Deserialize returns
                            // null and a fresh default container is built.
                            if (data != null)
                            {
                                //convert
                                var serverInformation = new ServerInformation() { Name = "Default" };
                                serverInformation.Active = true;
                                serverInformation.Host = data.Ip;
                                serverInformation.Port = data.Port;
                                serverInformation.QueryPort = data.QueryPort;
                                serverInformation.Password = data.Password;
                                serverInformation.SavePassword = data.SavePassword;

                                container = new SaveContainer();
                                container.Data.Add(serverInformation);

                                // This must be set before SaveProfile, because SaveProfile reads
                                // Profile. Left null, that read would run the loader again: it
                                // would save an empty default if data.dat was deleted, or re-enter
                                // this branch if it was not.
                                _profileData = container;

                                // If the old file is deleted but the save then fails, the migrated
                                // settings live only in memory until the next save. An old file that
                                // cannot be deleted stays; rusty.dat is read from then on.
                                try
                                {
                                    File.Delete(originalFileName);
                                }
                                catch
                                {
                                }

                                SaveProfile();

                                return container;
                            }
                        }

                        // A missing file or malformed XML gives null here rather than an
                        // exception, since Deserialize catches its own errors.
                        container = Utilities.Deserialize<SaveContainer>(saveFileName);

                        if (container == null)
                        {
                            container = new SaveContainer();
                            var serverInformation = new ServerInformation() { Name = "Default" };
                            container.Data.Add(serverInformation);
                            serverInformation.Active = true;
                        }

                        // All three at zero means the limits were never set, so the defaults are
                        // applied: PingWarnings 2, PlayerPingLimit 150, VacBannedLimit 1 and
                        // BannedWordsWarningCount 1. One nonzero value is enough to keep all
                        // stored values. The migration branch returns earlier and does not reach
                        // this step.
                        if (container.PingWarnings == 0 && container.PlayerPingLimit == 0 && container.VacBannedLimit == 0)
                        {
                            container.PingWarnings = 2;
                            container.PlayerPingLimit = 150;
                            container.VacBannedLimit = 1;
                            container.BannedWordsWarningCount = 1;
                        }

                        _profileData = container;
                    }
                    catch
                    {
                        // Reached by exceptions that Deserialize does not catch, for example one
                        // thrown while saving during migration.
                        try
                        {
                            if (File.Exists(saveFileName))
                                File.Delete(saveFileName);
                        }
                        catch
                        {
                        }

                        _profileData = new SaveContainer();
                        // _profileData is assigned just above, so AddDefaultConfig's read of
                        // Profile adds to this new container instead of loading again.
                        var data = Utilities.AddDefaultConfig();
                        data.Active = true;
                    }
                }

                return _profileData;
            }
            set
            {
                _profileData = value;
            }
        }

        /// <summary>
        /// Needs an active profile, since Active is dereferenced. When that profile's SavePassword
        /// is off, its password is blanked only for the write and restored afterwards, so it stays
        /// in memory but not on disk. Other profiles' passwords are written as held.
        /// </summary>
        public static void SaveProfile()
        {
            var password = Profile.Active.Password;

            if (!Profile.Active.SavePassword)
                Profile.Active.Password = "";

            Serialize<SaveContainer>(Profile, saveFileName);

            if (!Profile.Active.SavePassword)
                Profile.Active.Password = password;
        }

        /// <summary>
        /// Returns false for a null value or any exception, and true after a full write.
        /// FileMode.Create replaces any existing file.
        /// </summary>
        public static bool Serialize<T>(T value, string filename)
        {
            if (value == null)
                return false;

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                var stream = new FileStream(filename, FileMode.Create);
                serializer.Serialize(stream, value);
                stream.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A non-empty content string is parsed in place of the file. The filename must still be
        /// non-empty, or default(T) comes back without any read. A missing file or bad XML also
        /// yields default(T), which is null for classes.
        /// </summary>
        public static T Deserialize<T>(string filename, string content = "")
        {
            if (string.IsNullOrEmpty(filename))
                return default(T);

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (var stream = string.IsNullOrEmpty(content) 
                    ? 
                    (Stream)new FileStream(filename, FileMode.Open, FileAccess.Read) 
                    : 
                    StringToStream(content))
                {
                    return (T)serializer.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Wraps text in a readable MemoryStream, for Deserialize's content path.
        /// </summary>
        public static Stream StringToStream(string fileContent)
        {
            var stream = new MemoryStream();

            var fileWriter = new StreamWriter(stream);
            fileWriter.Write(fileContent);
            // The writer is flushed but not disposed, because disposing it would also close the
            // memory stream it wraps.
            fileWriter.Flush();

            // Rewinds to the start so a reader sees the whole text rather than the end of the
            // stream.
            stream.Position = 0;

            return stream;
        }

        /// <summary>
        /// Appends a time-stamped entry to RustyErrorLog.txt in the current directory and then
        /// shows a blocking message box.
        /// </summary>
        public static void LogError(Exception e)
        {
            var logStr = "Error occured at " + DateTime.Now.ToString() + System.Environment.NewLine;
            logStr += "-------------------------------------------------------------------------------------------" + System.Environment.NewLine;

            var current = e;
            // Walks from the outer exception inward, so the messages are listed outermost first.
            while (current != null)
            {
                logStr += current.Message + System.Environment.NewLine;
                logStr += "-------------------------------------------------------------------------------------------" + System.Environment.NewLine;
                current = current.InnerException;
            }
            logStr += "-------------------------------------------------------------------------------------------" + System.Environment.NewLine;
            // Only the outer exception's stack trace is written; inner exceptions contribute their
            // messages alone.
            logStr += e.StackTrace;

            logStr += "-------------------------------------------------------------------------------------------" + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;

            File.AppendAllText("RustyErrorLog.txt", logStr);

            System.Windows.MessageBox.Show("Something awful has happened, please look at RustyErrorLog.txt for more details and let the developer know :)\r\n\r\n");
        }
    }
}
