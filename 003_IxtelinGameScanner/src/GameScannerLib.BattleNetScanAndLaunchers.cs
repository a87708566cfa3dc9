/*
 * Finds installed games from BattleNetData records and adds any that are new to the local game
 * list, with an interaction time, an icon and per-user settings for each. It also resolves a Steam
 * app ID to the full path of its Windows executable by reading app info and searching the Steam
 * library folders. Native launcher start and stop callbacks decode a UTF-8 executable path from
 * unmanaged memory. They find or add the signature with the given GUID for one user, or for every
 * user in perUserSpecs, and then raise GS_LauncherStartNotify or GS_LauncherStopNotify.
 * GS_AddDetectedGameWithGameGuid is the shared step that completes a stored signature from a
 * launcher path, saves it to the user's list and returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Ixtelin.Storage;
using System.Reflection;
using System.Management;
using Ixtelin.Emily.Common;
using System.Drawing.Imaging;


namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        /// <summary>
        /// Static event whose subscribers are stored in the launcherStartHandler delegate.
        /// LauncherStartedNotify invokes it with a GameSignatureWithPath as the sender and
        /// EventArgs.Empty, so a handler must cast the sender to read the signature and the
        /// launcher path.
        /// </summary>
        public static event EventHandler GS_LauncherStartNotify
        {
            add { launcherStartHandler += value; }
            remove { launcherStartHandler -= value; }
        }
        /// <summary>
        /// Counterpart of GS_LauncherStartNotify, backed by launcherStopHandler.
        /// LauncherStoppedNotify raises it with the same GameSignatureWithPath sender shape.
        /// </summary>
        public static event EventHandler GS_LauncherStopNotify
        {
            add { launcherStopHandler += value; }
            remove { launcherStopHandler -= value; }
        }


        /// <summary>
        /// Matches each BattleNetData entry to an executable. An executable not already in
        /// _LocalGameList or currentUGL gets a new GameSignature with an interaction time, icon and
        /// per-user settings; the signature is appended to _LocalGameList and GS_GameFoundNotify is
        /// raised. gameSettingsChanged is only ever set to true, and only when a settings node is
        /// newly written for userID.
        /// </summary>
        private void HandleScanBattleNetGames(
            string userID,
            GameSignatureList currentUGL,
            List<GameSignature> PreviousLGL,
            DateTime CurrentDateTime,
            ref bool gameSettingsChanged)
        {
            // An empty list returns at once with nothing changed.
            List<BattleNetData> battleNetDataList = GetBattleNetData();
            if (battleNetDataList.Any())
            {
                // Only master-list signatures tagged BATTLENET are candidates. The list is built
                // once and reused for every install directory.
                List<GameSignature> blizzardGameList = MasterGameList
                    .Where(g => g.SourceEx == GameSignature.GameSourceEx.BATTLENET)
                    .ToList();
                foreach (var battleNetData in battleNetDataList)
                {
                    // Per-entry try: any exception in one entry is logged by the catch at the end
                    // and the loop goes on with the next entry. Examples are a null Resource or
                    // GameData, a missing install folder, or a null search pattern.
                    try
                    {
                        var installDir = battleNetData.Resource.GameData.InstallDir;
                        // Entries without an install directory are skipped with no log.
                        if (!string.IsNullOrEmpty(installDir))
                        {
                            string exePath = null;
                            GameSignature currentSignature = null;
                            // First pass: for each candidate signature, the install folder is
                            // searched for that signature's default executable. The first
                            // signature whose file is found wins, so the order of MasterGameList
                            // decides when two could match.
                            foreach (var signature in blizzardGameList)
                            {
                                string launchExeToSearch;
                                // On a 64-bit OS DefaultExe64 is preferred, and on a 32-bit OS
                                // DefaultExe32. Either falls back to DefaultExe when it is empty.
                                if (Environment.Is64BitOperatingSystem)
                                {
                                    launchExeToSearch = !string.IsNullOrEmpty(signature.DefaultExe64) ? signature.DefaultExe64 : signature.DefaultExe;
                                }
                                else
                                {
                                    launchExeToSearch = !string.IsNullOrEmpty(signature.DefaultExe32) ? signature.DefaultExe32 : signature.DefaultExe;
                                }
                                // The name is used as a search pattern through all subfolders.
                                // When several copies exist, the one with the newest creation time
                                // is taken, so a copy in a newer version subfolder beats an older
                                // one.
                                var launchExe =
                                    Directory.EnumerateFiles(installDir, launchExeToSearch, SearchOption.AllDirectories)
                                        .OrderByDescending(File.GetCreationTimeUtc)
                                        .FirstOrDefault();
                                if (!string.IsNullOrEmpty(launchExe) && File.Exists(launchExe))
                                {
                                    // currentSignature is set before the path is canonized. If
                                    // canonizing throws, the loop stops with exePath still null,
                                    // so the fallback below builds the path from BattleNetData
                                    // while currentSignature stays set.
                                    currentSignature = signature;
                                    try
                                    {
                                        // new Uri(path).LocalPath followed by Path.GetFullPath
                                        // normalizes the path, so C:\Games\X\..\X\a.exe becomes
                                        // C:\Games\X\a.exe. A relative path makes the Uri
                                        // constructor throw, which is caught below.
                                        string canonizedPath = Path.GetFullPath(new Uri(launchExe).LocalPath);
                                        exePath = canonizedPath;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        GS_LogMessage("GS_Scanner", String.Format("Canonizing path failed so using it as is: {0} - {1}", exePath, ex.Message), LogLevel.LOG_INFO);
                                        break;
                                    }
                                }
                            }

                            // Second pass, used when no signature produced a path: the executable
                            // is built from the launch paths recorded in BattleNetData, relative
                            // to its install directory.
                            if (string.IsNullOrEmpty(exePath))
                            {
                                // Path.Combine returns LaunchPath unchanged when it is already
                                // rooted. An empty LaunchPath yields an empty string, not the bare
                                // install directory.
                                string launchExePath32bit = !string.IsNullOrEmpty(battleNetData.Resource.GameData.LaunchPath)
                                        ? Path.Combine(battleNetData.Resource.GameData.InstallDir, battleNetData.Resource.GameData.LaunchPath)
                                        : string.Empty;
                                string launchExePath64bit = !string.IsNullOrEmpty(battleNetData.Resource.GameData.LaunchPath64)
                                        ? Path.Combine(battleNetData.Resource.GameData.InstallDir, battleNetData.Resource.GameData.LaunchPath64)
                                        : string.Empty;
                                // We need to get full canonized path to make comparison with previously added games based on LaunchExe.
                                if (!string.IsNullOrEmpty(launchExePath32bit))
                                {
                                    try
                                    {
                                        string canonizedPath = Path.GetFullPath(new Uri(launchExePath32bit).LocalPath);
                                        launchExePath32bit = canonizedPath;
                                    }
                                    catch (Exception ex)
                                    {
                                        GS_LogMessage("GS_Scanner", String.Format("Canonizing path failed so using it as is: {0} - {1}", launchExePath32bit, ex.Message), LogLevel.LOG_INFO);
                                    }
                                }
                                if (!string.IsNullOrEmpty(launchExePath64bit))
                                {
                                    try
                                    {
                                        string canonizedPath = Path.GetFullPath(new Uri(launchExePath64bit).LocalPath);
                                        launchExePath64bit = canonizedPath;
                                    }
                                    catch (Exception ex)
                                    {
                                        GS_LogMessage("GS_Scanner", String.Format("Canonizing path failed so using it as is: {0} - {1}", launchExePath64bit, ex.Message), LogLevel.LOG_INFO);
                                    }
                                }

                                // The 64-bit path is used only on a 64-bit OS and only when
                                // present. Otherwise the 32-bit path is used; it may be empty, and
                                // then the File.Exists check below rejects it.
                                bool windows64bitOS = Environment.Is64BitOperatingSystem;
                                if (windows64bitOS && !string.IsNullOrEmpty(launchExePath64bit))
                                {
                                    exePath = launchExePath64bit;
                                }
                                else
                                {
                                    exePath = launchExePath32bit;
                                }
                            }

                            // File.Exists returns false for null or empty input, so an entry with
                            // no resolvable executable adds nothing.
                            if (File.Exists(exePath))
                            {
                                // The game counts as known if an entry in either list has the same
                                // LaunchExe ignoring case, or the same EntryGUID as the matched
                                // signature. The GUID test is skipped when currentSignature is
                                // null.
                                bool found_in_LGL = false;
                                bool found_in_UGL = false;

                                //Check if game is already detected in LGL
                                if (_LocalGameList.Count > 0)
                                {
                                    foreach (GameSignature mgl_node in _LocalGameList)
                                    {
                                        // ToUpper on both sides makes the path comparison
                                        // case-insensitive, so C:\GAMES\A.EXE and c:\games\a.exe
                                        // match.
                                        if ((!String.IsNullOrEmpty(mgl_node.LaunchExe) && mgl_node.LaunchExe.ToUpper() == exePath.ToUpper())
                                            || (currentSignature != null && mgl_node.EntryGUID == currentSignature.EntryGUID))
                                        {
                                            GS_LogMessage("GS_Scanner", "Found GameBattleNet: " + exePath + " is already in the LGL", LogLevel.LOG_INFO);
                                            found_in_LGL = true;
                                            break;
                                        }
                                    }
                                }

                                //Check if game is already detected in UGL
                                if (currentUGL != null && currentUGL.SignatureList != null)
                                {
                                    foreach (GameSignature currentSignatureInUgl in currentUGL.SignatureList)
                                    {
                                        if ((!String.IsNullOrEmpty(currentSignatureInUgl.LaunchExe) && currentSignatureInUgl.LaunchExe.ToUpper() == exePath.ToUpper())
                                            || (currentSignature != null && currentSignatureInUgl.EntryGUID == currentSignature.EntryGUID))
                                        {
                                            GS_LogMessage("GS_Scanner", "Found GameBattleNet: " + exePath + " is already in the UGL", LogLevel.LOG_INFO);
                                            found_in_UGL = true;
                                            break;
                                        }
                                    }
                                }
                                //If not found in LGL or UGL then add it to MGL and exit loop
                                if (!found_in_LGL && !found_in_UGL)
                                {
                                    // The new signature starts with the resolved executable and
                                    // REGISTRY as its detecting method. The rest comes from the
                                    // matched master signature, from a previous local entry with
                                    // the same executable, or from defaults, in that order.
                                    GameSignature newSig = new GameSignature();
                                    newSig.LaunchExe = exePath;
                                    newSig.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
                                    if (currentSignature != null)
                                    {
                                        newSig.CopySignature(currentSignature);
                                        if (currentSignature.SourceEx == GameSignature.GameSourceEx.STEAM
                                            && currentSignature.DefaultSteamID != null)
                                        {
                                            newSig.LaunchUrl = "steam://rungameid/" + currentSignature.DefaultSteamID;
                                        }
                                        else
                                        {
                                            newSig.LaunchUrl = currentSignature.LaunchUrl;
                                        }

                                        // LaunchHelper holds '|'-separated paths. A part is kept
                                        // as is if the file exists; otherwise it is passed with
                                        // the new LaunchExe to AdjustLaunchHelper and kept, in
                                        // adjusted form, only when that call returns true. For
                                        // example, "A.exe|B.exe" where only A.exe exists and B.exe
                                        // cannot be adjusted becomes "A.exe".
                                        if (!string.IsNullOrEmpty(currentSignature.LaunchHelper))
                                        {
                                            GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper = " + currentSignature.LaunchHelper, LogLevel.LOG_INFO);
                                            // Adjust signature LaunchHelper
                                            char[] separator = new char[1] { '|' };
                                            string[] components = currentSignature.LaunchHelper.Split(separator);
                                            string launchHelper = string.Empty;
                                            foreach (string component in components)
                                            {
                                                if (File.Exists(component))
                                                {
                                                    // A separator is added only before the second and
                                                    // later kept parts, so the result never starts with
                                                    // '|'.
                                                    if (launchHelper != string.Empty)
                                                    {
                                                        launchHelper += "|";
                                                    }
                                                    launchHelper += component;
                                                }
                                                else
                                                {
                                                    string adjustedHelper = component;
                                                    if (AdjustLaunchHelper(ref adjustedHelper, newSig.LaunchExe, false))
                                                    {
                                                        if (launchHelper != string.Empty)
                                                        {
                                                            launchHelper += "|";
                                                        }
                                                        launchHelper += adjustedHelper;
                                                    }
                                                }
                                            }
                                            // If no part survives, LaunchHelper becomes an empty
                                            // string, and the icon step below then skips launch
                                            // helpers.
                                            newSig.LaunchHelper = launchHelper;
                                        }
                                        else
                                        {
                                            GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper is empty", LogLevel.LOG_INFO);
                                        }
                                        newSig.LaunchUrl = currentSignature.LaunchUrl;
                                        newSig.LaunchHelperExcludables = currentSignature.LaunchHelperExcludables;
                                    }
                                    else
                                    {
                                        // Without a matched master signature, data from a previous
                                        // LGL entry with the same executable keeps its EntryGUID
                                        // stable across scans. Only when there is no such entry
                                        // are a new GUID and default values created.
                                        GameSignature previousSignature = GetPreviousSignature(PreviousLGL, exePath);
                                        if (previousSignature != null)
                                        {
                                            // Maintain EntryGUID and other signature data from previous signature
                                            newSig.CopySignature(previousSignature);
                                        }
                                        else
                                        {
                                            // Default stuff
                                            newSig.EntryGUID = Guid.NewGuid();
                                            // The display name is derived from newSig itself,
                                            // whose LaunchExe and new EntryGUID are already set at
                                            // this point.
                                            newSig.DisplayName = GS_GetCorrectDisplayName(newSig);
                                            newSig.OverlayEnabled = true;
                                            // The overlay is allowed but off by default. The
                                            // settings step below turns this into ATT_IsOverlayON
                                            // = false when a new settings node is created.
                                            newSig.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                                            newSig.Source = GameSignature.GameSource.DIRECT;
                                            newSig.SourceEx = GameSignature.GameSourceEx.BATTLENET;
                                        }
                                    }

                                    // gInfo identifies the game for the lookup of its last
                                    // interaction time in PreviousLGL.
                                    GameInfo gInfo = new GameInfo();
                                    gInfo.INFO_DisplayName = newSig.DisplayName;
                                    gInfo.INFO_EntryGUID = newSig.EntryGUID;
                                    gInfo.INFO_LaunchExe = newSig.LaunchExe;
                                    gInfo.INFO_GameID = newSig.GameID;

                                    // new DateTime() equals DateTime.MinValue. When the lookup
                                    // returns that value, the game is treated as never used and
                                    // gets CurrentDateTime instead.
                                    DateTime empty = new DateTime();
                                    DateTime LastTime = new DateTime();
                                    LastTime = GS_GET_InteractTimeEx(PreviousLGL, gInfo);
                                    if (LastTime == empty)
                                    {
                                        newSig.LastInteractTime = CurrentDateTime;
                                    }
                                    else
                                    {
                                        newSig.LastInteractTime = LastTime;
                                    }

                                    if (!String.IsNullOrEmpty(newSig.LaunchExe))
                                    {
                                        // Called only with a non-empty LaunchExe.
                                        UpdateDefaultFolderExe(newSig.LaunchExe, newSig);
                                    }

                                    // An icon is extracted only when DisplayIconPath is empty or
                                    // points to a missing file, so an icon kept from a copied
                                    // signature is reused.
                                    if (string.IsNullOrEmpty(newSig.DisplayIconPath) || !File.Exists(newSig.DisplayIconPath))
                                    {
                                        //Attempt to extract exe icon as DisplayIconPath
                                        try
                                        {
                                            // Icon sources are tried in order: existing launch
                                            // helpers not listed in LaunchHelperExcludables, then
                                            // LaunchExe. The first source that yields an existing
                                            // icon file wins, and any exception abandons icon
                                            // extraction for this game only.
                                            List<string> icoSourceList = new List<string>();
                                            /// Priority 1 - Launch helpers if any
                                            if (!string.IsNullOrEmpty(newSig.LaunchHelper))
                                            {
                                                var allLaunchHelpers = GetComponents(newSig.LaunchHelper);
                                                // Exclusions are compared ignoring case under the
                                                // current culture, so an excludable written in
                                                // different case still removes that helper.
                                                var excludedHelpers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                                                if (!string.IsNullOrEmpty(newSig.LaunchHelperExcludables))
                                                {
                                                    var launchHelperExcludables = GetComponents(newSig.LaunchHelperExcludables);
                                                    foreach (var excludedHelper in launchHelperExcludables)
                                                    {
                                                        if (!string.IsNullOrEmpty(excludedHelper))
                                                        {
                                                            excludedHelpers.Add(excludedHelper);
                                                        }
                                                    }
                                                }
                                                foreach (var launchHelper in allLaunchHelpers)
                                                {
                                                    if (excludedHelpers.Contains(launchHelper))
                                                        continue;
                                                    if (File.Exists(launchHelper))
                                                    {
                                                        icoSourceList.Add(launchHelper);
                                                    }
                                                }
                                            }
                                            /// Priority 2 - Launch EXE
                                            if (!string.IsNullOrEmpty(newSig.LaunchExe) && File.Exists(newSig.LaunchExe))
                                            {
                                                icoSourceList.Add(newSig.LaunchExe);
                                            }

                                            // From all found components which exists, pick up the first one for icon
                                            foreach (var icoSource in icoSourceList)
                                            {
                                                // The EntryGUID string is passed with the source
                                                // file. Success is judged only by whether the
                                                // returned path exists.
                                                var iconPath = ExtractIconFromExe(icoSource, newSig.EntryGUID.ToString());
                                                if (File.Exists(iconPath))
                                                {
                                                    newSig.DisplayIconPath = iconPath;
                                                    break;
                                                }
                                            }

                                            if (!File.Exists(newSig.DisplayIconPath))
                                            {
                                                GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.LOG_INFO);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.LOG_INFO);
                                        }
                                    }//ATTEMPT TO EXTRACT ICON

                                    // Create User Game Settings node in the File if needed
                                    GameInfo gameInfo = new GameInfo();
                                    // These identifying fields are used to look up any settings
                                    // already stored for this game and userID.
                                    gameInfo.INFO_DisplayName = newSig.DisplayName;
                                    gameInfo.INFO_EntryGUID = newSig.EntryGUID;
                                    gameInfo.INFO_GameID = newSig.GameID;
                                    gameInfo.INFO_LaunchExe = newSig.LaunchExe;

                                    GameSettings gameSettings = new GameSettings();
                                    gameSettings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
                                    if (gameSettings != null)
                                    {
                                        // Maintain the correct EntryGUID just in case it's different from node that was pull out from xml file
                                        // This is to handle a corner case that was found in CTS test where the file has multiple nodes for one game
                                        newSig.EntryGUID = gameSettings.INFO_EntryGUID;
                                    }
                                    else
                                    {
                                        // No settings exist yet for userID, so they are created
                                        // from the signature's HW boost and overlay flags and
                                        // gameSettingsChanged is raised.
                                        GameSettings userGS = new GameSettings();
                                        userGS.ATT_IsHWBoostON = newSig.HWBoostEnabled;
                                        userGS.ATT_IsOverlayON = newSig.OverlayEnabled;
                                        // When the overlay is enabled, ATT_IsOverlayON follows
                                        // OverlayDefault: FALSE gives false and any other value
                                        // gives true. When the overlay is disabled it stays false.
                                        // A default-created signature (enabled, default FALSE)
                                        // therefore ends up with false.
                                        if (newSig.OverlayEnabled)
                                        {
                                            if (newSig.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                                            {
                                                userGS.ATT_IsOverlayON = false;
                                            }
                                            else
                                            {
                                                userGS.ATT_IsOverlayON = true;
                                            }
                                        }

                                        userGS.INFO_DisplayName = newSig.DisplayName;
                                        userGS.INFO_EntryGUID = newSig.EntryGUID;
                                        userGS.INFO_GameID = newSig.GameID;
                                        userGS.INFO_LaunchExe = newSig.LaunchExe;

                                        // The flag is set only on this path; finding existing
                                        // settings leaves gameSettingsChanged as the caller passed
                                        // it.
                                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, userGS, false, userID);
                                        gameSettingsChanged = true;
                                    }


                                    // Once added here, later BattleNet entries in the same scan
                                    // that resolve to the same executable or GUID count as already
                                    // in the LGL.
                                    _LocalGameList.Add(newSig);

                                    // The notification is raised after the game is in
                                    // _LocalGameList, with the new signature as the sender.
                                    if (GS_GameFoundNotify != null)
                                    {
                                        GS_LogMessage("GS_Scanner", "Game Found Notification (BattleNet): " + newSig.DisplayName, LogLevel.LOG_INFO);
                                        GS_GameFoundNotify(newSig, EventArgs.Empty);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        GS_LogMessage("GS_Scanner", String.Format("Failed to extract launch path from BattleNetData: {0}", ex.Message), LogLevel.LOG_INFO);
                    }

                }

            }
        }

        /// <summary>
        /// Returns the full path of the Windows executable for a Steam app ID. It returns null when
        /// the ID is empty, no Steam install folder exists, app info or Windows launch data is
        /// missing, no library folder holds the file, or an exception occurs.
        /// </summary>
        private string GetLaunchExeFromSteamID(string steamID)
        {
            if (String.IsNullOrEmpty(steamID))
                return null;

            string SteamInstallPath_local = string.Empty;
            string SteamInstallPath_global = string.Empty;
            string SteamInstallPath = string.Empty;

            // Registry.GetValue returns the given default when the value is missing and null when
            // the key is missing, so both results are checked. The machine-wide InstallPath is
            // preferred over the per-user SteamPath.
            SteamInstallPath_global = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath", "Value_Not_Found");
            SteamInstallPath_local = (string)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath", "Value_Not_Found");

            if (SteamInstallPath_global != "Value_Not_Found" && (SteamInstallPath_global != null))
            {
                SteamInstallPath = SteamInstallPath_global;
            }
            else if (SteamInstallPath_local != "Value_Not_Found" && (SteamInstallPath_local != null))
            {
                SteamInstallPath = SteamInstallPath_local;
            }

            // The client is created before the folder check but is initialized only when the
            // install folder exists.
            ISteamCmdProcessor steamCmdClient = new SteamCmdProcessor(new SteamDataToJsonConvertSerializer(), new JsonSerializer(), _logger);
            if (String.IsNullOrEmpty(SteamInstallPath) == false && Directory.Exists(SteamInstallPath))
            {
                steamCmdClient.Initialize(false);
            }
            else
            {
                GS_LogMessage("GetLaunchExeFromSteamID", "Steam Path is invalid.", LogLevel.LOG_INFO);
                return null;
            }

            // App info is read in up to three steps. First it is read directly. If absent, the
            // data is requested, the client closed and the info read again. If still absent, the
            // client is initialized with true, the data requested, the client closed and the info
            // read a third time.
            try
            {
                SteamAppInfo appInfo = steamCmdClient.GetAppInfo(steamID, true);
                if (appInfo == null)
                {
                    steamCmdClient.GetAppInfoData(steamID, true);
                }
                // Close is called here whether or not the first read succeeded.
                steamCmdClient.Close();

                if (appInfo == null)
                {
                    appInfo = steamCmdClient.GetAppInfo(steamID, true);
                }
                if (appInfo == null)
                {
                    steamCmdClient.Initialize(true);
                    steamCmdClient.GetAppInfoData(steamID, true);
                    steamCmdClient.Close();

                    appInfo = steamCmdClient.GetAppInfo(steamID, true);
                }

                if (appInfo != null)
                {
                    SteamAppInfoLaunchData launchData = appInfo.GetLaunchData("windows"); // launch data for windows platform only
                    if (launchData == null)
                    {
                        return null;
                    }
                    // Search folders are the main library folder plus "common", then each
                    // additional library folder plus steamapps\common. An error while building the
                    // list empties it, and the method then returns null through the search loop
                    // below.
                    var steamLibraryFolders = GetLibraryFolders(SteamInstallPath);
                    List<string> libraryCommonFolders = new List<string>();
                    try
                    {
                        if (!string.IsNullOrEmpty(steamLibraryFolders.MainLibraryFolder))
                        {
                            libraryCommonFolders.Add(Path.Combine(steamLibraryFolders.MainLibraryFolder, "common"));
                        }
                        foreach (string folder in steamLibraryFolders.GetLibraryFolders1To7())
                        {
                            // A bad folder entry is logged and skipped without dropping the
                            // others.
                            try
                            {
                                var libraryCommonFolder = Path.Combine(folder, "steamapps", "common");
                                if (!string.IsNullOrEmpty(libraryCommonFolder))
                                {
                                    libraryCommonFolders.Add(libraryCommonFolder);
                                }
                            }
                            catch (Exception ex)
                            {
                                GS_LogMessage(
                                    "GetLaunchExeFromSteamID",
                                    string.Format("Error adding one of library folders: {0} - {1}", folder, ex.Message),
                                    LogLevel.LOG_INFO);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        GS_LogMessage(
                                    "GetLaunchExeFromSteamID",
                                    string.Format("Error generating list of library folders: {0}", ex.Message),
                                    LogLevel.LOG_INFO);
                        libraryCommonFolders = new List<string>();
                    }


                    // The first folder where folder\InstallDir\Executable exists wins. For
                    // example, D:\Lib\steamapps\common with InstallDir Game and executable
                    // bin\game.exe gives D:\Lib\steamapps\common\Game\bin\game.exe.
                    string foundExePath = null;
                    foreach (var commonLibraryFolder in libraryCommonFolders)
                    {
                        var candidate = Path.Combine(commonLibraryFolder, appInfo.Config.InstallDir, launchData.Executable);
                        if (File.Exists(candidate))
                        {
                            foundExePath = candidate;
                            break;
                        }
                    }
                    // Only a found path is normalized. An exception here is caught below, which
                    // closes the client and returns null.
                    if (!string.IsNullOrEmpty(foundExePath))
                        foundExePath = Path.GetFullPath(new Uri(foundExePath).LocalPath);
                    GS_LogMessage("GetLaunchExeFromSteamID", string.Format("exePath = {0}", foundExePath), LogLevel.LOG_INFO);
                    return foundExePath;
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup closes the client and returns null.
                GS_LogMessage("GetLaunchExeFromSteamID", String.Format("Exception in GetLaunchExeFromSteamID {0}", ex.Message), LogLevel.LOG_INFO);
                steamCmdClient.Close();
                return null;
            }
        }

        /// <summary>
        /// Overload without a user ID. Passing null makes the worker handle every user in
        /// perUserSpecs.
        /// </summary>
        private static void LauncherStartedNotify(Guid gameGuid, IntPtr exePathPtr, int exePathLength)
        {
            LauncherStartedNotify(gameGuid, exePathPtr, exePathLength, null);
        }

        /// <summary>
        /// Decodes the launcher path, finds or adds the signature with gameGuid for each relevant
        /// user, and raises GS_LauncherStartNotify once. Exceptions are logged and not rethrown.
        /// </summary>
        private static void LauncherStartedNotify(Guid gameGuid, IntPtr exePathPtr, int exePathLength, string userID)
        {
            try
            {
                // exePathLength is a byte count, not a character count, and the bytes are decoded
                // as UTF-8. A length of zero gives an empty path, which
                // GS_AddDetectedGameWithGameGuid rejects; a negative length throws and is caught
                // below.
                byte[] exePathBytes = new byte[exePathLength];
                Marshal.Copy(exePathPtr, exePathBytes, 0, exePathLength);
                string exePath = Encoding.UTF8.GetString(exePathBytes, 0, exePathLength);

                GS_LogMessage("LauncherStartedNotify", String.Format("LOL Launcher Started: {0}, {1}", exePath, gameGuid), LogLevel.LOG_INFO);

                // Handle for the specified user only, if user ID is provided from native media , else for all
                GameSignature sig = null;
                GameSignature sigToSignal = null;
                // With no user ID, every key in perUserSpecs is handled in turn. A game unknown to
                // a user is added for that user, and a known auto-detected game goes through
                // GS_UpdateBlacklist.
                if (userID == null)
                {
                    var keys = perUserSpecs.Keys;
                    foreach (var key in keys)
                    {
                        GS_LogMessage("LauncherStartedNotify", String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", key, exePath), LogLevel.LOG_INFO);
                        sig = GS_GetGameSignatureWithGuid(gameGuid, key);
                        if (sig == null)
                        {
                            GS_LogMessage("LauncherStartedNotify", "PM detected new game from launcher exe " + exePath, LogLevel.LOG_INFO);
                            sig = GS_AddDetectedGameWithGameGuid(exePath, gameGuid, key);
                        }
                        else
                        {
                            if (sig.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                            {
                                GS_UpdateBlacklist(sig, key);
                            }
                        }
                        // sigToSignal keeps the last non-null result. With several users, the
                        // event therefore carries the signature from the last key in the loop that
                        // had one.
                        if (sig != null)
                        {
                            sigToSignal = sig;
                        }
                    }
                }
                else
                {
                    GS_LogMessage("LauncherStartedNotify", String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", userID, exePath), LogLevel.LOG_INFO);
                    sig = GS_GetGameSignatureWithGuid(gameGuid, userID);
                    if (sig == null)
                    {
                        GS_LogMessage("LauncherStartedNotify", "PM detected new game" + exePath, LogLevel.LOG_INFO);
                        sig = GS_AddDetectedGameWithGameGuid(exePath, gameGuid, userID);
                    }
                    else
                    {
                        if (sig.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                        {
                            GS_UpdateBlacklist(sig, userID);
                        }
                    }
                    if (sig != null)
                    {
                        sigToSignal = sig;
                    }
                }

                // The event fires only if a signature was found and the event has a subscriber;
                // otherwise only a log line is written.
                if (sigToSignal != null && launcherStartHandler != null)
                {
                    GS_LogMessage("LauncherStartedNotify", "Signaling game launcher started: " + sigToSignal.DisplayName, LogLevel.LOG_INFO);
                    GameSignatureWithPath sigWithPath = new GameSignatureWithPath();
                    sigWithPath.signature = sigToSignal;
                    sigWithPath.path = exePath;
                    launcherStartHandler(sigWithPath, EventArgs.Empty);
                }
                else
                {
                    GS_LogMessage("LauncherStartedNotify", String.Format("No game signature found for path {0}", exePath), LogLevel.LOG_INFO);
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("LauncherStartedNotify", String.Format("exception: {0}", ex), LogLevel.LOG_INFO);
            }
        }

        /// <summary>
        /// Overload without a user ID. Passing null makes the worker handle every user in
        /// perUserSpecs.
        /// </summary>
        private static void LauncherStoppedNotify(Guid gameGuid, IntPtr exePathPtr, int exePathLength)
        {
            LauncherStoppedNotify(gameGuid, exePathPtr, exePathLength, null);
        }

        /// <summary>
        /// This mirrors LauncherStartedNotify. It also adds unknown games, but it raises the stop
        /// event GS_LauncherStopNotify.
        /// </summary>
        private static void LauncherStoppedNotify(Guid gameGuid, IntPtr exePathPtr, int exePathLength, string userID)
        {
            try
            {
                // The path is read the same way as in the start handler: exePathLength UTF-8 bytes
                // copied from unmanaged memory.
                byte[] exePathBytes = new byte[exePathLength];
                Marshal.Copy(exePathPtr, exePathBytes, 0, exePathLength);
                string exePath = Encoding.UTF8.GetString(exePathBytes, 0, exePathLength);

                GS_LogMessage("LauncherStoppedNotify", String.Format("LOL Launcher Started: {0}, {1}", exePath, gameGuid), LogLevel.LOG_INFO);


                // Handle for the specified user only, if user ID is provided from native media , else for all
                GameSignature sig = null;
                GameSignature sigToSignal = null;
                // Per-user handling matches the start handler. With no user ID each perUserSpecs
                // key is processed, and the last non-null signature is the one signalled.
                if (userID == null)
                {
                    var keys = perUserSpecs.Keys;
                    foreach (var key in keys)
                    {
                        GS_LogMessage("LauncherStoppedNotify", String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", key, exePath), LogLevel.LOG_INFO);
                        sig = GS_GetGameSignatureWithGuid(gameGuid, key);
                        if (sig == null)
                        {
                            GS_LogMessage("LauncherStoppedNotify", "PM detected new game from launcher exe " + exePath, LogLevel.LOG_INFO);
                            sig = GS_AddDetectedGameWithGameGuid(exePath, gameGuid, key);
                        }
                        else
                        {
                            if (sig.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                            {
                                GS_UpdateBlacklist(sig, key);
                            }
                        }
                        if (sig != null)
                        {
                            sigToSignal = sig;
                        }
                    }
                }
                else
                {
                    GS_LogMessage("LauncherStoppedNotify", String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", userID, exePath), LogLevel.LOG_INFO);
                    sig = GS_GetGameSignatureWithGuid(gameGuid, userID);
                    if (sig == null)
                    {
                        GS_LogMessage("LauncherStoppedNotify", "PM detected new game" + exePath, LogLevel.LOG_INFO);
                        sig = GS_AddDetectedGameWithGameGuid(exePath, gameGuid, userID);
                    }
                    else
                    {
                        if (sig.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                        {
                            GS_UpdateBlacklist(sig, userID);
                        }
                    }
                    if (sig != null)
                    {
                        sigToSignal = sig;
                    }
                }

                // Fires launcherStopHandler only when a signature was found and the event has a
                // subscriber.
                if (sigToSignal != null && launcherStopHandler != null)
                {
                    GS_LogMessage("LauncherStoppedNotify", "Signaling game launcher started: " + sigToSignal.DisplayName, LogLevel.LOG_INFO);
                    GameSignatureWithPath sigWithPath = new GameSignatureWithPath();
                    sigWithPath.signature = sigToSignal;
                    sigWithPath.path = exePath;
                    launcherStopHandler(sigWithPath, EventArgs.Empty);
                }
                else
                {
                    GS_LogMessage("LauncherStoppedNotify", String.Format("No game signature found for path {0}", exePath), LogLevel.LOG_INFO);
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("LauncherStoppedNotify", String.Format("exception: {0}", ex), LogLevel.LOG_INFO);
            }
        }


        /// <summary>
        /// Finds entries with gameGuid in the game list stored on disk and completes the first
        /// qualifying one from the launcher path exePath. It ensures per-user settings, appends the
        /// entry to the user's list, stores that list and returns the entry. Returns null when
        /// exePath is empty or missing, when no list is stored, or when no entry with that GUID
        /// qualifies.
        /// </summary>
        public static GameSignature GS_AddDetectedGameWithGameGuid(string exePath, Guid gameGuid, string userID)
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName,
                String.Format("+ (userID = [{0}])", (userID == null) ? "<none provided>" : userID), LogLevel.LOG_INFO);

            DateTime CurrentDate = DateTime.Now; //Grab the current time for the last interacted time


            // The stored list is read fresh from this path on each call; the read is done under
            // storageLock.
            String userGameListPath = GSUtilsObj.ExpandPath(MGL_DEFAULT_PATH);

            GameSignature gs_to_ret = new GameSignature();

            GameSignatureList currentUGL = null; // user game list

            // The new entry goes into the user's in-memory list; if none exists, an empty
            // GameSignatureList is used instead.
            GameSignatureList signaturesToSave = GetPerUserGameList(userID);
            if (signaturesToSave == null)
                signaturesToSave = new GameSignatureList();

            lock (storageLock)
            {
                currentUGL = (GameSignatureList)GSUtilsObj.DeserializeObject(userGameListPath, typeof(GameSignatureList));
            }

            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "Passed in exePath = |" + exePath + "|", LogLevel.LOG_INFO);

            // Null, empty or missing paths return null before anything is changed.
            if (exePath == null || exePath == string.Empty || !File.Exists(exePath))
            {
                GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "Invalid exePath", LogLevel.LOG_INFO);
                return null;
            }

            char[] charsToTrim = { '\\', '?' };
            // Leading '\' and '?' are trimmed from a native long-path prefix, so "\\?\C:\x.exe"
            // becomes "C:\x.exe"; a network path keeps its leading "\\". This happens only after
            // the File.Exists check above.
            if (exePath.StartsWith(@"\\?\"))
                exePath = exePath.TrimStart(charsToTrim);
            string exePathUpperCase = exePath.ToUpper();
            string fileName = Path.GetFileName(exePathUpperCase);

            if (currentUGL != null && currentUGL.SignatureList != null)
            {

                int count = 0;
                // Entries are copied into a separate list, and that copy is what the loop runs
                // over.
                List<GameSignature> signatures = new List<GameSignature>(currentUGL.SignatureList.Count);

                signatures.AddRange(currentUGL.SignatureList);

                foreach (GameSignature element in signatures)
                {
                    if (element.EntryGUID == gameGuid)
                    {

                        GameSignature new_sig = new GameSignature();
                        // new_sig ends up referring to the same object as element, so the changes
                        // below are made on the entry from the deserialized list.
                        new_sig = element;

                        // The game executable is resolved relative to the launcher's folder. For
                        // example, launcher C:\Games\X\launch.exe with DefaultExe bin\x.exe gives
                        // C:\Games\X\bin\x.exe.
                        string parentDirectory = Path.GetDirectoryName(exePath);
                        new_sig.LaunchExe = GetLaunchExeFromLaunchHelper(parentDirectory, element);

                        // The resolved executable must exist and the entry must not be IGNORED.
                        // The first entry meeting both conditions returns; a failing entry only
                        // logs the reason and the search goes on to the next entry with the same
                        // GUID.
                        if (File.Exists(new_sig.LaunchExe) && (new_sig.BlackListOption
                            != GameSignature.BlacklistOptions.IGNORED))
                        {
                            new_sig.DetectingMethod = GameSignature.DetectMethod.EXE_PATH_AUTODETECT;
                            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "Add and Save " + new_sig.LaunchExe, LogLevel.LOG_INFO);
                            GS_LogMessage("GS_AddDetecGS_AddDetectedGameWithGameGuidtedGameEx: ", "LGL Path =  " + localGameListSpec.FolderName, LogLevel.LOG_INFO);
                            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "UGL Path =  " + userGameListSpec.FolderName, LogLevel.LOG_INFO);
                            UpdateDefaultFolderExe(new_sig.LaunchExe, new_sig);

                            // The launcher path itself is kept as the launch helper, while
                            // LaunchExe holds the game executable resolved from it.
                            new_sig.LaunchHelper = exePath;
                            if (!string.IsNullOrEmpty(element.DefaultSteamID)
                                && element.SourceEx == GameSignature.GameSourceEx.STEAM)
                            {
                                new_sig.LaunchUrl = "steam://rungameid/" + element.DefaultSteamID;
                            }
                            else
                            {
                                new_sig.LaunchUrl = element.LaunchUrl;
                            }

                            new_sig.LastInteractTime = CurrentDate;

                            new_sig.LaunchHelperExcludables = element.LaunchHelperExcludables;

                            // The icon is extracted from LaunchExe before it may be replaced by
                            // the suggested executable below.
                            string iconPath = ExtractIconFromExe(new_sig.LaunchExe, new_sig.EntryGUID.ToString());
                            if (File.Exists(iconPath))
                            {
                                new_sig.DisplayIconPath = iconPath;
                            }
                            else
                            {
                                GS_LogMessage("GS_AddDetectedGameWithGameGuid", "No Icon is created", LogLevel.LOG_INFO);
                            }

                            // GS_GetCorrectExe may suggest another executable. It replaces
                            // LaunchExe only when both are non-empty and differ case-sensitively,
                            // and the settings lookup below uses the replaced value.
                            string SuggestedExe = GS_GetCorrectExe(new_sig);
                            if (!string.IsNullOrEmpty(SuggestedExe) && !string.IsNullOrEmpty(new_sig.LaunchExe) && new_sig.LaunchExe != SuggestedExe)
                            {
                                GS_LogMessage("GS_AddDetectedGameWithGameGuid", "Current exe: " + new_sig.LaunchExe + " | Suggested exe: " + SuggestedExe, LogLevel.LOG_INFO);
                                new_sig.LaunchExe = SuggestedExe;
                            }

                            // Create user game settings params if needed
                            GameInfo gInfo = new GameInfo();
                            gInfo.INFO_DisplayName = new_sig.DisplayName;
                            gInfo.INFO_EntryGUID = new_sig.EntryGUID;
                            gInfo.INFO_GameID = new_sig.GameID;
                            gInfo.INFO_LaunchExe = new_sig.LaunchExe;

                            GameSettings gs = new GameSettings();
                            gs = GS_SETTINGS_GetGameSettings(gInfo, userID);
                            if (gs != null)
                            {
                                // Maintain the correct EntryGUID just in case it's different from node that was pull out from xml file
                                // This is to handle a corner case that was found in CTS test where the file has multiple nodes for one game
                                new_sig.EntryGUID = gs.INFO_EntryGUID;
                            }
                            else
                            {
                                GameSettings userGS = new GameSettings();
                                userGS.ATT_IsHWBoostON = new_sig.HWBoostEnabled;
                                userGS.ATT_IsOverlayON = new_sig.OverlayEnabled;
                                // A new settings node gets the overlay on only when OverlayEnabled
                                // is true and OverlayDefault is not FALSE. For example, enabled
                                // with default FALSE gives off.
                                if (new_sig.OverlayEnabled && new_sig.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                                {
                                    userGS.ATT_IsOverlayON = false;
                                }
                                userGS.INFO_DisplayName = new_sig.DisplayName;
                                userGS.INFO_EntryGUID = new_sig.EntryGUID;
                                userGS.INFO_GameID = new_sig.GameID;
                                userGS.INFO_LaunchExe = new_sig.LaunchExe;

                                GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, userGS, true, userID);
                            }

                            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "Adding game to UGL " + new_sig.LaunchExe, LogLevel.LOG_INFO);
                            // The entry is appended to the user's list, which is then stored back
                            // and announced through Handle_UserGameListXMLUpdatedNotify.
                            signaturesToSave.SignatureList.Add(new_sig);
                            SetPerUserGameList(userID, signaturesToSave);

                            Handle_UserGameListXMLUpdatedNotify(signaturesToSave, userID);

                            GS_LogMessage(methodName, "- (return: [true])", LogLevel.LOG_INFO);
                            gs_to_ret = new_sig;
                            return gs_to_ret;
                        }

                        if (element.BlackListOption == GameSignature.BlacklistOptions.IGNORED)
                        {
                            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "<Blacklisted> " + new_sig.LaunchExe, LogLevel.LOG_INFO);
                        }
                        else if (!File.Exists(new_sig.LaunchExe))
                        {
                            GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "Game Found but path is invalid " + new_sig.LaunchExe, LogLevel.LOG_INFO);
                        }

                    }

                }
                GS_LogMessage("GS_AddDetectedGameWithGameGuid: ", "searched through " + count + " signatures", LogLevel.LOG_INFO);


            }

            GS_LogMessage(methodName, "- (return: [false])", LogLevel.LOG_INFO);
            return null;
        }

        /// <summary>
        /// Builds the path of a game executable inside launchHelperFolder. Two hard-coded
        /// EntryGUIDs use fixed layouts, and every other signature uses DefaultExe relative to the
        /// folder. Returns null only for the first GUID, when its latest release folder does not
        /// exist.
        /// </summary>
        private static string GetLaunchExeFromLaunchHelper(string launchHelperFolder, GameSignature gs)
        {
            Guid lolGuid = new Guid("28BA5B27-1D1A-41F7-B532-019EC04B78BC");
            Guid lolTourneyGuid = new Guid("CD2DDE1D-F0E1-406C-B4ED-EA11EEB10203");
            if (gs.EntryGUID == lolGuid)
            {
                // For lolGuid the executable sits under the folder that GetLatestFolder picks
                // inside releases, then under deploy.
                String releaseFolderPath = Path.Combine(launchHelperFolder, "RADS\\solutions\\lol_game_client_sln\\releases");
                String latestReleasePath = GetLatestFolder(releaseFolderPath);
                if (Directory.Exists(latestReleasePath))
                {
                    return Path.Combine(latestReleasePath, "deploy\\League of Legends.exe");
                }
            }
            else if (gs.EntryGUID == lolTourneyGuid)
            {
                // A fixed relative location, returned without an existence check; the caller tests
                // File.Exists.
                return Path.Combine(launchHelperFolder, "GameData\\Apps\\LoL\\Game\\League of Legends.exe");
            }
            else
            {
                // A rooted DefaultExe is returned unchanged by Path.Combine.
                return Path.Combine(launchHelperFolder, gs.DefaultExe);
            }
            return null;
        }
    }
}
