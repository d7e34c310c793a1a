/*
 * Runs the main window of a WPF tool that administers a game server over RCON: connecting, reading
 * the console, managing players, and running saved commands. Connecting goes through SetUpClient,
 * which builds the Client, then ConnectedEvent enables the controls, starts a three-minute status
 * timer and starts the timed-commands thread; CleanUp undoes all of this. Each status reply is
 * parsed by serverInfoCallback into the shared _rustPlayers collection, which also applies the
 * ping and VAC-ban auto-kick rules. Other server output passes through Output, which filters it,
 * routes chat and kicks players for banned words. Replies and timers arrive on background threads,
 * so UI work is marshalled with Dispatcher.Invoke, and settings live in Utilities.Profile, which
 * is saved through Utilities.SaveProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Rusty.Domain;
using Rusty.Domain.Responses;
using Timer = System.Timers.Timer;

namespace Rusty
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Compared with the trimmed version text downloaded at startup, and stored in the profile
        /// as VersionNotesShown so the update notes dialog appears once per version.
        /// </summary>
        public string version = "2.7";
        /// <summary>
        /// Built up by the startup thread (greeting, update notice, news) and reprinted after every
        /// clear; Output's clear path also strips it from the console text before deciding whether
        /// a log is worth saving.
        /// </summary>
        private volatile string consoleMotd = "";
        private readonly string[] itemList = Utils.ItemList;
        /// <summary>
        /// Players currently on the server. It is written from the status callback and from
        /// dispatcher work, and entries are matched by Name rather than Id throughout this class.
        /// </summary>
        public readonly MTObservableCollection<Player> _rustPlayers = new MTObservableCollection<Player>();
        /// <summary>
        /// Guards _vacThreadRunning so the status callback and the VAC lookup thread read and write
        /// the flag under one lock.
        /// </summary>
        private object vacLocker = new object();
        /// <summary>
        /// Shown when both connection attempts fail and when the client reports a fatal error
        /// through FatalError.
        /// </summary>
        private const string genericErrorMessage =
            "No connection :( \r\nEither the server you are connecting to is down or your server details are incorrect please double check.\r\nIf your details are correct your server host may use a different query port please check any information they gave you and enter it into the settings.\r\n If you are running your own server try adding +rcon.ip 0.0.0.0 to your launch script\r\nPLEASE NOTE THAT RUST LOCKS ALL RCON ATTEMPTS FOR A SHORT WHILE AFTER A FAILED LOGIN.";

        /// <summary>
        /// Column sort state: clicking the same header again flips the direction, and a new header
        /// starts ascending.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private ListSortDirection _lastDirection;
        /// <summary>
        /// Command history keyed 1, 2, 3… in the order the commands were sent; the Up and Down keys
        /// read it through currentCommandIndex.
        /// </summary>
        private Dictionary<int, string> previousCommands = new Dictionary<int, string>();
        /// <summary>
        /// Stays false until the first status reply after a connect has been merged, so players
        /// already online at connect time don't fire the on-player-connect commands. CleanUp resets
        /// it.
        /// </summary>
        private volatile bool statusHasRunOnce = false;
        /// <summary>
        /// Set when the user types a status command and cleared by RefreshServer; Output hides
        /// status text that starts with "hostname" unless this flag is set.
        /// </summary>
        private volatile bool showNextStatus;
        private int currentCommandIndex = 0;
        private Player selectedPlayer = null;
        /// <summary>
        /// Cleared while RefreshLoadedConfig fills the settings form so SaveSettings returns early
        /// instead of saving a half-filled form.
        /// </summary>
        private bool fireSaveEvent = true;
        /// <summary>
        /// A System.Timers timer, so Elapsed runs on a pool thread; ConnectedEvent wires it to
        /// refreshServerInfo and CleanUp disables it.
        /// </summary>
        private Timer refreshTimer = new Timer();
        private Thread _timedCommandsThread;
        /// <summary>
        /// Server id returned by the tracker lookup and appended to the tracker page links; it is
        /// empty when the server isn't registered there.
        /// </summary>
        private string trackerServerId = string.Empty;
        public MainWindow()
        {
            InitializeComponent();
            // Puts the controls into the disconnected state before anything else runs, so the
            // window opens with sending disabled.
            CleanUp();
            consoleMotd +=
                "Once connected type help for a list of commands.\r\nAlways update your client when possible.\r\n";

            VersionLabel.Content = "Version: " + version;
            // A null theme marks a first launch; WindowLoaded then asks the user to pick one.
            if (Utilities.Profile.RustyTheme != null)
            {
                SetTheme(Utilities.Profile.RustyTheme.Value);
            }

            // Slow startup work runs on a background thread so the window can show at once; the
            // spinner disables the tabs until the version check ends.
            new Thread(() =>
            {
                SetSpinner(true);
                try
                {
                    // Kills other processes with the same name but a different Id; any failure,
                    // such as a process that can't be opened, is swallowed.
                    var current = Process.GetCurrentProcess();
                    foreach (var process in Process.GetProcessesByName("rusty"))
                    {
                        if (current.Id != process.Id)
                        {
                            process.Kill();
                        }
                    }
                }
                catch
                {
                }

                // List boxes belong to the UI thread, so filling them is marshalled; Invoke blocks
                // this thread until the lists, gear sets, teleports, filters, timed commands and
                // auto-kick settings are loaded.
                Dispatcher.Invoke(() =>
                {
                    foreach (var i in itemList)
                    {
                        GiveItemsListBox.Items.Add(i);
                        GiveAllItemsListBox.Items.Add(i);
                        SetItemComboBox.Items.Add(i);
                    }

                    FillGearSetsBox();
                    FillTeleportBox();
                    RefreshFilterList();
                    RefreshTimedCommandsList();
                    LoadAutoKickTab();
                });

                var client = new WebClient();
                try
                {
                    var latestVersion = client.DownloadString("http://app.example/version/");
                    // Any difference counts as an update, not only a higher number; for example a
                    // reply of "2.8\n" trims to "2.8", which differs from "2.7".
                    if (version != latestVersion.Trim())
                    {
                        consoleMotd += "\r\nYour client is out of date.\r\nCurrent Version: " + latestVersion + "\r\n";
                        MessageBoxResult res = MessageBox.Show("There is a new version of Rusty available, update now?", "Update", MessageBoxButton.YesNo);
                        if (res == MessageBoxResult.Yes)
                        {
                            // Starts the updater with the install folder as its argument and ends
                            // this process at once, so nothing after this runs when the user
                            // accepts.
                            Process.Start("RustyUpdater.exe", AppDomain.CurrentDomain.BaseDirectory);
                            Environment.Exit(0);
                        }
                        // Reached when the user declines; the label is set through the dispatcher
                        // because this code is on the background thread.
                        Dispatcher.Invoke(() => VersionLabel.Content = "Version: " + version + " (Update available, restart to apply)");
                    }   
                }
                catch (Exception e)
                {
                    // Any failure of the version check, including having no network, shows this
                    // error box rather than stopping startup.
                    MessageBox.Show("Error updating, if this persists please reinstall from scratch.\r\n" + e.Message);
                }

                SetSpinner(false);
                // The spinner is stopped before the news download, and news failures are ignored
                // so the greeting still prints.
                try
                {
                    var newsClient = new WebClient();
                    var news = newsClient.DownloadString("http://app.example/news/");
                    consoleMotd += "\r\n\r\nNews:\r\n" + news + "\r\n";
                }
                catch (Exception)
                {
                }
                // The greeting is printed only after both downloads finish, so it includes any
                // update notice and news text.
                Output(consoleMotd);
                Output("This is the new version of Rusty for legacy please go to http://legacy.example");
            }).Start();


        }

        /// <summary>
        /// With the Affirmative style the single button always reads "Ok" and the Affirmative
        /// argument is not used; the two-button style uses the given labels.
        /// </summary>
        public async Task<MessageDialogResult> DisplayMessage(
            string message, string title = "", MessageDialogStyle type = MessageDialogStyle.Affirmative,
            string Affirmative = "Yes", string Negative = "No")
        {
            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = type == MessageDialogStyle.Affirmative ? "Ok" : Affirmative,
                NegativeButtonText = Negative,
                FirstAuxiliaryButtonText = "Cancel",
            };

            return await DialogManager.ShowMessageAsync(this, title, message, type, settings);

        }

        /// <summary>
        /// Shows a single-line input dialog and returns the entered text to the awaiting caller.
        /// </summary>
        public async Task<string> DisplayInput(string message, string title = "")
        {
            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = "Ok"
            };

            return await DialogManager.ShowInputAsync(this, title, message, settings);

        }

        /// <summary>
        /// Runs up to three one-time prompts in order, each gated by a profile field and saved at
        /// once, then syncs the theme combo with the stored theme.
        /// </summary>
        public async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (Utilities.Profile.RustyTheme == null)
            {
                // The Affirmative button is labelled "Dark" here, so an Affirmative result picks
                // the dark theme and anything else picks light.
                var themeResult =
                    await
                        DisplayMessage("Rusty has a new theme, it can be changed at any time through the settings.",
                            "Please pick a theme", MessageDialogStyle.AffirmativeAndNegative, "Dark", "Light");
                var theme = MahApps.Metro.Theme.Light;
                if (themeResult == MessageDialogResult.Affirmative)
                {
                    theme = MahApps.Metro.Theme.Dark;
                }

                SetTheme(theme);
                // Marks a new user as having seen the legacy notice, so the else-branch below
                // never shows it to them.
                Utilities.Profile.LaunchedSinceLegacy = true;
                Utilities.Profile.RustyTheme = theme;
                Utilities.SaveProfile();
            }
            else if (Utilities.Profile.LaunchedSinceLegacy == null)
            {
                await DisplayMessage("Rusty has been updated to work with the new version of Rust. If you need a legacy client please visit http://legacy.example", "Rusty legacy version");
                Utilities.Profile.LaunchedSinceLegacy = true;
                Utilities.SaveProfile();
            }

            // Shows the update notes once per version: the stored value differs from version until
            // this block saves it.
            if (Utilities.Profile.VersionNotesShown != this.version)
            {
                await DisplayMessage("Giving gear sets should work better now as I introduced a delay to let the server catch up. Added missing items and ordered list alphabetically.", "Rusty update notes");
                Utilities.Profile.VersionNotesShown = version;
                Utilities.SaveProfile();
            }

            // Index 0 must be the dark entry and 1 the light one in the combo; SaveRustySettings
            // reads the combo text "Dark" back the same way.
            if (Utilities.Profile.RustyTheme == MahApps.Metro.Theme.Dark)
            {
                ThemeCombo.SelectedIndex = 0;
            }
            else
            {
                ThemeCombo.SelectedIndex = 1;
            }

        }

        /// <summary>
        /// Rebuilds the teleport list from the profile and keeps the selected position. With three
        /// items and index 2 selected, if the list shrinks to two, Count 2 is not greater than 2,
        /// so index 1 is selected; a missing selection (-1) stays -1.
        /// </summary>
        private void FillTeleportBox()
        {
            // Lets the profile add its default locations before the list is read.
            Utilities.Profile.FillDefaultLocations();
            var index = TeleportLocationsListBox.SelectedIndex;
            TeleportLocationsListBox.Items.Clear();
            foreach (var item in Utilities.Profile.TeleportLocations)
            {
                TeleportLocationsListBox.Items.Add(item);
            }
            TeleportLocationsListBox.Items.Refresh();
            if (TeleportLocationsListBox.Items.Count > index)
            {
                TeleportLocationsListBox.SelectedIndex = index;
            }
            else
            {
                TeleportLocationsListBox.SelectedIndex = index - 1;
            }
        }

        /// <summary>
        /// Rebuilds the gear-set list from the profile, keeping the selection the same way
        /// FillTeleportBox does, including stepping back one place when the list has shrunk.
        /// </summary>
        private void FillGearSetsBox()
        {
            var index = GearSetsListBox.SelectedIndex;
            GearSetsListBox.Items.Clear();
            foreach (var item in Utilities.Profile.GearSets)
            {
                GearSetsListBox.Items.Add(item);
            }
            GearSetsListBox.Items.Refresh();
            if (GearSetsListBox.Items.Count > index)
            {
                GearSetsListBox.SelectedIndex = index;
            }
            else
            {
                GearSetsListBox.SelectedIndex = index - 1;
            }
        }

        /// <summary>
        /// Exposes the player collection for binding; RefreshPlayersList takes its default view
        /// from here.
        /// </summary>
        public MTObservableCollection<Player> RustPlayers
        {
            get { return _rustPlayers; }
        }

        private void DonateClicked(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID");
        }

        private void LaunchRustySite(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://app.example/");
        }

        private void PlayRustEUClicked(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://sponsor.example/");
        }

        private void LaunchFendeTecSite(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://maker.example/");
        }

        /// <summary>
        /// Replaces any sort on the player list's default view with one sort on the named Player
        /// property, refreshing the view both after the clear and after the add.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            var dataView =
              CollectionViewSource.GetDefaultView(PlayerListView.ItemsSource);

            dataView.SortDescriptions.Clear();
            dataView.Refresh();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        /// <summary>
        /// Sorts the player list by the clicked column: the same header toggles the direction, a
        /// different header starts ascending, and the Padding header beyond the last column is
        /// ignored.
        /// </summary>
        private void PlayerListViewColumnClicked(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;

           
            if (headerClicked != null &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;
                if (headerClicked != _lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                // The header text with its spaces removed must match a Player property name; for
                // example "VAC Bans" becomes "VACBans".
                var columnBinding = (headerClicked.Column.Header as string).Replace(" ", "");
                Sort(columnBinding, direction);

                if (direction == ListSortDirection.Ascending)
                {
                    // Arrow templates come from the window's resources and show the current
                    // direction on the sorted column.
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Remove arrow from previously sorted header
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                {
                    // Only one column shows an arrow: the old header's template is cleared when a
                    // different column is sorted.
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }


                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
                RefreshPlayersList();
            }
        }

        /// <summary>
        /// Removes every player whose name is absent from the given list and logs a disconnect for
        /// each. The loop runs backwards so removals don't shift the items not yet visited; an
        /// empty list removes everyone, which CleanUp relies on.
        /// </summary>
        private void ClearRustPlayers(List<Player> players)
        {
            try
            {
                for (var i = _rustPlayers.Count - 1; i >= 0; i--)
                {
                    var player = _rustPlayers[i];
                    if (!players.Any(x => x.Name == player.Name) && _rustPlayers.Contains(player))
                    {
                        var disconnectMessage = player.Name + " disconnected";
                        AdminLog(disconnectMessage);
                        _rustPlayers.Remove(player);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a timestamped line (day/month/year, 24-hour time) to the admin log box; the work
        /// is marshalled, so callers on any thread can use it.
        /// </summary>
        public void AdminLog(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                var nowTime = DateTime.Now;
                var timeString = nowTime.ToString("dd/MM/yyyy H:mm:ss");
                AdminLogTextBox.Text += timeString + " > " + message + "\r\n";
                AdminLogTextBox.ScrollToEnd();
            }); 
  
        }

        /// <summary>
        /// Fills the give-set combo on the players tab from the profile's gear sets, discarding any
        /// earlier entries.
        /// </summary>
        private void RefreshGiveItemSetCombo()
        {
            this.GiveSetComboBox.Items.Clear();
            var list = Utilities.Profile.GearSets;
            foreach (var i in list)
            {
                GiveSetComboBox.Items.Add(i);
            }
        }

        private void RefreshTeleportLocationCombo()
        {

        }

        public void CurrentPlayersTabLoaded(object sender, RoutedEventArgs e)
        {
            RefreshGiveItemSetCombo();
            RefreshTeleportLocationCombo();
        }

        /// <summary>
        /// Sends the command through the current client. refreshCallback runs as soon as Send
        /// returns, not from the reply callback, so it does not wait for the server's answer.
        /// </summary>
        public void SendRconCommand(string command, Action<RconResponse> callback, Action refreshCallback = null)
        {
            RconClient.Send(command, callback);
            if (refreshCallback != null)
            {
                refreshCallback();
            }
        }

        private void serverInfoCallback(RconResponse response)
        {
            if (string.IsNullOrEmpty(response.Content))
            {
                return;
            }
            // Empty lines are dropped, so blank lines between sections don't reach the row parser.
            var lines = response.Content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var server = new ServerInfo();
            var players = false;
            var error = string.Empty;
            foreach (var line in lines)
            {
                if (line.Contains("hostname:"))
                {
                    server.HostName = line.Replace("hostname:", "");
                }

                if (line.StartsWith("players"))
                {
                    server.PlayerString = line.Replace("players : ", "");
                }

                // Player rows are parsed only after the header line has been seen.
                if (players)
                {
                    try
                    {
                        // Splitting on quotes puts the id before the name and the ping, time and
                        // address after it. A row with too few parts throws, and its message is
                        // collected in error while the other rows still parse.
                        var splits = line.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                        var player = new Player();
                        player.Id = splits[0].Trim();
                        player.Name = splits[1].Trim();
                        var lasts = splits[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var timeString = lasts[1];
                        var seconds = 0;
                        // A time such as "3725s" becomes 3725 seconds and is shown as hours,
                        // minutes and seconds; text that isn't a number is kept as it came.
                        if (int.TryParse(timeString.Replace("s", ""), out seconds))
                        {
                            var time = TimeSpan.FromSeconds(seconds);
                            timeString = string.Format("{0:D2}h {1:D2}m {2:D2}s",
                                    time.Hours,
                                    time.Minutes,
                                    time.Seconds);
                        }
                        player.Time = timeString;
                        player.Ping = lasts[0];
                        player.Ip = lasts[2];
                        server.Players.Add(player);
                        
                    }
                    catch (Exception ex)
                    {
                        error += ex.Message + "\r\n";
                    }
                }

                // This check follows the row parsing, so the header line itself is never parsed as
                // a player.
                if (line.StartsWith("id"))
                {
                    players = true;
                }
            }

            this.Dispatcher.Invoke(() =>
            {
                ConnectionLabel.Content = "Connected - " + server.PlayerString;
                HostnameLabel.Content = server.HostName;
            });

            // Background priority lets the label update and other pending UI work run before
            // departed players are removed.
            this.Dispatcher.Invoke(() =>
            {
                ClearRustPlayers(server.Players);
            }, DispatcherPriority.Background);

            foreach (var item in server.Players)
            {
                // Players are matched by name; a name not yet in the collection counts as a new
                // connection.
                var player = _rustPlayers.FirstOrDefault(x => x.Name == item.Name);
                if (player == null)
                {
                    try
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            var connectionString = item.Name + " connected";
                            AdminLog(connectionString);
                            _rustPlayers.Add(item);
                            // On-connect commands fire only for players who join after the first
                            // status pass.
                            if (statusHasRunOnce)
                            {
                                foreach (var command in Utilities.Profile.TimedCommands.Where(x => x.Enabled && x.TriggerOnPlayerConnect)
                                )
                                {
                                    if (command.TriggerSpecificSteamIds)
                                    {
                                        // The id list has one Steam id per line; carriage returns
                                        // are removed so lines typed on Windows compare equal to
                                        // the player's Id.
                                        var values = command.TriggerSteamIds.Replace("\r","").Split('\n');
                                        if (!values.Any(x => item.Id == x))
                                        {
                                            continue;
                                        }
                                    }

                                    RunTimedCmd(command, item);
                                }
                            }
                        }, DispatcherPriority.Background);
                    }
                    catch
                    {
                    }
                    // New players skip the updates and ping checks below until the next status
                    // pass.
                    continue;
                }

                player.Ping = item.Ping;
                player.Time = item.Time;
                player.Ip = item.Ip;

                // Ping rule: a player is checked at most once a minute, and only when ping is at
                // or above the limit. With warnings on and PingWarnings 2, the first two such
                // checks send a warning and the third kicks.
                if (Utilities.Profile.KickHighPingPlayers)
                {
                    if (player.LastPingWarning.AddMinutes(1) < DateTime.Now && player.PingInt >= Utilities.Profile.PlayerPingLimit)
                    {
                        player.LastPingWarning = DateTime.Now;
                        var kick = true;
                        if (Utilities.Profile.WarnHighPingPlayers && player.PingWarningCount < Utilities.Profile.PingWarnings)
                        {
                            kick = false;
                            player.PingWarningCount += 1;
                            SendCommand("say " + player.Name +
                                        ", your ping is too high and you will be kicked if this continues.");
                        }

                        if (kick)
                        {
                            SendCommand("kick " + player.Id + " \"Your ping is too high, server limit is " +
                                        Utilities.Profile.PlayerPingLimit + "\"");
                            var message = "Player " + player.Name + " kicked due to high ping (" + player.Ping + ")";
                            AdminLog(message);
                            Output(message);
                        }
                    }
                }
            }

            // Set after the whole pass, so players merged by this first pass don't trigger the
            // on-connect commands.
            statusHasRunOnce = true;
            this.Dispatcher.Invoke(() =>
            {
                RefreshPlayersList();
            });
            // Runs at most one VAC lookup at a time, and only for players whose VACBans is still
            // empty, so each player is queried once.
            if (!vacThreadRunning)
            {
                new Thread(() =>
               {
                   try
                   {
                       vacThreadRunning = true;
                       var uncheckedPlayers = _rustPlayers.Where(x => string.IsNullOrEmpty(x.VACBans));
                       foreach (var player in uncheckedPlayers)
                       {
                           var client = new WebClient();
                           var steamResponse =
                               client.DownloadString(
                                   "http://api.steampowered.com/ISteamUser/GetPlayerBans/v1?key=YOUR_STEAM_API_KEY&steamids=" +
                                   player.Id);
                           try
                           {
                               // Reads the ban count by splitting the JSON text; for example
                               // `"NumberOfVACBans": 2, ...` gives "2". Any parse failure stores
                               // "N/A", which also stops the player being queried again.
                               var banReq = steamResponse.Split(new[] {"\"NumberOfVACBans\": "}, StringSplitOptions.RemoveEmptyEntries)[1];
                               var bans = banReq.Split(',')[0];
                               player.VACBans = bans;
                           }
                           catch
                           {
                               player.VACBans = "N/A";
                           }
                       }

                       if (Utilities.Profile.KickVacBannedPlayers)
                       {
                           // Kicks players whose ban count is strictly above the limit: with a
                           // limit of 0, one ban is enough.
                           var bannedPlayers = _rustPlayers.Where(x => x.VACBansInt > Utilities.Profile.VacBannedLimit);
                           foreach (var player in bannedPlayers)
                           {
                               SendCommand("kick " + player.Id + " \"You have too many vac bans to play on this server\"");
                           }
                       }

                       this.Dispatcher.Invoke(() =>
                       {
                           RefreshPlayersList();
                       });
                   }
                   catch
                   {

                   }
                   vacThreadRunning = false;
               }).Start();
            }
        }
        private bool _vacThreadRunning { get; set; }
        /// <summary>
        /// Lock-wrapped access to the lookup flag, shared by the status callback and the lookup
        /// thread.
        /// </summary>
        private bool vacThreadRunning
        {
            get
            {
                lock (vacLocker)
                {
                    return _vacThreadRunning;
                }
            }
            set
            {
                lock (vacLocker)
                {
                    _vacThreadRunning = value;
                }
            }
        }

        /// <summary>
        /// Requests a status reply. showNextStatus is cleared first so this automatic reply is kept
        /// out of the console and only updates the players and labels.
        /// </summary>
        private void RefreshServer(Action callback = null)
        {
            showNextStatus = false;
            SendRconCommand("status", serverInfoCallback, callback);
            Thread.Sleep(15);
        }

        /// <summary>
        /// Takes the text after the first colon, with quotes, spaces and "(Single)" removed, and
        /// folds it into 0–24 hours; for example a value of 25.5 becomes 1.5, which formats as
        /// "1:30".
        /// </summary>
        private void RefreshServerTime(RconResponse response)
        {
            double time = 0;
            try
            {
                var timeString =
                       response.Content.Replace("\"", "").Replace(" ", "").Replace("(Single)", "").Split(
                           new[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1];
                time = (double.Parse(timeString) % 24);
                TimeSpan t = TimeSpan.FromHours(time);
                var displayTime = t.Hours + ":" +
                                  ((t.Minutes.ToString().Length == 1) ? "0" + t.Minutes.ToString() : t.Minutes.ToString());
            }
            catch
            {

            }
            this.Dispatcher.Invoke(() =>
            {

            });
        }

        /// <summary>
        /// Reapplies sorting to the bound view after player fields change in place; it must run on
        /// the UI thread, so background callers use Dispatcher.Invoke.
        /// </summary>
        private void RefreshPlayersList()
        {
            var view = CollectionViewSource.GetDefaultView(RustPlayers);
            view.Refresh();
        }

        /// <summary>
        /// Shows or hides the busy spinner and disables the tabs while it spins; the work is
        /// marshalled, so any thread may call it.
        /// </summary>
        private void SetSpinner(bool show)
        {
            this.Dispatcher.Invoke(() =>
            {
                ProgressSpinner.IsEnabled = show;
                ProgressSpinner.IsActive = show;
                RustyTabs.IsEnabled = !show;
            });
        }

        /// <summary>
        /// The active server configuration: host, ports, password and name used when connecting and
        /// in the settings form.
        /// </summary>
        private ServerInformation Profile
        {
            get
            {
                return Utilities.Profile.Active;
            }
        }

        private void TabItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ConsoleOutputText.ScrollToEnd();
        }

        private void FaceWoundButtonClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://maker.example/");
        }

        private void TabItem_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Touches a text box without marshalling, so it is called only from code already on the UI
        /// thread, such as Output's dispatcher block.
        /// </summary>
        private void OutputChat(string message)
        {
            ChatOutputText.Text += message + Environment.NewLine;
        }

        private void OutputFilterLog(string message)
        {
            FilteredLogOutput.Text += message + Environment.NewLine;
        }

        /// <summary>
        /// Handles all console text on the UI thread. With clear set, it saves the console and
        /// filter logs to files and empties both boxes. Otherwise it applies keyword filters,
        /// reacts to join and leave lines, drops routine server lines, routes chat and enforces
        /// banned words before appending to the console.
        /// </summary>
        private void Output(string text = "", bool clear = false, bool filterCommands = true, bool filterText = false)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (!clear)
                {
                    // Status text starts with "hostname"; it is hidden unless the user asked for
                    // status, and the flag is cleared so only one requested reply is shown.
                    var stopOutput = text.StartsWith("hostname") && !showNextStatus;
                    if (text.StartsWith("hostname"))
                    {
                        showNextStatus = false;
                    }
                    var filterLogItem = false;
                    if (filterText && !stopOutput)
                    {
                        var lowerText = text.ToLower();
                        // Filters match as case-insensitive substrings. This is a lazy query, so
                        // Count, the loop and Any each evaluate it again.
                        var matchingFilters = Utilities.Profile.FilterEntries.Where(x => lowerText.Contains(x.KeyWord.ToLower()));
                        if (matchingFilters.Count() > 0)
                        {
                            foreach (var filter in matchingFilters)
                            {
                                if (filter.Alert)
                                {
                                    // The alert sound is an embedded wave resource played without
                                    // waiting.
                                    var assembly = Assembly.GetExecutingAssembly();
                                    var stream = assembly.GetManifestResourceStream("Rusty.rusty_beep.wav");
                                    var player = new SoundPlayer(stream);
                                    player.Play();
                                }
                                if (filter.SendToLog)
                                {
                                    OutputFilterLog(text);
                                }
                            }

                            // Hiding from the console is decided after the sound and log copies,
                            // so a hidden line can still alert and be logged.
                            filterLogItem = matchingFilters.Any(x => x.FilterFromConsole);
                        }
                    }

                    // Join and leave lines trigger a status refresh so the player list changes
                    // without waiting for the timer.
                    if (text.Contains(" has joined (") || text.EndsWith(" has left"))
                    {
                        this.RefreshServer();
                    }

                    // A line counts as chat when it contains a known player's name followed by a
                    // colon, for example "Bob: hi" while Bob is listed.
                    var isChat = _rustPlayers.Any(x => text.Contains(x.Name + ":"));

                    // Routine lines are dropped only when filterCommands is set and the line is
                    // not chat, or when it is hidden status text.
                    if (filterCommands && (!isChat || stopOutput))
                    {
                        // Lines matching this pattern are treated as status output and dropped.
                        var statusRegex = new Regex(@"(s[ ]{6} .*[\.]{1,3}[0-9]{1,3})");
                        var isStatus = statusRegex.IsMatch(text);

                        if (isStatus)
                        {
                            return;
                        }

                        // RCON notices go to the admin log instead of the console, except the ones
                        // about status.
                        if (text.StartsWith("[RCON]"))
                        {
                            if (text.Contains("status"))
                            {
                                return;
                            }
                            AdminLog(text);
                            return;
                        }

                        if (text.StartsWith("Current Time: ") || text.StartsWith("Save took:") ||
                            text.StartsWith("Save stats:") || stopOutput)
                        {
                            return;
                        }
                    }

                    if (isChat)
                    {
                        this.OutputChat(text);

                        // Banned words are listed one per line and matched case-insensitively
                        // anywhere in the chat line; the speaker is the text before the first
                        // colon, also matched ignoring case.
                        if (Utilities.Profile.KickForBannedWords && !string.IsNullOrEmpty(Utilities.Profile.BannedWords))
                        {
                            var banList = Utilities.Profile.BannedWords.Replace("\r", "").Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                            var searchText = text.ToLower();
                            if (banList.Any(x => searchText.Contains(x.ToLower())))
                            {
                                try
                                {
                                    var playerName = text.Split(':')[0];
                                    var player = this._rustPlayers.FirstOrDefault(x => x.Name.ToLower() == playerName.ToLower());
                                    if (player != null)
                                    {
                                        var kick = true;
                                        // Like the ping rule: with BannedWordsWarningCount 2, the
                                        // first two offences send warnings and the third kicks.
                                        if (Utilities.Profile.WarnForBannedWords &&
                                            player.BannedWordWarningCount <
                                            Utilities.Profile.BannedWordsWarningCount)
                                        {
                                            SendCommand("say " + player.Name +
                                                        ", You have used a banned word, if you continue you will be kicked.");
                                            player.BannedWordWarningCount += 1;
                                            kick = false;
                                        }

                                        if (kick)
                                        {
                                            SendCommand("kick " + player.Id + " \"You have been kicked for using a banned word.\"");
                                            var message = "Player " + player.Name + " has been kicked for using a banned word. (" + text + ")";
                                            // Calling Output here, already on the UI thread, runs
                                            // at once inside this block.
                                            Output(message);
                                            AdminLog(message);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    // Filtered lines are kept out of the console only; chat routing above has
                    // already run.
                    if (filterLogItem)
                    {
                        return;
                    }
                    // The caret is restored after appending so a user selecting text isn't moved;
                    // a null auto-scroll checkbox counts as checked.
                    var currentPostion = ConsoleOutputText.CaretIndex;
                    ConsoleOutputText.Text += text + Environment.NewLine;
                    ConsoleOutputText.CaretIndex = currentPostion;
                    if (AutoScrollCheckBox.IsChecked.GetValueOrDefault(true))
                    {
                        ConsoleOutputText.ScrollToEnd();
                        ChatOutputText.ScrollToEnd();
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(ConsoleOutputText.Text))
                    {
                        // The greeting is removed before the length test, so a console holding
                        // only the greeting, a "Success" line, or less than 61 characters is not
                        // saved.
                        var log = ConsoleOutputText.Text.Replace(consoleMotd, "");

                        if (!string.IsNullOrEmpty(log) && !log.EndsWith("Success\r\n") &&
                            !log.EndsWith("enter it into the settings.\r\n\r\n") && log.Length > 60)
                        {
                            var fileDate = DateTime.Now;
                            // Each save makes a new file in the Logs folder named from the current
                            // date and time.
                            var fileName = fileDate.ToString("dd-MM-yy") + "_" + DateTime.Now.ToString("hh-mm-ss") +
                                           ".txt";
                            try
                            {
                                File.AppendAllText(Path.Combine(LogPath, fileName), ConsoleOutputText.Text);
                            }
                            catch
                            {
                                
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(FilteredLogOutput.Text))
                    {
                        var log = FilteredLogOutput.Text.Replace(consoleMotd, "");
                        // The filtered log is saved once it has more than four characters.
                        if (log.Length > 4)
                        {
                            var fileDate = DateTime.Now;
                            var fileName = fileDate.ToString("dd-MM-yy") + "_" + DateTime.Now.ToString("hh-mm-ss") +
                                           "_FilteredLog.txt";
                            try
                            {
                                File.AppendAllText(Path.Combine(LogPath, fileName), FilteredLogOutput.Text);
                            }
                            catch
                            {
                                
                            }
                        }
                    }

                    // Both boxes are emptied even when saving was skipped or failed.
                    FilteredLogOutput.Text = "";
                    ConsoleOutputText.Text = "";
                }
            });

        }

        private Client _rconClient { get; set; }
        /// <summary>
        /// The live connection, replaced by SetUpClient and disposed by CleanUp and WindowClosing;
        /// null means disconnected.
        /// </summary>
        public Client RconClient
        {
            get { return _rconClient; }
            set { _rconClient = value; }
        }

        /// <summary>
        /// Ignores two error messages and prints the rest to the console; the spinner is stopped so
        /// the window isn't left busy.
        /// </summary>
        private void ErrorInThread(ErrorResponse err)
        {
            if (err.Content.Contains("Thread was being aborted") || err.Content.Contains("Index was out of range. Must be non-negative and less th"))
            {
                return;
            }
            Output("Error :( \r\n");
            Output(err.Content);
            SetSpinner(false);
        }

        /// <summary>
        /// Unsolicited server output passes through Output with filterText set, so keyword filters
        /// apply to it.
        /// </summary>
        private void ConsoleOutput(RconResponse response)
        {
            Output(response.Content, false, true, true);
        }

        /// <summary>
        /// Drops the connection and reprints the greeting with the generic connection message; the
        /// error content is not shown.
        /// </summary>
        private void FatalError(ErrorResponse message)
        {
            CleanUp(true, genericErrorMessage);
        }

        /// <summary>
        /// Builds a separate client, trying the query port first (or the game port plus one when no
        /// query port is set, so 1000 gives 1001) and the game port if that throws. It returns null
        /// after printing the generic message when neither works.
        /// </summary>
        private Client CreateClient()
        {
            var success = false;
            Client rustClient = null;
            try
            {
                var profile = this.Profile;
                var port = profile.QueryPort > 0 ? profile.QueryPort : profile.Port + 1;
                rustClient = new Client(ConsoleOutput, ErrorInThread, FatalError, null);
                success = rustClient.Connect(Profile.Host, port, Profile.Password);
            }
            catch
            {
                try
                {
                    if (RconClient == null)
                    {
                        Output("Connecting to server on auxiliary port...");
                        var profile = this.Profile;
                        var port = profile.Port;
                        rustClient = new Client(ConsoleOutput, ErrorInThread, FatalError, null);
                        success = rustClient.Connect(Profile.Host, port, Profile.Password);
                    }
                }
                catch
                {
                }
            }
            if (!success)
            {
                Output(genericErrorMessage);
                return null;
            }

            return rustClient;
        }

        private bool SetUpClient()
        {
            var ex = "";
            return SetUpClient(ref ex);
        }

        /// <summary>
        /// Connects, on a background thread because Connect blocks. An existing client is disposed
        /// first and the method restarts with a fresh one. It tries the query port, or the game
        /// port plus one, then falls back to the game port; failure runs CleanUp, success runs
        /// ConnectedEvent.
        /// </summary>
        private bool SetUpClient(ref string exceptionMessage)
        {
            SetSpinner(true);
            var success = false;
            try
            {
                if (RconClient != null)
                {
                    RconClient.Dispose();
                    RconClient = null;
                    // The restart uses the overload without a message, so exceptionMessage from
                    // that attempt is not passed back to this caller.
                    return SetUpClient();
                }

                if (RconClient == null)
                {
                    Output("Connecting to server");
                    var profile = this.Profile;
                    var port = profile.QueryPort > 0 ? profile.QueryPort : profile.Port + 1;
                    RconClient = new Client(ConsoleOutput, ErrorInThread, FatalError);
                    success = RconClient.Connect(Profile.Host, port, Profile.Password);
                }
            }
            catch (Exception e)
            {
                exceptionMessage = e.Message;
            }

            // The fallback runs when the first attempt returned false or threw, provided no
            // connected client exists.
            if (!success)
            {
                try
                {
                    if (RconClient == null || !RconClient.Connected)
                    {
                        Output("Connecting to server on auxiliary port...");
                        var profile = this.Profile;
                        var port = profile.Port;
                        RconClient = new Client(ConsoleOutput, ErrorInThread, FatalError);
                        success = RconClient.Connect(Profile.Host, port, Profile.Password);
                    }
                }
                catch
                {
                }
            }

            if (!success)
            {
                this.CleanUp();
                Output(genericErrorMessage);
                SetSpinner(false);
                return false;
            }


            // ConnectedEvent runs before "Success" is printed, so controls are enabled and the
            // first status is requested before the message appears.
            this.ConnectedEvent();
            Output("Success");
            SetSpinner(false);

            return true;
        }

        /// <summary>
        /// Records the command in history, maps help aliases, then sends on a new thread so the UI
        /// doesn't wait. A send exception prints the error and reconnects while keeping the console
        /// text.
        /// </summary>
        private void SendCommand(string command)
        {
            if (command.Trim().StartsWith("status"))
            {
                // Marks the next status reply as requested by the user so Output shows it.
                showNextStatus = true;
            }
            // The lock guards the history, since commands come from the UI thread, the
            // timed-commands thread and status callbacks. After three commands the next key is 4,
            // and the index points at it.
            lock (previousCommands)
            {
                var pCount = previousCommands.Count + 1;
                currentCommandIndex = pCount;
                previousCommands.Add(pCount, command);
            }

            // Help requests are sent as "find ." to the server; history keeps what was typed.
            if (command.ToLower() == "help" || command == "?" || command.ToLower() == "/help")
            {
                command = "find .";
            }
            new Thread(() =>
                {
                    Output("> " + command);

                    try
                    {
                        SendRconCommand(command, response => Dispatcher.Invoke(() =>
                        {
                            SetSpinner(false);
                            // Only status replies, plus the second case, are printed from this
                            // callback.
                            if (command.ToLower() == "status" || command.Contains("Current Time: "))
                            {
                                Output(response.Content);
                            }
                            if (command.StartsWith("say"))
                            {
                                // Echoes a say command to the chat box without the quotes; for
                                // example `say "hi all"` shows "Say: hi all".
                                OutputChat("Say: " + command.Replace("say \"", "").Replace("\"", ""));
                                SayTextBox.Focus();
                            }
                            else
                            {
                                RconCommandText.Focus();
                            }
                        }));
                    }
                    catch (Exception e)
                    {
                        Output("Error while sending command.\r\n" + e.Message);
                        try
                        {
                            // CleanUp(false) resets the connection without clearing output, then a
                            // new client is set up.
                            CleanUp(false);
                            SetUpClient();
                        }
                        catch
                        {
                            CleanUp(false);
                        }
                    }

                }).Start();
        }

        /// <summary>
        /// Sends what was typed in the command box, then empties it and returns focus for the next
        /// command.
        /// </summary>
        private void SendCommand()
        {
            SendCommand(RconCommandText.Text);
            RconCommandText.Text = "";
            RconCommandText.Focus();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SendCommand();
        }


        private void SettingsChangedEvent(object sender, RoutedEventArgs e)
        {

        }

        private void AdminTabLoaded(object sender, RoutedEventArgs e)
        {
            this.AdminLogTextBox.ScrollToEnd();

        }

        /// <summary>
        /// Lists every stored server config; each item keeps the config's Id so load and delete can
        /// find the entry again.
        /// </summary>
        private void RefreshConfigList()
        {
            ConfigListBox.Items.Clear();
            foreach (var config in Utilities.Profile.Data)
            {
                var item = new ConfigItem { Name = config.Name, UniqueId = config.Id };
                ConfigListBox.Items.Add(item);
            }
        }

        /// <summary>
        /// Refills the config list and the settings form from the active config, with saving
        /// suspended so the form is never saved while half filled.
        /// </summary>
        private void RefreshLoadedConfig()
        {
            this.RefreshConfigList();
            fireSaveEvent = false;
            ConfigNameText.Text = Profile.Name;
            ServerIpText.Text = Profile.Host;
            ServerPortText.Text = Profile.Port.ToString();
            ServerRconText.Password = Profile.Password;
            this.SavePasswordToggle.IsChecked = Profile.SavePassword;
            this.QueryPortText.Text = Profile.QueryPort.ToString();
            fireSaveEvent = true;
        }

        private void SettingsTabLoaded(object sender, RoutedEventArgs e)
        {
            RefreshLoadedConfig();
        }

        /// <summary>
        /// Copies the settings form into the active config and saves the profile. A game port that
        /// isn't a number becomes 0, which blocks connecting; a query port that isn't a number
        /// becomes 0, which SetUpClient reads as "use the game port plus one".
        /// </summary>
        private void SaveSettings()
        {


            if (!fireSaveEvent)
            {
                return;
            }

            Utilities.Profile.Active.Host = ServerIpText.Text;
            Utilities.Profile.Active.Name = ConfigNameText.Text;
            var port = 0;
            int.TryParse(ServerPortText.Text, out port);
            Profile.Port = port;
            Profile.Password = ServerRconText.Password;
            var qPort = 0;
            var isSet = int.TryParse(QueryPortText.Text, out qPort);
            Profile.QueryPort = isSet ? qPort : 0;
            Profile.SavePassword = this.SavePasswordToggle.IsChecked.HasValue ? this.SavePasswordToggle.IsChecked.Value : false;
            Utilities.SaveProfile();
        }

        private void ConnectRconButton_Click(object sender, RoutedEventArgs e)
        {
            // A host, a password and a positive port are required; the connect runs on its own
            // thread because SetUpClient blocks.
            if (!string.IsNullOrEmpty(Profile.Host) && !string.IsNullOrEmpty(Profile.Password) && Profile.Port > 0)
            {
                new Thread(() =>
                {
                    SetUpClient();
                }).Start();
            }
            else
            {
                Output("Some of your details are not filled in correctly. Please check the settings tab. :(");
            }
        }

        private void DisconnectRconButton_Click(object sender, RoutedEventArgs e)
        {
            this.CleanUp();
        }

        private void RefreshCurrentPlayersButton_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
                {
                    SetSpinner(true);
                   
                    // The list refresh callback runs right after the request is sent, not after
                    // the reply; serverInfoCallback refreshes the list again once the reply is
                    // parsed.
                    RefreshServer(() => Dispatcher.Invoke(() => RefreshPlayersList()));
                    SetSpinner(false);

                }).Start();
        }

        private SolidColorBrush GetBrush(string color)
        {
            // Turns a colour string such as "#BF341F" into a brush; ConvertFromString throws on
            // text it can't parse.
            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        /// <summary>
        /// Disposes the connection and clears output, which also saves the session logs; the
        /// tracker refresh is skipped so no new thread starts while closing.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (RconClient != null)
            {
                RconClient.Dispose();
                RconClient = null;
            }
            CleanUp(true, "", false);
        }

        /// <summary>
        /// Returns the window to the disconnected state on the UI thread: timer off, client
        /// disposed, players removed, controls hidden or disabled, selection cleared, and timed
        /// commands told to stop. Output and the admin log are cleared only when clearOutput is
        /// set.
        /// </summary>
        private void CleanUp(bool clearOutput = true, string message = "", bool trackerRefresh = true)
        {
            this.Dispatcher.Invoke(() =>
           {
               SetSpinner(true);
               refreshTimer.Enabled = false;
               // Reset so the first status after the next connect doesn't fire the on-connect
               // commands for players already online.
               statusHasRunOnce = false;
               if (RconClient != null)
               {
                   RconClient.Dispose();
                   RconClient = null;
               }

               // An empty list removes every player and logs a disconnect for each; when output is
               // cleared, the admin log is then emptied below.
               ClearRustPlayers(new List<Player>());
               RefreshPlayersList();
               ConnectionColorBlock.Fill = this.GetBrush("#BF341F");
               ConnectionLabel.Content = "Not connected";
               HostnameLabel.Content = "";
               ConnectRconButton.Visibility = Visibility.Visible;
               DisconnectRconButton.Visibility = Visibility.Hidden;
               RefreshCurrentPlayersButton.Visibility = Visibility.Hidden;
               ExecuteCommandButton.Visibility = Visibility.Hidden;
               ExecuteCommandCombo.Visibility = Visibility.Hidden;
               
               if (clearOutput)
               {
                   AdminLogTextBox.Text = "";
                   // The clear call saves the old console before the greeting and message are
                   // printed, so those are not part of the saved log.
                   Output("", true, true);
                   Output(consoleMotd);
                   Output(message);
               }

               RconSendButton.IsEnabled = false;
               RconCommandText.IsEnabled = false;
               SayTextBox.IsEnabled = false;
               SendAdminTextButton.IsEnabled = false;
               PlayerTabGrid.IsEnabled = false;
               FilterEditGroupBox.IsEnabled = false;
               selectedPlayer = null;
               PlayerInformationNameLabel.Content = "No player selected.";

               if (_timedCommandsThread != null)
               {
                   try
                   {
                       // Sets the stop flags; each loop sees its flag on its next pass, after its
                       // one-second sleep.
                       closeTimedCommandsThreads();
                       Thread.Sleep(100);
                   }
                   catch
                   { }
               }

               if (trackerRefresh)
               {
                   RefreshTrackerInfo();
               }
               SetSpinner(false);

           });
        }

        /// <summary>
        /// Enables the connected controls on the UI thread, requests the first status, rewires the
        /// refresh timer and restarts the timed-commands thread.
        /// </summary>
        private void ConnectedEvent()
        {
            this.Dispatcher.Invoke(() =>
           {
               RefreshServer();
               AdminLog("Connected");
               ConnectionColorBlock.Fill = this.GetBrush("#64F70F");
               ConnectRconButton.Visibility = Visibility.Hidden;
               DisconnectRconButton.Visibility = Visibility.Visible;
               RefreshCurrentPlayersButton.Visibility = Visibility.Visible;
               ExecuteCommandButton.Visibility = Visibility.Visible;
               ExecuteCommandCombo.Visibility = Visibility.Visible;
               RconSendButton.IsEnabled = true;
               RconCommandText.IsEnabled = true;
               PlayerTabGrid.IsEnabled = true;
               SayTextBox.IsEnabled = true;
               SendAdminTextButton.IsEnabled = true;
               AdminTabContent.IsEnabled = true;
               // Removing before adding keeps exactly one handler after repeated connects.
               refreshTimer.Elapsed -= refreshServerInfo;
               refreshTimer.Elapsed += refreshServerInfo;
               refreshTimer.Interval = 180000; //every 3 mins
               refreshTimer.Enabled = true;
               try
               {
                   // CreateTimedCommandsThread stops earlier loops itself, so reconnecting leaves
                   // one loop running.
                   _timedCommandsThread = CreateTimedCommandsThread();
               }
               catch { }

               // The tracker panel refreshes at once only when its tab is open; otherwise it waits
               // for the tab to be opened.
               if (ServerStatsTab.IsSelected)
               {
                   RefreshTrackerInfo();
               }
           });

        }

        /// <summary>
        /// Timer callback on a pool thread; the status request is marshalled to the UI thread and
        /// its exceptions are swallowed.
        /// </summary>
        private void refreshServerInfo(Object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {

                try
                {
                    RefreshServer();
                }
                catch { }

            });
        }

        private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {


            // Saving disconnects: after confirmation, the form is saved, the config list refreshed
            // and CleanUp clears output, which also writes the session logs.
            var confirmResult = await DisplayMessage("Saving will disconnect any current sessions and clear all output", "Are you sure?", MessageDialogStyle.AffirmativeAndNegative, "Yes", "No");
            if (confirmResult == MessageDialogResult.Affirmative)
            {
                SaveSettings();
                RefreshConfigList();
                CleanUp();
            }
        }


        private void PlayerListSelected(object sender, MouseButtonEventArgs e)
        {
            var listView = (ListView)sender;
            var player = (Player)listView.SelectedItem;
            if (player != null)
            {
                selectedPlayer = player;
                // Quotes are removed only from the label; the selected player keeps its name
                // unchanged.
                PlayerInformationNameLabel.Content = player.Name.Replace("\"", "");
            }
        }

        /// <summary>
        /// Bans the selected player by Id with an optional reason, then kicks them and refreshes.
        /// The player is looked up again by name so the latest object is used, falling back to the
        /// stored selection.
        /// </summary>
        public async void BanPlayer(object sender, RoutedEventArgs e)
        {
            if (selectedPlayer != null)
            {
                var playerName = selectedPlayer.Name;
                var player = this.RustPlayers.FirstOrDefault(x => x.Name == playerName) ?? selectedPlayer;
                var confirmResult = await DisplayMessage("Ban " + playerName + "?", "Are you sure?", MessageDialogStyle.AffirmativeAndNegative, "Yes", "No");
                if (confirmResult == MessageDialogResult.Affirmative)
                {
                    var reason = await DisplayInput("Ban " + playerName, "Enter a message (Optional)");
                    // The reason from the input dialog is placed between quotes after the player's
                    // Id.
                    var command = "banid \"" + player.Id + "\" \"" + reason + "\"";
                    SendRconCommand(command, delegate(RconResponse response)
                    {
                        Thread.Sleep(100);
                        this.RefreshServer();
                        this.SetSpinner(false);
                    });
                    // The kick follows the ban so a player still connected leaves at once.
                    SendCommand("kick " + player.Id + " \"You have been banned from the server.\"");
                    Thread.Sleep(50);
                    this.RefreshServer();
                }
            }
        }

        /// <summary>
        /// Kicks the selected player by Id after confirmation; the reply callback waits briefly,
        /// refreshes status and stops the spinner.
        /// </summary>
        public async void KickPlayer(object sender, RoutedEventArgs e)
        {
            if (selectedPlayer != null)
            {
                var playerName = selectedPlayer.Name;
                var confirmResult = await DisplayMessage("Kick " + playerName + "?", "Are you sure?", MessageDialogStyle.AffirmativeAndNegative, "Yes", "No");
                if (confirmResult == MessageDialogResult.Affirmative)
                {
                    var command = "kick \"" + selectedPlayer.Id + "\"";
                    SendRconCommand(command, delegate(RconResponse response)
                    {
                        Thread.Sleep(100);
                        this.RefreshServer();
                        this.SetSpinner(false);
                    });
                }
            }
        }

        private void AdminMessageText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SendAdminMessage();
            }
        }


        /// <summary>
        /// Up and Down walk the history. Keys rise with age, so Up moves to newer entries and wraps
        /// to 1, and Down moves to older ones. With three commands and the index at 3, Up wraps to
        /// 1 and Down gives 2; at index 1, Down reaches 0 and shows nothing, and Down again wraps
        /// to 3.
        /// </summary>
        private void RconCommandText_KeyUp(object sender, KeyEventArgs e)
        {

            var textAssignment = "";
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (e.Key == Key.Down)
                {
                    if (currentCommandIndex > 0)
                    {
                        currentCommandIndex--;
                    }
                    else
                    {
                        currentCommandIndex = previousCommands.Count;
                    }
                }
                else if (e.Key == Key.Up)
                {
                    if (currentCommandIndex < previousCommands.Count)
                    {
                        currentCommandIndex++;
                    }
                    else
                    {
                        currentCommandIndex = 1;
                    }
                }

                if (currentCommandIndex > 0)
                {
                    previousCommands.TryGetValue(currentCommandIndex, out textAssignment);
                }
            }

            // An empty result leaves the typed text as it is.
            if (!string.IsNullOrEmpty(textAssignment))
            {
                RconCommandText.Text = textAssignment;
            }
            if (e.Key == Key.Return)
            {
                this.SendCommand();
            }

        }

        /// <summary>
        /// Strips every non-digit and puts the caret at the end, so pasted text like "12a3" becomes
        /// "123".
        /// </summary>
        private void FilterInputNumbersOnly(object sender, TextChangedEventArgs e)
        {
            var inputBox = sender as TextBox;
            var regex = new Regex("[^0-9]");
            var currentText = regex.Replace(inputBox.Text, "");
            inputBox.Text = currentText;
            inputBox.CaretIndex = currentText.Length;
        }

        private void NumberChangedEvent(object sender, TextChangedEventArgs e)
        {
            var inputBox = sender as TextBox;
            var regex = new Regex("[^0-9]");
            var currentText = regex.Replace(inputBox.Text, "");
            inputBox.Text = currentText;
            inputBox.CaretIndex = currentText.Length;

        }

        private void ServerIpText_TextChanged(object sender, TextChangedEventArgs e)
        {
            var inputBox = sender as TextBox;
            if (inputBox.Text.Length > 0)
            {
                inputBox.Text = inputBox.Text.Split(':')[0];
            }
        }

        /// <summary>
        /// Gives an item to the selected player by name with the typed amount; the reply is
        /// ignored, so the confirmation appears whether or not the server accepted it.
        /// </summary>
        private async void GiveItemClick(object sender, RoutedEventArgs e)
        {
            if (selectedPlayer != null)
            {
                var item = GiveItemsListBox.SelectedItem != null ? GiveItemsListBox.SelectedItem.ToString() : "";
                if (!string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(GiveItemAmount.Text))
                {
                    var command = "inventory.giveto \"" + selectedPlayer.Name + "\" \"" + item + "\" \"" + GiveItemAmount.Text + "\"";
                    SendRconCommand(command, null);
                    DisplayMessageThread("Item given to " + selectedPlayer.Name);
                }
                else
                {
                    await DisplayMessage("Please select an item and enter an ammount.");
                }
            }
            else
            {
                await DisplayMessage("Please select a player from the list.");
            }
        }

        /// <summary>
        /// Gives the chosen item to every player; the reply callback does nothing.
        /// </summary>
        private void GiveAllItemClick(object sender, RoutedEventArgs e)
        {
            var item = GiveAllItemsListBox.SelectedItem != null ? GiveAllItemsListBox.SelectedItem.ToString() : "";
            if (!string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(GiveAllItemAmount.Text))
            {
                var command = "inventory.giveall \"" + item + "\" \"" + GiveAllItemAmount.Text + "\"";
                SendRconCommand(command, delegate(RconResponse response)
                {
                    
                });
            }
            else
            {
                DisplayMessageThread("Please select an item and enter an ammount.");
            }
        }

        private void TeleportPlayerToLocationButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void TeleportPlayerToPositionButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void TeleportPlayerButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The message type comes from the combo's selected ListBoxItem: "Popup" sends a popup
        /// notice to all, anything else sends it as chat.
        /// </summary>
        private void SendAdminMessage()
        {
            if (!string.IsNullOrEmpty(SayTextBox.Text))
            {
                var type = ((ListBoxItem)SendMessageCombo.SelectedItem).Content.ToString();
                if (type == "Popup")
                {
                    SendCommand("notice.popupall \"" + SayTextBox.Text + "\"");
                }
                else
                {
                    SendCommand("say " + SayTextBox.Text);
                }
                SayTextBox.Text = "";
                SayTextBox.Focus();
            }
        }

        private void SendAdminTextButton_Click(object sender, RoutedEventArgs e)
        {
            SendAdminMessage();
        }

        /// <summary>
        /// Runs the command stored in the clicked button's Tag and shows the server's reply in a
        /// dialog; nothing happens while disconnected.
        /// </summary>
        private void SendRconCommand_Click(object sender, RoutedEventArgs e)
        {
            if (RconClient == null || !RconClient.Connected)
            {
                return;
            }

            var button = sender as Button;
            SendRconCommand(button.Tag as string, delegate(RconResponse response)
            {
                DisplayMessageThread(response.Content, "Reply from Rust");
                SetSpinner(false);
            });
        }

        /// <summary>
        /// Adds a default config entry and lists it; it doesn't become active until loaded.
        /// </summary>
        private void NewConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Utilities.AddDefaultConfig();
            RefreshConfigList();
        }

        /// <summary>
        /// Switches the active config: the current one is cleared before the chosen one is flagged,
        /// then the form is refilled and CleanUp disconnects from the old server.
        /// </summary>
        private void LoadConfigButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ConfigListBox.SelectedItem as ConfigItem;
            if (selectedItem != null)
            {
                Utilities.Profile.Active.Active = false;
                var config = Utilities.Profile.Data.FirstOrDefault(x => x.Id == selectedItem.UniqueId);
                config.Active = true;
                this.RefreshLoadedConfig();
                this.CleanUp();
            }
        }

        /// <summary>
        /// The active config can't be deleted; other configs are removed from the profile list,
        /// which isn't saved to disk here.
        /// </summary>
        private async void DeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ConfigListBox.SelectedItem as ConfigItem;
            if (selectedItem != null)
            {
                if (selectedItem.UniqueId == Utilities.Profile.Active.Id)
                {
                    await DisplayMessage("You can't delete the active profile");
                }
                else
                {
           
                    var server = Utilities.Profile.Data.FirstOrDefault(x => x.Id == selectedItem.UniqueId);
                    Utilities.Profile.Data.Remove(server);
                    RefreshConfigList();
                }
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            new Thread(Test).Start();
        }

        private void Test()
        {
        }

        private async void Test2()
        {
            await DisplayMessage("Test");
        }

        /// <summary>
        /// Queues a message dialog on the UI thread without waiting, so any thread, including reply
        /// callbacks, can call it.
        /// </summary>
        private void DisplayMessageThread(string message, string title = "")
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await DisplayMessage(message, title);
            }));
        }

        /// <summary>
        /// Copies text to the clipboard; if the clipboard call throws, a message box is shown
        /// instead.
        /// </summary>
        private void CopyToClipBoard(string item)
        {
            try
            {
                Clipboard.SetText(item);
            }
            catch
            {
                MessageBox.Show("Error copying to clip board, ensure you are running as admin.");
            }
        }

        private void CopySteamId(object sender, RoutedEventArgs e)
        {
            var player = PlayerListView.SelectedItem as Player;
            if (player != null)
            {
                CopyToClipBoard(player.Id);
            }
        }

        private void CopyPlayerIp(object sender, RoutedEventArgs e)
        {
            var player = PlayerListView.SelectedItem as Player;
            if (player != null)
            {
                CopyToClipBoard(player.Ip);
            }
        }

        private void CopyPlayerName(object sender, RoutedEventArgs e)
        {
            var player = PlayerListView.SelectedItem as Player;
            if (player != null)
            {
                CopyToClipBoard(player.Name);
            }
        }

        private void GoToSteamProfile(object sender, RoutedEventArgs e)
        {
            var player = PlayerListView.SelectedItem as Player;
            if (player != null)
            {
                // Opens the player's community profile page, built from their Id.
                System.Diagnostics.Process.Start("http://steamcommunity.com/profiles/" + player.Id);
            }
        }

        private void SayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps the current accent, the second part of the detected theme, and swaps only between
        /// light and dark.
        /// </summary>
        private void SetTheme(MahApps.Metro.Theme theme)
        {
            var detectedTheme = ThemeManager.DetectTheme(Application.Current);
            ThemeManager.ChangeTheme(Application.Current, detectedTheme.Item2, theme);
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            SetTheme(MahApps.Metro.Theme.Dark);
        }

        /// <summary>
        /// Maps the combo text to a theme, applies it and saves it so the next launch uses it.
        /// </summary>
        private void SaveRustySettings_Click(object sender, RoutedEventArgs e)
        {
            var selectedTheme = ThemeCombo.Text == "Dark" ? MahApps.Metro.Theme.Dark : MahApps.Metro.Theme.Light;
            Utilities.Profile.RustyTheme = selectedTheme;
            SetTheme(selectedTheme);
            Utilities.SaveProfile();
        }

        private void NewGearSetButtonClick(object sender, RoutedEventArgs e)
        {
            Utilities.Profile.GearSets.Add(new GearSet(){Name = "Default"});
            Utilities.SaveProfile();
            FillGearSetsBox();
        }

        private GearSet GetSelectedGearSet()
        {
            return GearSetsListBox.SelectedItem as GearSet;
        }

        private TeleportLocation GetSelectedTeleportLocation()
        {
            return TeleportLocationsListBox.SelectedItem as TeleportLocation;
        }

        /// <summary>
        /// Lists the items of the selected gear set and shows its name, keeping the item selection
        /// the same way the other list refreshes do; with no set selected the list stays empty.
        /// </summary>
        private void FillGearSetItemList()
        {
            var index = GearSetItemListBox.SelectedIndex;
            GearSetItemListBox.Items.Clear();
            var gearSet = GetSelectedGearSet();
            if (gearSet != null)
            {
                GearSetNameTextBox.Text = gearSet.Name;
                foreach (var item in gearSet.Items)
                {
                    GearSetItemListBox.Items.Add(item);
                }
                if (GearSetItemListBox.Items.Count > index)
                {
                    GearSetItemListBox.SelectedIndex = index;
                }
                else
                {
                    GearSetItemListBox.SelectedIndex = index - 1;
                }
            }
        }

        private void GearSetSelected(object sender, RoutedEventArgs e)
        {
            FillGearSetItemList();
        }

        /// <summary>
        /// Removes the selected gear set and refreshes both lists; the profile is written on the
        /// next SaveProfile call.
        /// </summary>
        private void DeleteGearSetButtonClick(object sender, RoutedEventArgs e)
        {
            if (GearSetsListBox.SelectedItem != null)
            {
                var gearSet = GearSetsListBox.SelectedItem as GearSet;
                Utilities.Profile.GearSets.Remove(gearSet);
                this.FillGearSetsBox();
                this.FillGearSetItemList();
            }
        }

        /// <summary>
        /// Edits the selected gear item in place after the form passes the same checks as adding.
        /// </summary>
        private void UpdateGearSetClick(object sender, RoutedEventArgs e)
        {
            var name = "";
            var amount = 0;
            var isSet = AddOrUpdateGearSetItem(out amount, out name);
            var item = GearSetItemListBox.SelectedItem as GearSetItem;
            if (isSet && item != null)
            {
                item.ItemName = name;
                item.Amount = amount;
                FillGearSetItemList();
            }
        }

        /// <summary>
        /// Reads the item and amount from the form and checks them: an item must be chosen, the
        /// amount must be above 0, and a set must be selected. Text that isn't a number counts as
        /// 0.
        /// </summary>
        private bool AddOrUpdateGearSetItem(out int amount, out string itemName)
        {
            itemName = SetItemComboBox.SelectedItem as string;
            var gearSet = GetSelectedGearSet();
            amount = 0;
            int.TryParse(GearItemAmountTextBox.Text, out amount);
            if (string.IsNullOrEmpty(itemName) || amount <= 0 || gearSet == null)
            {
                this.DisplayMessageThread("Please select an item and enter an ammount");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends a new item to the selected set after the same checks; it is saved with the set.
        /// </summary>
        private void AddGearSetItem_Click(object sender, RoutedEventArgs e)
        {
            var itemName = SetItemComboBox.SelectedItem as string;
            var gearSet = GetSelectedGearSet();
            var amount = 0;
            int.TryParse(GearItemAmountTextBox.Text, out amount);
            if (itemName == null || amount <= 0 || gearSet == null)
            {
                this.DisplayMessageThread("Please select an item and enter an ammount");
                return;
            }

            var gearItem = new GearSetItem() { ItemName = itemName, Amount = amount };
            gearSet.Items.Add(gearItem);
            this.FillGearSetItemList();
        }

        /// <summary>
        /// Shows the clicked gear item in the editing controls. The loop adds one to index after
        /// the match before its condition stops it, so index - 1 is the matching position: a match
        /// at 0 leaves index at 1 and selects 0.
        /// </summary>
        private void GearSetItemSelected(object sender, MouseButtonEventArgs e)
        {
            var item = GearSetItemListBox.SelectedItem as GearSetItem;
            if (item != null)
            {
                var hasSelected = false;
                ////check if it is in current list
                var index = 0;
                for (index = 0; index < SetItemComboBox.Items.Count && !hasSelected; index++)
                {
                    var current = SetItemComboBox.Items[index];
                    if (current.ToString() == item.ItemName)
                    {
                        hasSelected = true;
                    }
                }
                if (hasSelected)
                {
                    SetItemComboBox.SelectedIndex = index - 1;
                }

                GearItemAmountTextBox.Text = item.Amount.ToString();
            }
        }

        /// <summary>
        /// Renames the selected set from the name box and saves the profile, which also stores any
        /// item edits made earlier.
        /// </summary>
        private void SaveGearSetButton_Click(object sender, RoutedEventArgs e)
        {
            var set = GetSelectedGearSet();
            if (set != null)
            {
                set.Name = GearSetNameTextBox.Text;
                FillGearSetsBox();
            }
            Utilities.SaveProfile();
        }

        /// <summary>
        /// Sends each item of the set to the selected player on a background thread, 50 ms apart;
        /// the confirmation shows at once, before the sends finish.
        /// </summary>
        private void GiveSet_Click(object sender, RoutedEventArgs e)
        {
            var selectedSet = GiveSetComboBox.SelectedItem as GearSet;
            if (selectedSet != null && selectedPlayer != null)
            {
                ThreadStart starter = () =>
                {
                    foreach (var item in selectedSet.Items)
                    {
                        SendRconCommand("inventory.giveto \"" + selectedPlayer.Name + "\" \"" + item.ItemName + "\" \"" + item.Amount + "\"",
                            null);
                        Thread.Sleep(50);
                    }
                };
                new Thread(starter).Start();
                DisplayMessageThread("Item set given to " + selectedPlayer.Name);
            }
            else
            {
                DisplayMessageThread("Please select an item set and player");
            }
        }

        private void RemoveGearSetItemButton_Click(object sender, RoutedEventArgs e)
        {
            var item = GearSetItemListBox.SelectedItem as GearSetItem;
            var gear = GetSelectedGearSet();
            if (gear != null && item != null)
            {
                gear.Items.Remove(item);
                this.FillGearSetItemList();
            }

        }

        private void ViewLogs_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(LogPath);
        }

        /// <summary>
        /// Logs go under the process's current directory, not the program folder, and the folder is
        /// created the first time it is needed.
        /// </summary>
        private string LogPath
        {
            get
            {
                var logs = Path.Combine(Environment.CurrentDirectory, "Logs");
                if (!Directory.Exists(logs))
                {
                    Directory.CreateDirectory(logs);
                }
                return logs;
            }
        }

        /// <summary>
        /// Adds a placeholder location at 0,0,0 and lists it; it is saved later through
        /// Save_Teleport or another profile save.
        /// </summary>
        private void NewTeleport(object sender, RoutedEventArgs e)
        {
            Utilities.Profile.TeleportLocations.Add(new TeleportLocation(){Name = "Default", X = "0", Y = "0", Z = "0"});
            FillTeleportBox();
        }

        private void DeleteTeleport(object sender, RoutedEventArgs e)
        {
            var loc = TeleportLocationsListBox.SelectedItem as TeleportLocation;
            if (loc != null)
            {
                Utilities.Profile.TeleportLocations.Remove(loc);
                Utilities.SaveProfile();
                this.FillTeleportBox();
                LocationNameTextBox.Text = "";
                LocationX.Text = "";
                LocationY.Text = "";
                LocationZ.Text = "";
            }
        }

        /// <summary>
        /// A location needs a non-empty name to be saved; the coordinates are stored as typed,
        /// without being parsed.
        /// </summary>
        private void Save_Teleport(object sender, RoutedEventArgs e)
        {
            var loc = TeleportLocationsListBox.SelectedItem as TeleportLocation;
            if (loc != null)
            {
                if (LocationNameTextBox.Text != "")
                {
                    loc.Name = LocationNameTextBox.Text;
                    loc.X = LocationX.Text;
                    loc.Y = LocationY.Text;
                    loc.Z = LocationZ.Text;
                    Utilities.SaveProfile();
                    this.FillTeleportBox();
                }
            }
        }

        private void AutoScrollCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ConsoleOutputText.ScrollToEnd();
        }

        /// <summary>
        /// Switches to the admin tab and its teleport page; the indices depend on the tab order in
        /// the window layout.
        /// </summary>
        private void OpenTeleportButton_Click(object sender, RoutedEventArgs e)
        {
            RustyTabs.SelectedIndex = 2;
            AdminTabs.SelectedIndex = 2;
        }

        private void OpenGearButton_Click(object sender, RoutedEventArgs e)
        {
            RustyTabs.SelectedIndex = 2;
            AdminTabs.SelectedIndex = 1;
        }

        private void TeleportLocationSelected(object sender, MouseButtonEventArgs e)
        {
            var loc = TeleportLocationsListBox.SelectedItem as TeleportLocation;
            if (loc != null)
            {
                LocationNameTextBox.Text = loc.Name;
                LocationX.Text = loc.X;
                LocationY.Text = loc.Y;
                LocationZ.Text = loc.Z;
            }
        }

        /// <summary>
        /// Adds a filter with the keyword "Default" and saves; it has no effect on output until its
        /// flags are set.
        /// </summary>
        private void AddFilter_Click(object sender, RoutedEventArgs e)
        {
            var item = new FilterEntry();
            item.KeyWord = "Default";
            Utilities.Profile.FilterEntries.Add(item);
            Utilities.SaveProfile();
            this.RefreshFilterList();

        }

        private void RemoveFilter_Click(object sender, RoutedEventArgs e)
        {
            var item = this.FilterListBox.SelectedItem as FilterEntry;
            if (item != null)
            {
                Utilities.Profile.FilterEntries.Remove(item);
                Utilities.SaveProfile();
                this.RefreshFilterList();
            }
        }

        /// <summary>
        /// Loads the selected filter into the editor and enables the editor; it stays disabled when
        /// nothing is selected.
        /// </summary>
        private void FilterEntrySelected(object sender, MouseButtonEventArgs e)
        {
            var item = this.FilterListBox.SelectedItem as FilterEntry;
            if (item != null)
            {
                this.FilterKeyword.Text = item.KeyWord;
                this.FilterAlertSound.IsChecked = item.Alert;
                this.FilterFromConsole.IsChecked = item.FilterFromConsole;
                this.SendToFilterLog.IsChecked = item.SendToLog;
                FilterEditGroupBox.IsEnabled = true;
            }
            else
            {
                FilterEditGroupBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rebuilds the filter list from the profile, keeping the selected position as the other
        /// list refreshes do.
        /// </summary>
        private void RefreshFilterList()
        {
            var index = this.FilterListBox.SelectedIndex;
            this.FilterListBox.Items.Clear();
            foreach (var item in Utilities.Profile.FilterEntries)
            {
                this.FilterListBox.Items.Add(item);
            }
            this.FilterListBox.Items.Refresh();
            if (this.FilterListBox.Items.Count > index)
            {
                this.FilterListBox.SelectedIndex = index;
            }
            else
            {
                this.FilterListBox.SelectedIndex = index - 1;
            }
        }

        /// <summary>
        /// Writes the editor back into the selected filter; an unset checkbox counts as false.
        /// </summary>
        private void SaveFilter_Click(object sender, RoutedEventArgs e)
        {
            var item = this.FilterListBox.SelectedItem as FilterEntry;
            if (item != null)
            {
                item.KeyWord = this.FilterKeyword.Text;
                item.Alert = this.FilterAlertSound.IsChecked.GetValueOrDefault();
                item.FilterFromConsole = this.FilterFromConsole.IsChecked.GetValueOrDefault();
                item.SendToLog = this.SendToFilterLog.IsChecked.GetValueOrDefault();
                Utilities.SaveProfile();
                this.RefreshFilterList();
            }
        }

        private Dictionary<Guid, bool> _runningThreads { get; set; }
        /// <summary>
        /// Run flags for the timed-command loops, keyed by a Guid per loop and created on first
        /// use. The lock covers getting and replacing the dictionary.
        /// </summary>
        private Dictionary<Guid, bool> runningThreads
        {
            get
            {
                lock (locker)
                {
                    return _runningThreads ?? (_runningThreads = new Dictionary<Guid, bool>());
                }
            }
            set
            {
                lock (locker)
                {
                    _runningThreads = value;
                }
            }

        }
        private object locker = new Object();

        /// <summary>
        /// Sets every flag to false so each running loop ends on its next check; the entries stay
        /// in the dictionary, set to false.
        /// </summary>
        private void closeTimedCommandsThreads()
        {
            for (var i = 0; i < runningThreads.Count; i++)
            {
                var thread = runningThreads.ElementAt(i);
                runningThreads[thread.Key] = false;
            }
        }

        /// <summary>
        /// Stops the earlier loops, then starts one that first runs the commands marked to run on
        /// connect and afterwards checks the interval commands about once a second until its flag
        /// is cleared.
        /// </summary>
        public Thread CreateTimedCommandsThread()
        {
            closeTimedCommandsThreads();
            var threadId = Guid.NewGuid();
            var t = new Thread(() =>
            {
                var triggeredOnLoad = Utilities.Profile.TimedCommands.Where(x => x.Enabled && x.TriggerOnRustyConnect);
                foreach (var command in triggeredOnLoad)
                {
                    RunTimedCmd(command);
                }

                // Clocks start at loop start, so an interval command first runs a full interval
                // after connecting: with 5 minutes and a start at 12:00, it runs on the first
                // check after 12:05, and its clock resets to that time.
                var timerDictionary = new Dictionary<Guid, DateTime>();
                foreach (var timedCommand in Utilities.Profile.TimedCommands)
                {
                    timerDictionary.Add(timedCommand.Id, DateTime.Now);
                }

                while (runningThreads[threadId])
                {
                    try
                    {
                        var triggeredAtInterval = Utilities.Profile.TimedCommands.Where(x => x.Enabled && x.TriggerAtInterval && x.TriggerMinutes > 0);
                        foreach (var command in triggeredAtInterval)
                        {
                            // Commands added while the loop runs get a clock when first seen, so
                            // they also wait a full interval.
                            if (!timerDictionary.ContainsKey(command.Id))
                            {
                                timerDictionary.Add(command.Id, DateTime.Now);
                            }
                            var prevTime = timerDictionary[command.Id];
                            if (prevTime.AddMinutes(command.TriggerMinutes) < DateTime.Now)
                            {
                                RunTimedCmd(command);
                                timerDictionary[command.Id] = DateTime.Now;
                            }
                        }

                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the loop keeps running.
                        Utilities.LogError(ex);
                    }
                }
            });

            // The flag is set before Start so the loop's first lookup finds its key.
            runningThreads[threadId] = true;
            t.Start();
            return t;
        }

        /// <summary>
        /// Fills the run-command combo with every timed command, enabled or not.
        /// </summary>
        private void RefreshExecuteCommandCombo()
        {
            ExecuteCommandCombo.Items.Clear();
            foreach (var command in Utilities.Profile.TimedCommands)
            {
                ExecuteCommandCombo.Items.Add(command);
            }
        }
        /// <summary>
        /// Runs the chosen command set from the combo at once, without a player.
        /// </summary>
        private void ExecuteCommandComboClick(object sender, RoutedEventArgs e)
        {
            var command = this.ExecuteCommandCombo.SelectedItem as TimedCommand;
            if (command != null)
            {
                RunTimedCmd(command);
            }
        }

        /// <summary>
        /// Loads the selected timed command into the editor and enables the editor; with nothing
        /// selected the editor is disabled.
        /// </summary>
        private void TimedCommandsListBoxSelected(object sender, MouseButtonEventArgs e)
        {
            var item = this.TimedCommandsListBox.SelectedItem as TimedCommand;
            if (item != null)
            {
                this.TimedCommandName.Text = item.CommandName;
                this.TimedCommandEnabled.IsChecked = item.Enabled;
                this.TimedCommands.Text = item.Commands;
                this.TimedCommandsTrigerOnPlayer.IsChecked = item.TriggerOnPlayerConnect;
                this.TimedCommandsOnRustyConnect.IsChecked = item.TriggerOnRustyConnect;
                this.TimedCommandMinutes.Text = item.TriggerMinutes.ToString();
                TimedCommandIntervalTrigger.IsChecked = item.TriggerAtInterval;
                TriggerSpecificSteamIds.IsChecked = item.TriggerSpecificSteamIds;
                SpecificSteamIdValues.Text = item.TriggerSteamIds;
                TimedCommandsGroupBox.IsEnabled = true;
            }
            else
            {
                TimedCommandsGroupBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rebuilds the timed-command list, keeping the selected position, and refills the
        /// run-command combo so both show the same commands.
        /// </summary>
        private void RefreshTimedCommandsList()
        {
            var index = this.TimedCommandsListBox.SelectedIndex;
            this.TimedCommandsListBox.Items.Clear();
            foreach (var item in Utilities.Profile.TimedCommands)
            {
                this.TimedCommandsListBox.Items.Add(item);
            }
            this.TimedCommandsListBox.Items.Refresh();
            if (TimedCommandsListBox.Items.Count > index)
            {
                this.TimedCommandsListBox.SelectedIndex = index;
            }
            else
            {
                this.TimedCommandsListBox.SelectedIndex = index - 1;
            }
            this.RefreshExecuteCommandCombo();
        }

        private void NewTimedCommand_Click(object sender, RoutedEventArgs e)
        {
            var newItem = new TimedCommand();
            newItem.CommandName = "New Commands";
            Utilities.Profile.TimedCommands.Add(newItem);
            RefreshTimedCommandsList();
            Utilities.SaveProfile();
        }

        private void RunTimedCommand_Click(object sender, RoutedEventArgs e)
        {
            var item = this.TimedCommandsListBox.SelectedItem as TimedCommand;
            if (item != null)
            {
                RunTimedCmd(item);
            }
        }

        /// <summary>
        /// Writes the editor back into the selected command and saves; an empty minutes box stores
        /// 0, which keeps the command from running on an interval.
        /// </summary>
        private void SaveCommands_Click(object sender, RoutedEventArgs e)
        {
            var item = this.TimedCommandsListBox.SelectedItem as TimedCommand;
            if (item != null)
            {
                item.CommandName = this.TimedCommandName.Text;
                item.Enabled = this.TimedCommandEnabled.IsChecked.GetValueOrDefault();
                item.TriggerOnPlayerConnect = this.TimedCommandsTrigerOnPlayer.IsChecked.GetValueOrDefault();
                item.TriggerOnRustyConnect = this.TimedCommandsOnRustyConnect.IsChecked.GetValueOrDefault();
                item.Commands = this.TimedCommands.Text;
                item.TriggerMinutes = this.TimedCommandMinutes.Text == string.Empty ? 0 : Int32.Parse(this.TimedCommandMinutes.Text);
                item.TriggerAtInterval = TimedCommandIntervalTrigger.IsChecked.GetValueOrDefault();
                item.TriggerSpecificSteamIds = TriggerSpecificSteamIds.IsChecked.GetValueOrDefault();
                item.TriggerSteamIds = SpecificSteamIdValues.Text;
                Utilities.SaveProfile();
                this.RefreshTimedCommandsList();
            }
        }

        private void DeleteTimedCommand_Click(object sender, RoutedEventArgs e)
        {
            var item = this.TimedCommandsListBox.SelectedItem as TimedCommand;
            if (item != null)
            {
                Utilities.Profile.TimedCommands.Remove(item);
                Utilities.SaveProfile();
                this.RefreshTimedCommandsList();
            }
        }

        /// <summary>
        /// Sends the set's commands one line at a time, skipping blank lines, 50 ms apart. With a
        /// player, {0} becomes their name and {1} their Id, so "say Welcome {0}" becomes "say
        /// Welcome Bob".
        /// </summary>
        private void RunTimedCmd(TimedCommand command, Player player = null)
        {
            if (!string.IsNullOrEmpty(command.Commands))
            {
                var commandsToRun = command.Commands.Replace("\r", "").Split('\n');
                foreach (var cmd in commandsToRun.Where(x => !string.IsNullOrEmpty(x)))
                {
                    var c = cmd;
                    if (player != null)
                    {
                        c = string.Format(cmd, player.Name, player.Id);
                    }
                    SendCommand(c);
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Saves the auto-kick settings; each empty number box is stored as 0.
        /// </summary>
        private void SaveAutoKickSettings_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Profile.PingWarnings = WarnHighPingPlayersValue.Text == string.Empty ? 0 : int.Parse(WarnHighPingPlayersValue.Text);
            Utilities.Profile.WarnHighPingPlayers = WarnHighPingPlayers.IsChecked.GetValueOrDefault();
            Utilities.Profile.VacBannedLimit = KickVacBannedPlayersValue.Text == string.Empty ? 0 : int.Parse(KickVacBannedPlayersValue.Text);
            Utilities.Profile.KickVacBannedPlayers = KickVacBannedPlayers.IsChecked.GetValueOrDefault();
            Utilities.Profile.KickHighPingPlayers = KickHighPingPlayers.IsChecked.GetValueOrDefault();
            Utilities.Profile.PlayerPingLimit = KickHighPingPlayersValue.Text == string.Empty ? 0 : int.Parse(KickHighPingPlayersValue.Text);
            Utilities.Profile.KickForBannedWords = KickBannedWords.IsChecked.GetValueOrDefault();
            Utilities.Profile.BannedWords = BannedWords.Text;
            Utilities.Profile.WarnForBannedWords = WarnBannedWords.IsChecked.GetValueOrDefault();
            Utilities.Profile.BannedWordsWarningCount = WarnBannedWordsValue.Text == string.Empty ? 0 : int.Parse(WarnBannedWordsValue.Text);
            Utilities.SaveProfile();
        }

        /// <summary>
        /// Fills the auto-kick tab from the profile; the startup thread calls it through the
        /// dispatcher.
        /// </summary>
        private void LoadAutoKickTab()
        {
            this.KickHighPingPlayers.IsChecked = Utilities.Profile.KickHighPingPlayers;
            this.KickHighPingPlayersValue.Text = Utilities.Profile.PlayerPingLimit.ToString();
            this.WarnHighPingPlayers.IsChecked = Utilities.Profile.WarnHighPingPlayers;
            this.WarnHighPingPlayersValue.Text = Utilities.Profile.PingWarnings.ToString();
            this.KickVacBannedPlayers.IsChecked = Utilities.Profile.KickVacBannedPlayers;
            this.KickVacBannedPlayersValue.Text = Utilities.Profile.VacBannedLimit.ToString();
            this.KickBannedWords.IsChecked = Utilities.Profile.KickForBannedWords;
            this.BannedWords.Text = Utilities.Profile.BannedWords;
            this.WarnBannedWords.IsChecked = Utilities.Profile.WarnForBannedWords;
            this.WarnBannedWordsValue.Text = Utilities.Profile.BannedWordsWarningCount.ToString();
        }

        private void ExampleTrackerClick(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://bbtracker.net/Servers/Rust");
        }

        private void RegisterServer_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://bbtracker.net/Servers/Rust");
        }

        /// <summary>
        /// The last tracker refresh thread; a new refresh is skipped while this one hasn't stopped.
        /// </summary>
        Thread refreshThread;
        private void RefreshTrackerInfo()
        {
            try
            {
                if (refreshThread != null)
                {
                    if (refreshThread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        return;
                    }
                    else
                    {
                        try
                        {
                            this.refreshThread = null;
                        }
                        catch
                        { }
                    }
                }
                // When connected, asks the tracker whether this host and port are registered. A
                // reply of "-1" means they aren't; any other reply is the server id, used to load
                // the banner and graph images.
                this.refreshThread = new Thread(() =>
                {
                    SetSpinner(true);
                    try
                    {
                        var showExample = true;
                        var extraButtonVisibility = System.Windows.Visibility.Visible;
                        if (this.RconClient != null && this.RconClient.Connected)
                        {
                            var client = new WebClient();
                            var port = this.Profile.Port;
                            var ip = this.Profile.Host;
                            var response = client.DownloadString("http://bbtracker.net/ServerExists?ip=" + ip + "&port=" + port);
                            if (response != "-1")
                            {
                                showExample = false;
                                trackerServerId = response;
                                var bannerUrl = "http://bbtracker.net/ServerImage/" + response;
                                var graphUrl = string.Format("http://bbtracker.net/GenerateGraph/{0}?totalHours=570", response);
                                // Images are created on the UI thread because the controls that
                                // show them belong to it.
                                this.Dispatcher.Invoke(() =>
                                {
                                    var image = new BitmapImage();
                                    image.BeginInit();
                                    image.UriSource = new Uri(bannerUrl, UriKind.Absolute);
                                    image.EndInit();
                                    BannerImage.Source = image;
                                });

                                this.Dispatcher.Invoke(() =>
                                {
                                    var image = new BitmapImage();
                                    image.BeginInit();
                                    image.UriSource = new Uri(graphUrl, UriKind.Absolute);
                                    image.EndInit();
                                    GraphTrackerImage.Source = image;
                                });

                                // A successful lookup sets the time that throttles tab and button
                                // refreshes; a failed one clears it so the next visit tries again.
                                this.lastTrackerRefresh = DateTime.Now;
                            }
                            else
                            {
                                trackerServerId = string.Empty;
                                this.lastTrackerRefresh = null;
                            }
                        }
                        else
                        {
                            // Without a connection the register and refresh buttons are hidden and
                            // the example panel is shown.
                            extraButtonVisibility = System.Windows.Visibility.Hidden;
                            this.lastTrackerRefresh = null;
                        }

                        this.Dispatcher.Invoke(() =>
                        {
                            TrackerRegisterStatus.Visibility = extraButtonVisibility;
                            RefreshTracker.Visibility = extraButtonVisibility;
                            this.ServerTrackingExampleGrid.Visibility = showExample ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                            this.ServerTrackingGrid.Visibility = showExample ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                        });

                    }
                    catch (Exception e)
                    {
                        Utilities.LogError(e);
                    }
                    SetSpinner(false);
                });
                refreshThread.Start();
            }
            catch (Exception e)
            {
                Utilities.LogError(e);
            }
        }

        /// <summary>
        /// Time of the last successful tracker lookup; null forces the next request through.
        /// </summary>
        private DateTime? lastTrackerRefresh
        {
            get;
            set;
        }

        /// <summary>
        /// Opening the tab refreshes at most every 10 minutes: after a lookup at 12:00, opens
        /// before 12:10 do nothing.
        /// </summary>
        private void ServerTrackingTabLoaded(object sender, MouseButtonEventArgs e)
        {
            if (this.lastTrackerRefresh != null)
            {
                if (this.lastTrackerRefresh.Value.AddMinutes(10) > DateTime.Now)
                {
                    return;
                }
            }

            this.RefreshTrackerInfo();
        }

        /// <summary>
        /// The refresh button is throttled to once per 60 seconds after a successful lookup.
        /// </summary>
        private void RefreshTrackerInfoClick(object sender, RoutedEventArgs e)
        {
            if (this.lastTrackerRefresh != null)
            {
                if (this.lastTrackerRefresh.Value.AddSeconds(60d) > DateTime.Now)
                {
                    return;
                }
            }

            RefreshTrackerInfo(); //click manually
        }


        private void OpenTrackerServerPageClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the tracker page for the server id found by the last lookup.
            System.Diagnostics.Process.Start("http://bbtracker.net/Server/" + this.trackerServerId);
        }

        private void LoadTrackerServerBanners(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://bbtracker.net/ServerImages/" + this.trackerServerId);
        }

        private void LoadTrackerServer(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://bbtracker.net/Server/" + this.trackerServerId);
        }
    }
}
