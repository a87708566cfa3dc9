/*
 * Exercises the game scanner against the machine that ScannerFixture builds: a full scan and its
 * detection routes, the user game list and its correction, launcher and Steam URL imports,
 * per-user settings, merging an old list, extended info lookup, master list updates, running-game
 * queries, process monitor reports and the Steam file readers. All tests share one fixture
 * instance, so lists, settings and event handlers left on its scanner reach later tests; handlers
 * are therefore removed in finally blocks and rewritten files are put back. Many checks call
 * static members of GameScannerLib, reached through the static using directive, next to instance
 * calls on machine.Scanner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ixtelin.GameScanner;
using Microsoft.Win32;
using Xunit;
using static Ixtelin.GameScanner.GameScannerLib;

namespace Ixtelin.Tests
{
    /// <summary>
    /// Joining the "GameScanner" collection makes xUnit give these tests the single ScannerFixture
    /// and run them one after another with GameScannerTests, since they share the working folder,
    /// registry keys and scanner state.
    /// </summary>
    [Collection("GameScanner")]
    public class GameScannerJobTests
    {
        /// <summary>
        /// creat takes the path string unchanged, so on a Unix system a name full of backslashes
        /// becomes one file in the working folder; ExtendedInfoIsFoundByGameIdOrGuid writes its
        /// list through these three calls.
        /// </summary>
        [DllImport("libc")]
        private static extern int creat(string path, int mode);

        [DllImport("libc")]
        private static extern int write(int file, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int file);

        /// <summary>
        /// Feeds start and stop reports straight into the native process-manager library;
        /// ProcessMonitorReportsReachTheirEvents checks which scanner events follow.
        /// </summary>
        [DllImport("libRzProcessManager.so")]
        private static extern void PM_ReportGameStart(Guid gameGuid, string exePath, uint pid);

        [DllImport("libRzProcessManager.so")]
        private static extern void PM_ReportGameStop(Guid gameGuid, string exePath, uint pid);

        /// <summary>
        /// The shared fixture; whatever a test adds to its user list or settings is still there for
        /// the next test.
        /// </summary>
        private readonly ScannerFixture machine;

        public GameScannerJobTests(ScannerFixture machine)
        {
            this.machine = machine;
        }

        /// <summary>
        /// Writes a 32-bit header stub at games/name/name.exe, adds it to the user list, then reads
        /// the stored signature back by exe path with an empty GUID, so the caller gets the
        /// EntryGUID the scanner assigned.
        /// </summary>
        private GameSignature AddToUserList(string name)
        {
            string exe = Path.Combine(machine.Games, name, name + ".exe");
            ScannerFixture.WritePe(exe, false);
            var game = new GameSignature { DisplayName = name, LaunchExe = exe };
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_AddGame2UserGameList(game, machine.User));
            return GS_GetGameSignature(Guid.Empty, machine.User, exe);
        }

        /// <summary>
        /// Polls every 50 ms for at most 20 seconds; the final Assert evaluates the condition once
        /// more, so a timeout fails the test instead of falling through.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ScanFindsGamesByEachWayOfDetection()
        {
            // Collects the display name of each game the scan reports through GS_GameFoundNotify.
            var found = new List<string>();
            EventHandler onFound = (sender, e) => found.Add(((GameSignature)sender).DisplayName);
            var finished = new ManualResetEvent(false);
            EventHandler onFinished = (sender, e) => finished.Set();
            machine.Scanner.GS_GameFoundNotify += onFound;
            machine.Scanner.GS_ScanFinishNotify += onFinished;
            try
            {
                // Handlers are attached before the scan starts so no notification is missed; the
                // wait allows one minute for the finish event.
                Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_StartScan(machine.User));
                Assert.True(finished.WaitOne(TimeSpan.FromMinutes(1)));
            }
            finally
            {
                machine.Scanner.GS_GameFoundNotify -= onFound;
                machine.Scanner.GS_ScanFinishNotify -= onFinished;
            }

            // ToDictionary throws on a repeated display name, so building it also checks that each
            // game appears once in the local list.
            Dictionary<string, GameSignature> games = machine.Scanner.GS_GetLocalGameList().ToDictionary(g => g.DisplayName);
            // On a 64-bit system the 64-bit exe beside Alpha.exe is taken.
            Assert.Equal(Path.Combine(machine.Games, "Alpha", "Alpha64.exe"), games["Alpha"].LaunchExe);
            Assert.Equal(GameSignature.DetectMethod.EXE_PATH, games["Alpha"].DetectingMethod);
            // Backslashes are turned into slashes before comparing, so the check holds whichever
            // separator the registry route joins the path with.
            Assert.Equal(Path.Combine(machine.Games, "Beta", "Beta.exe"), games["Beta"].LaunchExe.Replace('\\', '/'));
            Assert.Equal(GameSignature.DetectMethod.REGISTRY, games["Beta"].DetectingMethod);
            // Chi's master entry names the current-user key, whose value is a multi-string holding
            // Chi's folder.
            Assert.Equal(GameSignature.DetectMethod.REGISTRY, games["Chi"].DetectingMethod);
            // Gamma's uninstall subkey is named by the GUID that its master entry carries as
            // GameGUID, and its InstallLocation is the games folder.
            Assert.Equal(GameSignature.DetectMethod.REGISTRY_UNINSTALL, games["Gamma"].DetectingMethod);
            // Delta comes from the Steam library manifest, and its launch URL is built from the
            // fixture's random app id.
            Assert.Equal(Path.Combine(machine.Steam, "steamapps", "common", "Delta", "Delta.exe"), games["Delta"].LaunchExe);
            Assert.Equal("steam://rungameid/" + machine.SteamAppId, games["Delta"].LaunchUrl);
            // Upsilon is a Steam entry of the master list whose folder lies under
            // steamapps/common.
            Assert.Equal(GameSignature.DetectMethod.STEAM_EXE, games["Upsilon"].DetectingMethod);
            // Epsilon has no registry entry; it is found through the Steam shortcuts file that the
            // fixture writes.
            Assert.Equal(Path.Combine(machine.Games, "Epsilon", "Epsilon.exe"), games["Epsilon"].LaunchExe);
            // The shortcut keeps what the one master entry that it matches says.
            Assert.False(games["Epsilon"].OverlayEnabled);
            Assert.Equal("77", games["Epsilon"].DefaultSteamID);
            Assert.Contains("Alpha", found);
            // Alpha64.exe is a copy of the test assembly, which has an icon, so the scanner has an
            // icon to write out.
            Assert.True(File.Exists(games["Alpha"].DisplayIconPath));

            // A time set on a game of the local list is what the getter and the list's file give.
            var alpha = new GameInfo { INFO_EntryGUID = machine.Alpha };
            var played = new DateTime(2020, 1, 2, 3, 4, 5);
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SET_InteractTime(alpha, played, machine.User));
            Assert.Equal(played, GS_GET_InteractTime(alpha, machine.User));
            // Reloading LocalGameList from disk shows that the setter also wrote the list's file,
            // not just memory.
            Assert.Equal(played, machine.Scanner.GS_LoadLocalGameList("LocalGameList").Single(g => g.EntryGUID == machine.Alpha).LastInteractTime);

            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SaveLocalGameList("Saved"));
            // Both sides are sorted by name, so the saved copy must hold the same set of names as
            // the scanned list, in any order.
            Assert.Equal(games.Keys.OrderBy(n => n), machine.Scanner.GS_LoadLocalGameList("Saved").Select(g => g.DisplayName).OrderBy(n => n));
        }

        [Fact]
        public void UserGameListTakesAddsRemovalsAndClearing()
        {
            // A Uplay install entry without a folder is passed over when a game is added.
            string uplayEntry = @"SOFTWARE\Ubisoft\Launcher\installs\" + new Random().Next(100000, 999999);
            Registry.LocalMachine.CreateSubKey(uplayEntry).Close();
            GameSignature zeta;
            try
            {
                zeta = AddToUserList("Zeta");
            }
            finally
            {
                // Removed in finally so the empty entry never reaches later tests, even if the add
                // fails.
                Registry.LocalMachine.DeleteSubKey(uplayEntry);
            }
            Assert.NotNull(zeta);
            // A second signature with only the same LaunchExe is reported as already present, so
            // duplicates are found by exe path alone.
            Assert.Equal(GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND, machine.Scanner.GS_AddGame2UserGameList(new GameSignature { LaunchExe = zeta.LaunchExe }, machine.User));
            Assert.Equal(zeta.LaunchExe, GS_GetGameSignatureWithGuid(zeta.EntryGUID, machine.User).LaunchExe);
            // An exe that does not exist on disk is refused with GS_BAD_INFO.
            Assert.Equal(GameScannerErrorCode.GS_BAD_INFO, machine.Scanner.GS_AddGame2UserGameList(new GameSignature { LaunchExe = "/nowhere.exe" }, machine.User));

            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_RemoveGameInUserGameList(zeta));
            // After removal the lookup by GUID and exe finds nothing, and a second removal reports
            // the entry as not found.
            Assert.Null(GS_GetGameSignature(zeta.EntryGUID, machine.User, zeta.LaunchExe));
            Assert.Equal(GameScannerErrorCode.GS_USER_LIST_ITEM_NOT_FOUND, machine.Scanner.GS_RemoveGameInUserGameList(zeta));

            AddToUserList("Eta");
            // Clearing drops Eta too, so its lookup by exe path returns null.
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_ClearUserGameList());
            Assert.Null(GS_GetGameSignature(Guid.Empty, machine.User, Path.Combine(machine.Games, "Eta", "Eta.exe")));

            // The correction drops settings of games that no list has, once.
            var orphan = new GameInfo { INFO_DisplayName = "Orphan", INFO_EntryGUID = Guid.NewGuid(), INFO_LaunchExe = "/nowhere/orphan.exe" };
            GS_SET_Alias(orphan, "gone", machine.User);
            // Emptying the marker value makes the correction run; afterwards it holds "28", the
            // value the test expects the correction to store.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS", "UserGSLCorrection", "");
            machine.Scanner.DoUserGameListCorrection();
            Assert.Null(GS_SETTINGS_GetGameSettings(orphan, machine.User));
            Assert.Equal("28", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS", "UserGSLCorrection", ""));
        }

        [Fact]
        public void LaunchHelperOfLoLLeadsToTheNewestRelease()
        {
            // The same fixed GUID is passed to the add call and written into the master entry, so
            // the launcher's lookup finds that entry.
            Guid lol = new Guid("28BA5B27-1D1A-41F7-B532-019EC04B78BC");
            string launcher = Path.Combine(machine.Games, "LoL");
            // Two releases are written under the launcher's releases folder, each with the game
            // exe in its deploy folder.
            string releases = Path.Combine(launcher, "RADS", "solutions", "lol_game_client_sln", "releases");
            ScannerFixture.WritePe(Path.Combine(launcher, "lol.launcher.exe"), false);
            ScannerFixture.WritePe(Path.Combine(releases, "0.0.1.2", "deploy", "League of Legends.exe"), false);
            Thread.Sleep(100);
            ScannerFixture.WritePe(Path.Combine(releases, "0.0.1.5", "deploy", "League of Legends.exe"), false);
            // The launcher's game is looked up in the master list at its default place.
            string defaultList = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "GameScanner", "MasterGameList.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(defaultList));
            machine.WriteMasterGameList(new List<GameSignature> { new GameSignature { DisplayName = "LoL", EntryGUID = lol, DefaultExe = "lol.launcher.exe" } }, "1.0", defaultList);
            try
            {
                // A fresh random user keeps this add away from machine.User's lists.
                GameSignature game = GS_AddDetectedGameWithGameGuid(Path.Combine(launcher, "lol.launcher.exe"), lol, "user" + Guid.NewGuid().ToString("N"));
                Assert.Equal(Path.Combine(releases, "0.0.1.5", "deploy", "League of Legends.exe"), game.LaunchExe.Replace('\\', '/'));
            }
            finally
            {
                File.Delete(defaultList);
            }
        }

        [Fact]
        public void SteamUrlShortcutIsImportedOnce()
        {
            string url = Path.Combine(machine.Root, "Theta.url");
            // The .url file uses the INI layout of an internet shortcut, with the Steam run URL in
            // its URL key.
            File.WriteAllText(url, "[InternetShortcut]\nURL=steam://rungameid/4711\n");
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.AddSteamUrlToUserGameList(url, machine.User));
            // Importing the same URL again is reported as already in the list.
            Assert.Equal(GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND, machine.Scanner.AddSteamUrlToUserGameList(url, machine.User));

            File.WriteAllText(url, "[InternetShortcut]\nURL=http://example.invalid/\n");
            Assert.Equal(GameScannerErrorCode.GS_BAD_INFO, machine.Scanner.AddSteamUrlToUserGameList(url, machine.User));

            // A master game whose overlay the user turned off keeps it off when its URL is added.
            var sigma = new GameInfo { INFO_EntryGUID = machine.Sigma };
            GS_SET_OverlayState(sigma, false, machine.User);
            File.WriteAllText(url, "[InternetShortcut]\nURL=steam://rungameid/4713\n");
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.AddSteamUrlToUserGameList(url, machine.User));
            Assert.False(GS_SETTINGS_GetGameSettings(sigma, machine.User).ATT_IsOverlayON);
        }

        [Fact]
        public void GameSettingsAreReadRemovedAndCleared()
        {
            var iota = new GameInfo { INFO_DisplayName = "Iota", INFO_EntryGUID = Guid.NewGuid(), INFO_LaunchExe = "/games/iota.exe" };
            var kappa = new GameInfo { INFO_DisplayName = "Kappa", INFO_EntryGUID = Guid.NewGuid(), INFO_LaunchExe = "/games/kappa.exe" };
            var changed = new List<GameSettings>();
            // The settings event is static, so the handler is removed in finally to keep it from
            // collecting changes in later tests.
            EventHandler<GSGameSettingsItemEventArgs> onChanged = (sender, e) => changed.Add(e.GameSettingsItem);
            GS_SettingsListUpdateNotifyEx += onChanged;
            try
            {
                GS_SET_UserLaunchParameters(iota, "-windowed", machine.User);
                GS_SET_UserTotalPlayedTime(kappa, 90, machine.User);
                Assert.Equal("-windowed", GS_SETTINGS_GetGameSettings(iota, machine.User).ATT_UserLaunchParams);
                // Checked right after the setters, so the event must have been raised before they
                // returned.
                Assert.NotEmpty(changed);

                // A GameInfo with no GUID, exe or name gives GS_ATT_LIST_NOT_ENOUGH_INFO instead
                // of removing anything.
                Assert.Equal(GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO, GS_SETTINGS_RemoveGameSettings(new GameInfo(), machine.User));
                Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SETTINGS_RemoveGameSettings(iota, machine.User));
                Assert.Null(GS_SETTINGS_GetGameSettings(iota, machine.User));
                // Removing Iota's settings leaves Kappa's played time of 90 in place.
                Assert.Equal(90, GS_GET_UserTotalPlayedTime(kappa, machine.User));

                Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SETTINGS_ClearGameSettings(machine.User));
                // Clearing drops every remaining setting of the user, Kappa's included.
                Assert.Null(GS_SETTINGS_GetGameSettings(kappa, machine.User));
            }
            finally
            {
                GS_SettingsListUpdateNotifyEx -= onChanged;
            }
        }

        [Fact]
        public void OldUserGameListIsMergedAndDeleted()
        {
            string oldFolder = Path.Combine(machine.Root, "old");
            Directory.CreateDirectory(oldFolder);
            string lambdaExe = Path.Combine(machine.Games, "Lambda", "Lambda.exe");
            var old = new GameSignatureList();
            old.SignatureList.Add(new GameSignature { DisplayName = "Lambda", EntryGUID = Guid.NewGuid(), LaunchExe = lambdaExe });
            // The old list is named with GS_MID and written with the same DataContractSerializer
            // layout the scanner reads.
            string oldFile = Path.Combine(oldFolder, "UserGameList_" + GS_MID + ".xml");
            using (var writer = System.Xml.XmlWriter.Create(oldFile))
            {
                new System.Runtime.Serialization.DataContractSerializer(typeof(GameSignatureList)).WriteObject(writer, old);
            }

            // With true the old file is deleted after merging, so a second merge of the same
            // folder finds no list.
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_UtilMergeUGL(oldFolder, true, machine.User));
            Assert.False(File.Exists(oldFile));
            Assert.Equal(GameScannerErrorCode.GS_USER_LIST_NOT_FOUND, machine.Scanner.GS_UtilMergeUGL(oldFolder, true, machine.User));
            // The merged list is searched under the common application data folder; Single picks
            // the one path that holds this user's name.
            string merged = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UserGameList_" + GS_MID + ".xml", SearchOption.AllDirectories)
                .Single(f => f.Contains(machine.User));
            Assert.Contains(lambdaExe, File.ReadAllText(merged));
        }

        [Fact]
        public void ExtendedInfoIsFoundByGameIdOrGuid()
        {
            Guid mu = Guid.NewGuid();
            var list = new GameExtInfoList();
            // Xi has an empty game ID, so a lookup with an empty ID must not settle on Xi.
            list.ExtInfoList.Add(new GameExtendedInfo { _DisplayName = "Xi", _EntryGUID = Guid.NewGuid(), _GameID = "" });
            list.ExtInfoList.Add(new GameExtendedInfo { _DisplayName = "Mu", _EntryGUID = mu, _GameID = "mu-1" });
            // Under Mono with MONO_IOMAP, the fixed path is a file of that very name in the working
            // folder, read only while the folders that its backslashes name exist as well.
            string path = @"C:\ProgramData\Ixtelin\GameScanner\GameExtInfoList.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var content = new MemoryStream();
            new System.Runtime.Serialization.DataContractSerializer(typeof(GameExtInfoList)).WriteObject(content, list);
            // The file gets the permission mode 0x1A4, and the whole serialized list is written
            // before closing.
            int file = creat(path, 0x1A4);
            write(file, content.ToArray(), (IntPtr)content.Length);
            close(file);

            // A game ID with an empty GUID finds Mu; Mu's GUID with a null or empty ID finds Mu as
            // well, and neither key gives null.
            Assert.Equal("Mu", GS_GET_GetGameExtInfo(Guid.Empty, "mu-1")._DisplayName);
            Assert.Equal("mu-1", GS_GET_GetGameExtInfo(mu, null)._GameID);
            Assert.Equal("Mu", GS_GET_GetGameExtInfo(mu, "")._DisplayName);
            Assert.Null(GS_GET_GetGameExtInfo(Guid.Empty, null));
        }

        [Fact]
        public void MasterGameListChangesAreTakenWhileUpdatesAreOn()
        {
            int updates = 0;
            // Interlocked keeps the count correct when the update event is raised on another
            // thread.
            EventHandler onUpdate = (sender, e) => Interlocked.Increment(ref updates);
            GS_MasterGameListXMLUpdatedNotify += onUpdate;
            try
            {
                // Enabling while updates are already on fails, so the second call returns
                // GS_FAILED.
                Assert.Equal(GameScannerErrorCode.GS_UPDATE_ENABLED, machine.Scanner.GS_EnableUpdate(1));
                Assert.Equal(GameScannerErrorCode.GS_FAILED, machine.Scanner.GS_EnableUpdate(1));
                // Waiting past a second and pushing the write time a minute ahead make the
                // rewritten list look newer than the one loaded.
                Thread.Sleep(1100);
                machine.WriteMasterGameList(new List<GameSignature> { new GameSignature { DisplayName = "Nu", EntryGUID = Guid.NewGuid() } }, "2.0");
                File.SetLastWriteTime(machine.MasterGameListPath, DateTime.Now.AddMinutes(1));
                WaitFor(() => updates > 0);
                // Single also checks that the new list replaced the old entries instead of adding
                // to them.
                Assert.Equal("Nu", machine.Scanner.MasterGameList.Single().DisplayName);
            }
            finally
            {
                // Disabling, detaching the handler and writing back the fixture's games with
                // version 1.0 leave the master list as other tests expect it.
                Assert.Equal(GameScannerErrorCode.GS_UPDATE_DISABLED, machine.Scanner.GS_DisableUpdate());
                GS_MasterGameListXMLUpdatedNotify -= onUpdate;
                machine.WriteMasterGameList(machine.MasterGames, "1.0");
            }
            // Once updates are off, disabling again returns GS_FAILED.
            Assert.Equal(GameScannerErrorCode.GS_FAILED, machine.Scanner.GS_DisableUpdate());
        }

        [Fact]
        public void RunningGamesQueryFindsNoneWithoutWmiAndCompletes()
        {
            // The test expects no running games here, from the blocking call and from the
            // asynchronous one alike.
            Assert.Empty(machine.Scanner.GS_GetCurrentRunningGames(machine.User));

            List<GameSignature> results = null;
            var done = new ManualResetEvent(false);
            GetCurrentRunningGameCompleteDelegate onComplete = r => { results = r; done.Set(); };
            machine.Scanner.GS_GetCurrentRunningGameComplete += onComplete;
            try
            {
                Assert.Equal(GameScannerErrorCode.GS_SUCCESS, machine.Scanner.GS_GetCurrentRunningGamesAsync(machine.User));
                // The asynchronous query must call its completion delegate within 20 seconds, with
                // an empty result list.
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.Empty(results);
            }
            finally
            {
                machine.Scanner.GS_GetCurrentRunningGameComplete -= onComplete;
            }
        }

        [Fact]
        public void ProcessMonitorReportsReachTheirEvents()
        {
            // Xi is put on the user list first so that its GUID and exe can be reported.
            GameSignature xi = AddToUserList("Xi");
            var events = new List<string>();
            EventHandler start = (s, e) => events.Add("start " + ((GameSignature)s).DisplayName);
            EventHandler startPid = (s, e) => events.Add("start pid " + ((GameSignatureWithPid)s).pid);
            EventHandler stop = (s, e) => events.Add("stop " + ((GameSignature)s).DisplayName);
            EventHandler lol = (s, e) => events.Add("lol " + ((GameSignatureWithPid)s).pid);
            GS_GameStartNotify += start;
            GS_GameStartWithPIDNotify += startPid;
            GS_GameStopNotify += stop;
            GS_LOLStartNotify += lol;
            try
            {
                // Start and stop for Xi with pid 42 raise the plain start event, the
                // start-with-pid event and the stop event.
                PM_ReportGameStart(xi.EntryGUID, xi.LaunchExe, 42);
                PM_ReportGameStop(xi.EntryGUID, xi.LaunchExe, 42);
                // A start with an empty GUID and a lol.exe path is expected to raise the LOL start
                // event with pid 7.
                PM_ReportGameStart(Guid.Empty, "/games/lol.exe", 7);
                // A game of the master list that the user has not got is added on its start; the
                // monitor reports Windows paths.
                PM_ReportGameStart(Guid.NewGuid(), machine.Games + @"\Gamma\Gamma.exe", 9);
            }
            finally
            {
                GS_GameStartNotify -= start;
                GS_GameStartWithPIDNotify -= startPid;
                GS_GameStopNotify -= stop;
                GS_LOLStartNotify -= lol;
            }
            // Every user that the scanner has stored for hears of a start without a game GUID.
            Assert.Equal(new List<string> { "start Xi", "start pid 42", "stop Xi", "lol 7", "start Gamma", "start pid 9" }, events.Distinct().ToList());
            // Gamma is looked up by its master GUID, although the report carried a random one, so
            // the added entry is matched through its exe path.
            Assert.NotNull(GS_GetGameSignature(machine.Gamma, machine.User, null));
        }

        [Fact]
        public void SteamReadersParseTheirFiles()
        {
            // The Steam key-value text, with a nested UserConfig block, is turned into JSON and
            // read as an app manifest.
            string json = new SteamDataToJsonConvertSerializer().Convert("\"AppState\"\n{\n\t\"appid\"\t\"10\"\n\t\"name\"\t\"Omicron\"\n\t\"UserConfig\"\n\t{\n\t\t\"language\"\t\"english\"\n\t}\n}\n");
            SteamAppManifest manifest = new JsonSerializer().DeserializeString<SteamAppManifest>(json);
            Assert.Equal("10", manifest.AppId);
            Assert.Equal("Omicron", manifest.Name);
            // A value with escaped quotes or a tab is kept whole.
            json = new SteamDataToJsonConvertSerializer().Convert("\"AppState\"\n{\n\t\"name\"\t\"Say \\\"hi\\\"\tnow\"\n}\n");
            Assert.Equal("Say \"hi\"\tnow", new JsonSerializer().DeserializeString<SteamAppManifest>(json).Name);

            // The fixture's shortcuts file holds exactly one entry, whose exe and StartDir are
            // written in double quotes.
            SteamShortcut shortcut = new SteamShortcutsDeserializer(null)
                .Deserialize(Path.Combine(machine.Steam, "userdata", "1", "config", "shortcuts.vdf")).Single();
            Assert.Equal("Epsilon", shortcut.Name);
            // StartDirectory comes back without the surrounding quotes that the file has.
            Assert.Equal(Path.Combine(machine.Games, "Epsilon"), shortcut.StartDirectory);

            string url = Path.Combine(machine.Root, "Pi.url");
            File.WriteAllText(url, "[InternetShortcut]\nURL=steam://rungameid/20\nIconFile=/icons/pi.ico\n");
            InternetShortcut internetShortcut = new InternetShortcutsDeserializer(null).Deserialize(url);
            Assert.Equal("steam://rungameid/20", internetShortcut.Url);
            Assert.Equal("/icons/pi.ico", internetShortcut.IconFile);
            // A shortcut that another reader has open is read as well.
            using (new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal("steam://rungameid/20", new InternetShortcutsDeserializer(null).Deserialize(url).Url);
            }
            File.WriteAllText(url, "[InternetShortcut]\n");
            // A shortcut without a URL key reads as null.
            Assert.Null(new InternetShortcutsDeserializer(null).Deserialize(url));
        }
    }
}
