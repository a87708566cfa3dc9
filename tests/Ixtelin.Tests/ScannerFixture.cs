/*
 * Builds in a fresh temp folder, made the working directory, a machine for the scanner:
 * header-only game executables, registry values in several hives, a Steam library with manifest,
 * app info cache and shortcuts file, a master game list and GameScanner.cfg pointing at it. It
 * then sets up one GameScannerLib for a random user and SID. xUnit creates the fixture once for
 * the "GameScanner" collection and calls Dispose after all its tests have run, which removes the
 * registry keys and the Steam path value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Ixtelin.GameScanner;
using Ixtelin.Storage;
using Microsoft.Win32;
using Xunit;

namespace Ixtelin.Tests
{
    /// <summary>
    /// A machine for the scanner to look at: a working folder with GameScanner.cfg, a master game
    /// list, game executables, registry values and a Steam library; and the scanner configured on it.
    /// </summary>
    public class ScannerFixture : IDisposable
    {
        /// <summary>
        /// Root becomes the working directory in the constructor, so the relative GameScanner.cfg
        /// written there is the one the scanner reads.
        /// </summary>
        public readonly string Root = TempFolder.Create();
        public readonly string User = "user" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// A random app id names the manifest and the app info file, and the launch URL Delta is
        /// expected to have.
        /// </summary>
        public readonly string SteamAppId = new Random().Next(100000, 999999).ToString();
        /// <summary>
        /// The random SID names the HKEY_USERS hive that gets Chi's value and is removed in
        /// Dispose.
        /// </summary>
        public readonly string Sid = "S-1-5-21-" + new Random().Next(100000, 999999);
        public readonly Guid Alpha = Guid.NewGuid(), Beta = Guid.NewGuid(), Gamma = Guid.NewGuid(), Sigma = Guid.NewGuid();
        public readonly GameScannerLib Scanner;
        public readonly List<GameSignature> MasterGames;
        /// <summary>
        /// Random subkey name under SOFTWARE\IxtelinTest, used in each hive so that runs do not
        /// share keys.
        /// </summary>
        private readonly string key;
        private readonly Guid gammaProduct;

        public string Games
        {
            get { return Path.Combine(Root, "games"); }
        }

        public string Steam
        {
            get { return Path.Combine(Root, "steam"); }
        }

        public string MasterGameListPath
        {
            get { return Path.Combine(Root, "MasterGameList.xml"); }
        }

        public ScannerFixture()
        {
            // Set before anything else, since GameScanner.cfg below is written with a relative
            // name.
            Directory.SetCurrentDirectory(Root);
            key = Guid.NewGuid().ToString("N");
            gammaProduct = Guid.NewGuid();

            // Alpha: found by its path; a 32-bit exe with a 64-bit one beside it, which has an icon.
            WritePe(Path.Combine(Games, "Alpha", "Alpha.exe"), false);
            // A real assembly file rather than a header stub, so it carries the icon
            // ScanFindsGamesByEachWayOfDetection checks for.
            File.Copy(typeof(ScannerFixture).Assembly.Location, Path.Combine(Games, "Alpha", "Alpha64.exe"));
            // Beta: found through a registry value.
            WritePe(Path.Combine(Games, "Beta", "Beta.exe"), true);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxtelinTest\" + key, "InstallPath", Path.Combine(Games, "Beta"));
            // Chi: found through a multi-string registry value, which the hive of the user's SID has too.
            WritePe(Path.Combine(Games, "Chi", "Chi.exe"), false);
            // Chi's folder is written as a multi-string in the current-user hive and again in the
            // hive of the fixture's SID.
            foreach (string hive in new[] { "HKEY_CURRENT_USER", @"HKEY_USERS\" + Sid })
            {
                Registry.SetValue(hive + @"\SOFTWARE\IxtelinTest\" + key, "InstallPath", new[] { Path.Combine(Games, "Chi") }, RegistryValueKind.MultiString);
            }
            // Gamma: found through its uninstall entry.
            WritePe(Path.Combine(Games, "Gamma", "Gamma.exe"), false);
            // The uninstall subkey is named by gammaProduct, the GameGUID of Gamma's master entry,
            // and points at the whole games folder.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + gammaProduct + "}", "InstallLocation", Games);
            // Delta: a Steam app in the library, with its app info cached; Epsilon: a Steam shortcut.
            WritePe(Path.Combine(Steam, "steamapps", "common", "Delta", "Delta.exe"), false);
            // Upsilon: a Steam game of the master list, whose folder starts with the Steam apps folder.
            WritePe(Path.Combine(Steam, "steamapps", "common", "Upsilon", "Upsilon.exe"), false);
            WritePe(Path.Combine(Games, "Epsilon", "Epsilon.exe"), false);
            // SteamPath leads the scanner to the fake Steam folder.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath", Steam);
            // The library list holds only ContentStatsID and names no further library folders.
            File.WriteAllText(Path.Combine(Steam, "steamapps", "libraryfolders.vdf"), "\"LibraryFolders\"\n{\n\t\"ContentStatsID\"\t\"1\"\n}\n");
            File.WriteAllText(Path.Combine(Steam, "steamapps", "appmanifest_" + SteamAppId + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + SteamAppId + "\"\n\t\"name\"\t\t\"Delta\"\n\t\"installdir\"\t\t\"Delta\"\n}\n");
            // The app info cache sits under the test binaries' base folder and names Delta.exe as
            // the Windows launch executable.
            string appInfoCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SteamCmd", "gmsappcache");
            Directory.CreateDirectory(appInfoCache);
            File.WriteAllText(Path.Combine(appInfoCache, SteamAppId + ".appinfo"),
                "{\"config\":{\"installdir\":\"Delta\",\"launch\":{\"0\":{\"config\":{\"oslist\":\"windows\"},\"executable\":\"Delta.exe\"}}}}");
            Directory.CreateDirectory(Path.Combine(Steam, "userdata", "1", "config"));
            // The exe and StartDir values are wrapped in double quotes, which the shortcuts reader
            // strips.
            File.WriteAllText(Path.Combine(Steam, "userdata", "1", "config", "shortcuts.vdf"),
                "\0shortcuts\0\0" + "0\0\u0002\u0001AppName\0Epsilon\0\u0001exe\0\"" + Path.Combine(Games, "Epsilon", "Epsilon.exe") +
                "\"\0\u0001StartDir\0\"" + Path.Combine(Games, "Epsilon") + "\"\0\u0008\u0008", Encoding.UTF8);

            MasterGames = new List<GameSignature>
            {
                // Epsilon's shortcut matches this entry, and those after it do not.
                new GameSignature { DisplayName = "Epsilon", EntryGUID = Guid.NewGuid(), DefaultExe = "Epsilon.exe", DefaultSteamID = "77",
                    DefaultFolder = "/nowhere", DefaultFolderExe = @"\Epsilon\Epsilon.exe", OverlayEnabled = false },
                new GameSignature { DisplayName = "Upsilon", EntryGUID = Guid.NewGuid(), DefaultExe = "Upsilon.exe", DefaultFolder = @"steamapps\common\Upsilon",
                    DefaultFolderExe = @"\Upsilon\Upsilon.exe", Source = GameSignature.GameSource.STEAM, SourceEx = GameSignature.GameSourceEx.STEAM },
                new GameSignature { DisplayName = "Chi", EntryGUID = Guid.NewGuid(), DefaultExe = "Chi.exe",
                    DefaultFolder = "/nowhere", DefaultFolderExe = @"\Chi\Chi.exe",
                    RegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\IxtelinTest\" + key, RegistryPathKeyName = "InstallPath" },
                // Sigma is found only through its Steam URL.
                new GameSignature { DisplayName = "Sigma", EntryGUID = Sigma, LaunchUrl = "steam://rungameid/4713", OverlayEnabled = true,
                    DefaultExe = "Sigma.exe", DefaultFolder = "/nowhere", DefaultFolderExe = @"\Sigma\Sigma.exe" },
                new GameSignature { DisplayName = "Alpha", EntryGUID = Alpha, DefaultExe = "Alpha.exe", DefaultExe64 = "Alpha64.exe",
                    DefaultFolder = Path.Combine(Games, "Alpha"), DefaultFolderExe = @"\Alpha\Alpha.exe" },
                new GameSignature { DisplayName = "Beta", EntryGUID = Beta, DefaultExe = "Beta.exe",
                    DefaultFolder = "/nowhere", DefaultFolderExe = @"\Beta\Beta.exe",
                    RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\IxtelinTest\" + key, RegistryPathKeyName = "InstallPath" },
                new GameSignature { DisplayName = "Gamma", EntryGUID = Gamma, GameGUID = gammaProduct, DefaultExe = "Gamma.exe",
                    DefaultFolder = Games + @"\Gamma\", DefaultFolderExe = @"\Gamma\Gamma.exe" },
            };
            // Version 1.0 is what MasterGameListChangesAreTakenWhileUpdatesAreOn writes back after
            // its 2.0 list.
            WriteMasterGameList(MasterGames, "1.0");
            // The config names the fixture's master list path, so scans read this list instead of
            // the default one.
            File.WriteAllText("GameScanner.cfg", "<GameScannerConfig><MasterGameListPath>" + MasterGameListPath + "</MasterGameListPath></GameScannerConfig>");

            Scanner = new GameScannerLib(Storage_Project.BACK);
            // The unique user id is set before GS_Config, which is then called with the same user,
            // and the SID comes last.
            Scanner.GS_ConfigSetUniqueUserID(AppManager.AppName.GameScanner, User);
            Assert.Equal(GameScannerLib.GameScannerErrorCode.GS_SUCCESS, Scanner.GS_Config(User));
            Assert.Equal(GameScannerLib.GameScannerErrorCode.GS_SUCCESS, Scanner.GS_ConfigSetSID(Sid));
        }

        /// <summary>Takes back what the machine's registry was given.</summary>
        public void Dispose()
        {
            // With false, a key that is already gone does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IxtelinTest\" + key, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IxtelinTest\" + key, false);
            Registry.Users.DeleteSubKeyTree(Sid, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + gammaProduct + "}", false);
            using (RegistryKey steam = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam", true))
            {
                steam.DeleteValue("SteamPath", false);
            }
        }

        /// <summary>
        /// Overwrites the list at path, or at MasterGameListPath when path is null, with the given
        /// games and version.
        /// </summary>
        public void WriteMasterGameList(List<GameSignature> games, string version, string path = null)
        {
            var list = new GameSignatureList { Info = new GameListInfo { Version = version }, SignatureList = games };
            using (XmlWriter writer = XmlWriter.Create(path ?? MasterGameListPath))
            {
                new DataContractSerializer(typeof(GameSignatureList)).WriteObject(writer, list);
            }
        }

        /// <summary>The headers of a Windows executable, 32- or 64-bit, and nothing else.</summary>
        public static void WritePe(string path, bool is64)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 64 bytes of DOS header, the 4-byte PE signature with the 20-byte file header, and
            // the 2-byte optional header magic.
            var image = new byte[64 + 24 + 2];
            image[0] = (byte)'M';
            image[1] = (byte)'Z';
            // Offset 60 holds the offset of the PE signature, here 64, just past the DOS header.
            image[60] = 64;
            Encoding.ASCII.GetBytes("PE").CopyTo(image, 64);
            // The optional header magic marks the image as 64-bit with 0x20B and 32-bit with
            // 0x10B.
            BitConverter.GetBytes((ushort)(is64 ? 0x20B : 0x10B)).CopyTo(image, 64 + 24);
            File.WriteAllBytes(path, image);
        }
    }

    [CollectionDefinition("GameScanner")]
    public class GameScannerCollection : ICollectionFixture<ScannerFixture>
    {
    }
}
