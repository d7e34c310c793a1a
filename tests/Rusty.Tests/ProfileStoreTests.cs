using System;
using System.IO;
using MahApps.Metro;
using Xunit;

namespace Rusty.Tests
{
    /// <summary>
    /// The profile store works on files in the current folder and on a static profile, so these
    /// tests stay in one class, which xunit runs one test at a time.
    /// </summary>
    public class ProfileStoreTests : IDisposable
    {
        /// <summary>
        /// This is captured before the constructor switches to the temporary folder.
        /// </summary>
        private readonly string _previousFolder = Environment.CurrentDirectory;

        public ProfileStoreTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "rusty-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            // As these tests use it, setting Profile to null makes the next read load again from
            // the current folder.
            Utilities.Profile = null;
        }

        public void Dispose()
        {
            // Windows will not delete a folder that is the process's current directory, so the old
            // folder is restored first.
            var folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _previousFolder;
            Utilities.Profile = null;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OldDataFileBecomesTheActiveDefaultProfile()
        {
            var old = new ProfileData { Ip = "127.0.0.1", Port = 28015, QueryPort = 28016, Password = "pw", SavePassword = true };
            // The data.dat layout is read once into a Default profile, written to rusty.dat, and
            // the old file is removed.
            Assert.True(Utilities.Serialize(old, "data.dat"));

            var profile = Utilities.Profile;

            var active = Assert.Single(profile.Data);
            Assert.Same(active, profile.Active);
            Assert.Equal("Default", active.Name);
            Assert.Equal("127.0.0.1", active.Host);
            Assert.Equal(28015, active.Port);
            Assert.Equal(28016, active.QueryPort);
            Assert.Equal("pw", active.Password);
            Assert.False(File.Exists("data.dat"));
            Assert.Equal("pw", Utilities.Deserialize<SaveContainer>("rusty.dat").Active.Password);
        }

        [Fact]
        public void MissingOrUnreadableStoreGivesAFreshContainer()
        {
            // null stands for no file at all; the other value is a file that cannot be parsed.
            foreach (var content in new[] { null, "not a profile" })
            {
                Utilities.Profile = null;
                if (content != null)
                {
                    File.WriteAllText("rusty.dat", content);
                }

                var profile = Utilities.Profile;

                Assert.Equal("Default", Assert.Single(profile.Data).Name);
                Assert.NotNull(profile.Active);
                Assert.Equal(150, profile.PlayerPingLimit);
                Assert.Equal(2, profile.PingWarnings);
                Assert.Equal(1, profile.VacBannedLimit);
                Assert.Equal(1, profile.BannedWordsWarningCount);
            }
        }

        [Fact]
        public void PasswordIsWrittenOnlyWhenSavePasswordIsOn()
        {
            Utilities.Profile.Active.Password = "pw";

            Utilities.SaveProfile();

            // The file holds a blank password while the profile in memory keeps it.
            Assert.Equal("", Utilities.Deserialize<SaveContainer>("rusty.dat").Active.Password);
            Assert.Equal("pw", Utilities.Profile.Active.Password);

            Utilities.Profile.Active.SavePassword = true;
            Utilities.Profile.RustyTheme = Theme.Dark;
            Utilities.Profile.PlayerPingLimit = 300;
            Utilities.SaveProfile();
            Utilities.Profile = null;

            Assert.Equal("pw", Utilities.Profile.Active.Password);
            Assert.Equal(Theme.Dark, Utilities.Profile.RustyTheme);
            Assert.Equal(300, Utilities.Profile.PlayerPingLimit);
            // The theme is written by name, which is why the Theme names must not change.
            Assert.Contains("<RustyTheme>Dark</RustyTheme>", File.ReadAllText("rusty.dat"));
        }
    }
}
