/*
 * Finds games on the machine and works out which ones are running. It has three parts. The first
 * repairs League of Legends launch paths so they point at the newest release folder. The second
 * reads Uplay install folders from the registry, builds a signature for each single-executable
 * game that is not yet known, saves default settings for it and adds it to `_LocalGameList`. The
 * third gets running process paths from WMI, mapping `javaw.exe` to a Minecraft path, then matches
 * each path against the local, user and master game lists in that order. The async entry point
 * runs that scan on its own thread, reports through `getCurGameInfoDelegate` and uses
 * `getGameInProgress` to refuse overlapping scans.
 */
#region Using Directives

using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using Ixtelin;
using Ixtelin.Storage;
using System.Collections.Generic;

using Ixtelin.GameScanner;
using System.Management;

#endregion

namespace Ixtelin.GameScanner
{
    #region GameScannerLib

    public partial class GameScannerLib
    {
        /// <summary>
        /// For the League of Legends launcher signature, points LaunchExe at
        /// deploy\League of Legends.exe inside the most recently created folder of
        /// RADS\solutions\lol_game_client_sln\releases, if that file exists.
        /// </summary>
        private void AdjustRiotGameLOLLaunchExe(ref GameSignature sig)
        {
            //this is a workaround for patching
            bool isLOL = false;

            // A null signature or an empty `LaunchExe` leaves the signature untouched, and nothing
            // is logged for either case.
            if (sig == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(sig.LaunchExe))
            {
                return;
            }

            // Only the file name is compared below, so the launcher can sit in any folder.
            string fn = Path.GetFileName(sig.LaunchExe);
            string lolID = "28BA5B27-1D1A-41F7-B532-019EC04B78BC";

            // `Guid.ToString()` gives the hyphenated form without braces, and ignoreCase is true,
            // so the upper-case literal matches the lower-case text that `ToString` produces.
            if (string.Compare(sig.EntryGUID.ToString(), lolID, true) == 0)
            {
                // Either of the two launcher file names qualifies, compared without regard to
                // case.
                if (string.Compare(fn, "lol.launcher.exe", true) == 0 ||
                    string.Compare(fn, "lol.launcher.admin.exe", true) == 0)
                {
                    isLOL = true;
                }
            }

            //has to meet both conditions, LoL id and launcher executable
            if (!isLOL)
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("Not a Riot game LOL {0}", sig.EntryGUID), LogLevel.LOG_INFO);
                return;
            }

            string LoLDir;

            //get the dir of riot installation
            try
            {
                // A path that `GetDirectoryName` rejects becomes an empty string. The empty-check
                // that follows then logs and returns instead of letting the exception escape.
                LoLDir = Path.GetDirectoryName(sig.LaunchExe);
            }
            catch (Exception)
            {

                LoLDir = string.Empty;
            }

            // `GetDirectoryName` also returns null for a root path, and that case ends here too.
            if (string.IsNullOrEmpty(LoLDir))
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("baseDir is empty"), LogLevel.LOG_INFO);
                return;
            }

            // The release folders are expected directly under the launcher's folder. A missing
            // tree leaves `LaunchExe` unchanged.
            string rootDir = Path.Combine(LoLDir, @"RADS\solutions\lol_game_client_sln\releases");

            if (!Directory.Exists(rootDir))
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("{0} not exists",rootDir), LogLevel.LOG_INFO);
                return;               
            }

            // `GetDirectories` returns full paths, so the chosen entry can be combined with the
            // deploy subpath directly.
            string[] subdir = Directory.GetDirectories(rootDir);
            if (subdir.Length == 0)
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("\\RADS\\solutions\\lol_game_client_sln\\releases empty subdir"), LogLevel.LOG_INFO);
                return;
            }

            // Picks the folder with the latest creation time. The comparison is strict, so on a
            // tie the folder listed first keeps the win. Example: creation times 10:00, 12:00 and
            // 12:00 select the first 12:00 folder in enumeration order.
            DateTime time = Directory.GetCreationTime(subdir[0]);
            string lastestdir = subdir[0];

            if (subdir.Length > 1)
            {
                for (int j = 1; j < subdir.Length; j++)
                {
                    DateTime jTime = Directory.GetCreationTime(subdir[j]);

                    if (jTime > time)
                    {
                        time = jTime;
                        lastestdir = subdir[j];
                    }
                }
            }

            // The executable must exist inside the chosen release. If it does not, the old
            // `LaunchExe` is kept, even when an older release might contain one.
            string lolPath = Path.Combine(lastestdir, @"deploy\League of Legends.exe");

            if (!File.Exists(lolPath))
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("lolPath {0} not exist", lolPath), LogLevel.LOG_INFO);
                return;
            }
            else
            {
                GS_LogMessage("AdjustRiotGameLOLLaunchExe", string.Format("Reset the LaunchExe = {0}", lolPath), LogLevel.LOG_INFO);
                // The signature is mutated in place, and this is the only change the method makes
                // to it.
                sig.LaunchExe = lolPath;
            }

            return;
        }

        /// <summary>
        /// Returns the tail of an existing file path, made of the last three folders and the file
        /// name, with a leading backslash. Example: "C:\Games\Foo\bin\x64\game.exe" gives
        /// "\Foo\bin\x64\game.exe". Paths with fewer separators keep everything from the earliest
        /// separator found. A missing or empty path gives an empty string.
        /// </summary>
        private static string ExtractDefaultFolderExeFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            if (!File.Exists(path))
            {
                return string.Empty;
            }

            string defaultFolderExe = string.Empty;
            string fullpath = path;
            int offset1 = -1, offset2 = -1, offset3 = -1, offset4 = -1;

            // Each offset is the separator just before the previous one. When a search finds
            // nothing, it stays -1 and the later searches are skipped.
            offset1 = fullpath.LastIndexOf("\\");
            if (offset1 != -1)
            {
                offset2 = fullpath.LastIndexOf("\\", offset1 - 1);
            }

            if (offset2 != -1)
            {
                offset3 = fullpath.LastIndexOf("\\", offset2 - 1);
            }

            if (offset3 != -1)
            {
                offset4 = fullpath.LastIndexOf("\\", offset3 - 1);
            }

            // The deepest separator found wins, and `Remove(0, offset)` keeps that separator as
            // the first character of the result.
            if (offset4 != -1)
            {
                defaultFolderExe = path.Remove(0, offset4);
            }
            else if (offset3 != -1)
            {
                defaultFolderExe = path.Remove(0, offset3);
            }
            else if (offset2 != -1)
            {
                defaultFolderExe = path.Remove(0, offset2);
            }
            else if (offset1 != -1)
            {
                defaultFolderExe = path.Remove(0, offset1);
            }
            else
            {
                // With no backslash at all, only the file name is returned.
                defaultFolderExe = Path.GetFileName(path); ;
            }

            return defaultFolderExe;
        }

        /// <summary>
        /// Get the full 'to be updated with latest' LoL full path. Returns NULL in case of any issues.
        /// Passed in full path is validated
        /// Derives the LoL parent directory path. Goes up 3 levels (based on existing LoL setup)
        /// For e.g., D:\Riot Games\League of Legends\RADS\solutions\lol_game_client_sln\releases\0.0.1.80\deploy\League of Legends.exe will have release folder - D:\Riot Games\League of Legends\RADS\solutions\lol_game_client_sln\releases\.
        /// On this parent directory derived, it gets all the subdirectories, enumerates and determines the lastest release based on creation time and gets the latest [deploy\League of Legends.exe]
        /// returns if there no issues, if there is an issue, just returns NULL
        /// </summary>
        /// <param name="oldLoLPath"></param>
        private static string GetUpdatedLOLFullPath(string oldLoLPath)
        {
            if (String.IsNullOrEmpty(oldLoLPath))
            {
                return null;
            }

            try
            {
                int index = oldLoLPath.Length - 1;
                int levelCount = 0;
                // `index > 0` means character 0 is never examined. A path with fewer than three
                // backslashes after its first character ends with `levelCount` below 3 and returns
                // null.
                while (index > 0 && levelCount != 3)
                {
                    if (oldLoLPath[index] == '\\')
                    {
                        levelCount++;

                        if (levelCount == 3)
                        {
                            break;
                        }
                    }
                    index--;
                }
                if (levelCount != 3)
                {
                    return null;
                }

                string currDir = oldLoLPath.Substring(0, index);

                if (!Directory.Exists(currDir))
                {
                    return null;
                }

                // The newest-release choice below works the same way as in
                // `AdjustRiotGameLOLLaunchExe`: latest creation time wins, and the earlier-listed
                // folder wins a tie.
                string[] subdir = Directory.GetDirectories(currDir);
                if (subdir.Length == 0)
                {
                    GS_LogMessage("GetUpdatedLOLFullPath", string.Format("\\RADS\\solutions\\lol_game_client_sln\\releases empty subdir"), LogLevel.LOG_INFO);
                    return null;
                }

                DateTime time = Directory.GetCreationTime(subdir[0]);
                string lastestdir = subdir[0];

                if (subdir.Length > 1)
                {
                    for (int j = 1; j < subdir.Length; j++)
                    {
                        DateTime jTime = Directory.GetCreationTime(subdir[j]);

                        if (jTime > time)
                        {
                            time = jTime;
                            lastestdir = subdir[j];
                        }
                    }
                }

                string lolPath = Path.Combine(lastestdir, @"deploy\League of Legends.exe");

                // A release without `deploy\League of Legends.exe` yields null rather than falling
                // back to an older release.
                if (!File.Exists(lolPath))
                {
                    GS_LogMessage("GetUpdatedLOLFullPath", string.Format("lolPath {0} not exist", lolPath), LogLevel.LOG_INFO);
                    return null;
                }
                else
                {
                    GS_LogMessage("GetUpdatedLOLFullPath", string.Format("new lol path = {0}", lolPath), LogLevel.LOG_INFO);
                    return lolPath;
                }
            }
            catch (Exception e)
            {
                GS_LogMessage("GetUpdatedLOLFullPath", string.Format("exception = {0}", e), LogLevel.LOG_INFO);
                return null;
            }
        }

        /// <summary>
        /// Replaces the exe file name in LaunchExe with DefaultExe64 (64-bit OS) or DefaultExe32 (32-bit OS)
        /// when that file exists in the same folder as the current LaunchExe.
        /// </summary>
        /// <param name="gs">GS of a game</param>
        private static void UpdateLaunchExeFilename(GameSignature gs)
        {
            // Nothing changes unless the current `LaunchExe` exists on disk. The replacement
            // executable is looked for beside it.
            if (String.IsNullOrEmpty(gs.LaunchExe) || !File.Exists(gs.LaunchExe))
            {
                return;
            }

            string exeInLaunchExe = String.Empty;
            string launchExeFolder = String.Empty;

            // A path these calls reject ends the method with the signature unchanged.
            try
            {
                exeInLaunchExe = Path.GetFileName(gs.LaunchExe);

                launchExeFolder = Path.GetDirectoryName(gs.LaunchExe);
            }
            catch (Exception e)
            {
                //nothing to change
                return;
            }

            // The choice depends on the operating system's bitness, not the bitness of this
            // process. Example: `LaunchExe` "C:\G\game.exe" with `DefaultExe64` "game64.exe" on a
            // 64-bit OS sets `LaunchExe` to "C:\G\game64.exe", but only if that file exists.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!string.IsNullOrEmpty(gs.DefaultExe64))
                {
                    if (String.Compare(gs.DefaultExe64, exeInLaunchExe, true) == 0)
                    {
                        //nothing to change further
                        return;
                    }

                    //continue with checking default folder
                    exeInLaunchExe = gs.DefaultExe64;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(gs.DefaultExe32))
                {
                    if (String.Compare(gs.DefaultExe32, exeInLaunchExe, true) == 0)
                    {
                        //nothing to change further
                        return;
                    }

                    //continue with checking default folder
                    exeInLaunchExe = gs.DefaultExe32;
                }
            }

            // If the default name for this bitness is empty, `exeInLaunchExe` still holds the
            // current name. The combined path then re-creates the existing file and `LaunchExe` is
            // reassigned to an equivalent path.
            string combine = Path.Combine(launchExeFolder, exeInLaunchExe);
            if (File.Exists(combine))
            {
                gs.LaunchExe = combine;
                return;
            }            
        }

        /// <summary>
        /// Reads the installation folders of Uplay games from the 32-bit registry view.
        /// </summary>
        private static List<string> GetUplayGamesInstallationFolders()
        {
            // The list is never null. On a missing key or a failure, the caller gets an empty list
            // or the entries collected before the failure.
            List<string> uplayGameInstallationFolders = new List<string>();

            string uplayKeyPath = "SOFTWARE\\Ubisoft\\Launcher\\installs\\";

            // `Registry32` reads the 32-bit view, which on 64-bit Windows is the WOW6432Node
            // branch. The using declarations dispose both keys when the try block ends.
            try
            {
                using RegistryKey key32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                using RegistryKey uplayKeys = key32.OpenSubKey(uplayKeyPath);

                // A machine without the Uplay installs key yields an empty list without logging.
                if(null != uplayKeys)
                {
                    string[] subUplayKeys = uplayKeys.GetSubKeyNames();

                    string uplayDir;

                    RegistryKey subKey;

                    foreach (string subUplayKey in subUplayKeys)
                    {
                        //The install directory registry key is in: SOFTWARE\\Ubisoft\\Launcher\\installs\1790\InstallDir
                        //[REG_SZ][C:/Program Files (x86)/Ubisoft/Ubisoft Game Launcher/games/Ghost Recon Phantoms] 

                        subKey = key32.OpenSubKey(uplayKeyPath + subUplayKey);

                        if (null != subKey)
                        {
                            // A subkey without InstallDir adds nothing to the list, because
                            // callers index into each entry.
                            uplayDir = subKey.GetValue("InstallDir", string.Empty).ToString();
                            subKey.Close();

                            if (!string.IsNullOrEmpty(uplayDir))
                            {
                                uplayGameInstallationFolders.Add(uplayDir);
                            }

                            // The value is logged even when empty, so skipped subkeys still show
                            // up in the log.
                            GS_LogMessage("GetUplayGamesInstallationFolders", uplayDir, LogLevel.LOG_INFO);
                        }                       
                    }
                }
            }
            catch(Exception e)
            {
                // The exception is swallowed, and folders already added are still returned.
                GS_LogMessage("GetUplayGamesInstallationFolders", "Exception: " + e.ToString(), LogLevel.LOG_INFO);
            }

            return uplayGameInstallationFolders;
        }

        /// <summary>
        /// Adds the Uplay games found in the Uplay installation folders that are neither in LGL nor in UGL,
        /// creating their game settings when none exist yet.
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="currentUGL"></param>
        /// <param name="PreviousLGL"></param>
        /// <param name="CurrentDateTime"></param>
        /// <param name="gameSettingsChanged"></param>
        private void HandleDetectUplayGames(
                string userID, 
                GameSignatureList currentUGL, 
                List<GameSignature> PreviousLGL, 
                DateTime CurrentDateTime,
                ref bool gameSettingsChanged)
        {
            try
            {
                // The helper never returns null, so only the count needs checking.
                List<string> uplayInstallationDirs = GetUplayGamesInstallationFolders();

                if(uplayInstallationDirs.Count == 0)
                {
                    return;
                }

                foreach (string dir in uplayInstallationDirs)
                {
                    // Registry values can use forward slashes. The path is normalised and
                    // lower-cased first, so Uplay entries installed inside a Steam library are
                    // skipped in either form.
                    if (dir.Replace('/', '\\').ToLower().IndexOf("\\steamapps\\common\\") >= 0)
                    {
                        //this is a steam game
                        continue;
                    }

                    // Empty values were filtered out by `GetUplayGamesInstallationFolders`, so
                    // indexing the last character is in range. The trailing backslash is required
                    // by the name extraction further down, which starts just before it.
                    string rootDir = (dir.Replace('/', '\\'));

                    if (rootDir[rootDir.Length - 1] != '\\')
                    {
                        rootDir = rootDir + "\\";
                    }

                    // A `bin` subfolder is preferred when it exists. Otherwise the install root
                    // itself is searched.
                    string exeFolder = Path.Combine(rootDir,"bin");

                    if (!Directory.Exists(exeFolder))
                    {
                        exeFolder = rootDir;
                    }

                    // Only the top level of the folder is searched, and exactly one executable is
                    // required. Zero executables skips silently; several are logged and skipped.
                    // If the root folder itself is missing, `GetFiles` throws, and the outer catch
                    // ends processing of all remaining folders.
                    string[] exes = Directory.GetFiles(exeFolder, "*.exe");
                    if (exes.Length != 1)
                    {
                        if (exes.Length > 1)
                        {
                            GS_LogMessage("HandleDetectUplayGames", string.Format("There are more than one exeutablle in {0}, ignore this folder",exeFolder), LogLevel.LOG_INFO);
                        }
                        continue;
                    }

                    //no ways valide to match official GUID, can't be super sure game strtup exe is hardcoded,
                    //as result,enduser and ESS will see dups uplay game detection?..

                    string launcExe = exes[0];

                    GS_LogMessage("HandleDetectUplayGames", string.Format("Found uplay game exe {0}",launcExe), LogLevel.LOG_INFO);

                    bool foundInLGL = false;
                    bool foundInUGL = false;

                    // Paths are compared case-insensitively by upper-casing both sides.
                    // `_LocalGameList` grows inside this loop, so a second registry entry pointing
                    // at the same folder is found here and not added twice.
                    if(_LocalGameList.Count > 0)
                    {
                        foreach(GameSignature gs in _LocalGameList)
                        {
                            if(!String.IsNullOrEmpty(gs.LaunchExe) && gs.LaunchExe.ToUpper() == launcExe.ToUpper())
                            {
                                GS_LogMessage("HandleDetectUplayGames", string.Format("Found uplay game in LGL {0}", launcExe), LogLevel.LOG_INFO);
                                foundInLGL = true;
                                break;
                            }
                        }
                    }

                    // A null user list or signature list counts as "not found" rather than
                    // failing.
                    if(currentUGL != null && currentUGL.SignatureList != null)
                    {
                        foreach(GameSignature gs in currentUGL.SignatureList)
                        {
                            if(!String.IsNullOrEmpty(gs.LaunchExe) && gs.LaunchExe.ToUpper() == launcExe.ToUpper())
                            {
                                GS_LogMessage("HandleDetectUplayGames", string.Format("Found uplay game in UGL {0}", launcExe), LogLevel.LOG_INFO);
                                foundInUGL = true;
                                break;
                            }
                        }
                    }

                   // Only games absent from both lists get a new signature. Known ones are left
                   // exactly as stored.
                   if(!foundInLGL && !foundInUGL)
                    {

                        GameSignature gsUplay = new GameSignature();

                        gsUplay.LaunchExe = launcExe;
                        gsUplay.DetectingMethod = GameSignature.DetectMethod.EXE_PATH;

                        // Reusing the GUID from the previous local list keeps the same identity
                        // for a game across scans. A fresh GUID is made only when no previous
                        // signature has this exe.
                        GameSignature previousSig = GetPreviousSignature(PreviousLGL, launcExe);
                        Guid entryGuid;

                        if (previousSig != null)
                        {
                            //update the GS with guid from previous GS installation.[game launch shortcut]                                                                
                            entryGuid = previousSig.EntryGUID;
                        }
                        else
                        {
                            entryGuid = Guid.NewGuid();
                        }

                        gsUplay.EntryGUID = entryGuid;

                        // Extracts the last folder name of `rootDir`. The walk starts before the
                        // trailing backslash and counts characters back to the previous one, then
                        // `index++` moves onto the first character of the name. Example:
                        // "C:\...\games\Ghost Recon Phantoms\" gives count 20 and the name "Ghost
                        // Recon Phantoms", so `DisplayName` becomes "Ghost Recon Phantoms
                        // (uplay)".
                        int index = rootDir.Length - 2;
                        int count = 0;
                        for (; rootDir[index] != '\\' && index > 0; index--)
                        {
                            count++;
                        }
                        if (rootDir[index] == '\\')
                        {
                            index++;
                        }

                        gsUplay.DisplayName = rootDir.Substring(index, count) + " (uplay)";

                        // Overlay is allowed, but its default is FALSE. The settings written
                        // further down therefore store overlay as off for games added here.
                        gsUplay.OverlayEnabled = true;
                        gsUplay.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;

                        gsUplay.Source = GameSignature.GameSource.DIRECT;

                        gsUplay.SourceEx = GameSignature.GameSourceEx.UPLAY;

                        // The default folder is the folder where the single executable was found,
                        // either `bin` or the root.
                        gsUplay.DefaultFolder = exeFolder;
                        gsUplay.DefaultExe = Path.GetFileName(launcExe);

                        // The GUI can move EXE to the top and set default folder/EXE here
                        // DefaultExe[32/64] is overwritten before updating LGL in the next step.
                        UpdateDefaultFolderExe(launcExe, gsUplay);

                        // update timestamp
                        GameInfo gi = new GameInfo();
                        // These four fields identify the game when its last interaction time is
                        // looked up in the previous local list.
                        gi.INFO_DisplayName = gsUplay.DisplayName;
                        gi.INFO_EntryGUID = gsUplay.EntryGUID;
                        gi.INFO_LaunchExe = gsUplay.LaunchExe;
                        gi.INFO_GameID = gsUplay.GameID;

                        DateTime defaultTime = new DateTime();
                        DateTime lastInteractTime = GS_GET_InteractTimeEx(PreviousLGL, gi);
                        // `new DateTime()` equals `DateTime.MinValue`, which serves as the "no
                        // previous record" value. In that case the scan time is used, so a newly
                        // found game is stamped with this scan's time.
                        if (lastInteractTime == defaultTime)
                        {
                            // not found, use current scan time
                            gsUplay.LastInteractTime = CurrentDateTime;
                        }
                        else
                        {
                            gsUplay.LastInteractTime = lastInteractTime;
                        }

                        // extract icon for standard games
                        string tmpIconPath = ExtractIconFromExe(launcExe, gsUplay.EntryGUID.ToString());
                        // The icon path is set only when extraction produced an existing file.
                        // Otherwise `DisplayIconPath` keeps its default.
                        if (File.Exists(tmpIconPath))
                        {
                            gsUplay.DisplayIconPath = tmpIconPath;
                        }                     

                        // Built separately from `gi` with the same four fields, and used to look
                        // up stored settings for this user.
                        GameInfo gameInfo = new GameInfo();
                        gameInfo.INFO_DisplayName = gsUplay.DisplayName;
                        gameInfo.INFO_EntryGUID = gsUplay.EntryGUID;
                        gameInfo.INFO_GameID = gsUplay.GameID;
                        gameInfo.INFO_LaunchExe = gsUplay.LaunchExe;

                        GameSettings gameSettings = new GameSettings();
                        // The freshly constructed `GameSettings` is discarded. Only the lookup
                        // result matters, and null means this user has no stored entry.
                        gameSettings = GS_SETTINGS_GetGameSettings(gameInfo, userID);

                        // When settings already exist, their stored GUID replaces the one chosen
                        // above. This keeps the signature aligned with the settings entry.
                        if (gameSettings != null)
                        {
                            // update GS guid				
                            gsUplay.EntryGUID = gameSettings.INFO_EntryGUID;
                        }
                        else
                        {
                            // no existing game settings entry, save the setting from the GS to prefs                
                            GameSettings newGameSettings = new GameSettings();
                            newGameSettings.ATT_IsHWBoostON = gsUplay.HWBoostEnabled;
                            newGameSettings.ATT_IsOverlayON = gsUplay.OverlayEnabled;
                            // For games added here, `OverlayEnabled` is true and `OverlayDefault`
                            // is FALSE. This branch therefore ends with `ATT_IsOverlayON` false,
                            // whatever was copied just before.
                            if (gsUplay.OverlayEnabled)
                            {
                                if (gsUplay.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                                {
                                    newGameSettings.ATT_IsOverlayON = false;
                                }
                                else
                                {
                                    newGameSettings.ATT_IsOverlayON = true;
                                }
                            }
                            newGameSettings.INFO_DisplayName = gsUplay.DisplayName;
                            newGameSettings.INFO_EntryGUID = gsUplay.EntryGUID;
                            newGameSettings.INFO_GameID = gsUplay.GameID;
                            newGameSettings.INFO_LaunchExe = gsUplay.LaunchExe;

                            // The new settings are saved for all attributes. The ref flag tells
                            // the caller that settings were written during this pass.
                            GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newGameSettings, false, userID);
                            gameSettingsChanged = true;
                        }

                        // Added to the in-memory local list only after settings are resolved, so
                        // the signature carries its final GUID.
                        _LocalGameList.Add(gsUplay);

                        // send out signal if there is a new game found
                        if (GS_GameFoundNotify != null)
                        {
                            // The notification is raised on the scanning thread, with the new
                            // signature as sender.
                            GS_LogMessage("HandleDetectUplayGames", "Game Found Notification (uplay): " + gsUplay.DisplayName, LogLevel.LOG_INFO);
                            GS_GameFoundNotify(gsUplay, EventArgs.Empty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole pass. Games already added to `_LocalGameList` and
                // settings already saved stay in place.
                GS_LogMessage("HandleDetectUplayGames", "Exception: " + e.ToString(), LogLevel.LOG_INFO);
            }
        }

        /// <summary>
        /// used by smart injector overlay injection during GW launch case;
        /// 
        /// extended from HandleDetectUplayGames to handle realtime action
        /// 
        /// </summary>
        /// <param name="signature"></param>
        private void HandleAddUplayGame(GameSignature signature)
        {
            // The registry is read again on every call, because nothing from
            // `HandleDetectUplayGames` is cached.
            List<string> uplayInstallationDirs = GetUplayGamesInstallationFolders();

            if (uplayInstallationDirs.Count == 0)
            {
                return;
            }

            string exePath = null;
            // With an empty `LaunchExe`, `exePath` stays null, no folder can match and the
            // signature is left unchanged.
            if(!string.IsNullOrEmpty(signature.LaunchExe))
            {
                exePath = signature.LaunchExe.ToLower();
            }

            foreach (string dir in uplayInstallationDirs)
            {
                // Steam-hosted entries are excluded here exactly as in `HandleDetectUplayGames`.
                if (dir.Replace('/', '\\').ToLower().IndexOf("\\steamapps\\common\\") >= 0)
                {
                    //this is a steam game
                    continue;
                }

                string rootDir = (dir.Replace('/', '\\'));

                if (rootDir[rootDir.Length - 1] != '\\')
                {
                    rootDir = rootDir + "\\";
                }

                // The lower-cased root keeps its trailing backslash. "...\Game\" therefore does
                // not match an exe under "...\Game2\". The match is a substring test, not a prefix
                // test, and if several roots match, the last one sets the display name.
                if(!string.IsNullOrEmpty(exePath) && exePath.IndexOf(rootDir.ToLower()) >= 0)
                {
                    GS_LogMessage("HandleAddUplayGame", string.Format("{0} is a uplay game", exePath), LogLevel.LOG_INFO);
                    
                    // Same folder-name extraction as in `HandleDetectUplayGames`. Only
                    // `DisplayName`, `Source` and `SourceEx` are changed; GUID, `LaunchExe` and
                    // settings are left alone.
                    int index = rootDir.Length - 2;
                    int count = 0;
                    for (; rootDir[index] != '\\' && index > 0; index--)
                    {
                        count++;
                    }
                    if (rootDir[index] == '\\')
                    {
                        index++;
                    }

                    signature.DisplayName = rootDir.Substring(index, count) + " (uplay)";
                    signature.Source = GameSignature.GameSource.DIRECT;
                    signature.SourceEx = GameSignature.GameSourceEx.UPLAY;
                }
            }
        }


        /// <summary>
        /// Lock-free subscribe: Combine builds a new delegate from the snapshot, and
        /// CompareExchange stores it only if getCurGameInfoDelegate still holds that snapshot. Otherwise the loop
        /// retries with the newer value, so two concurrent subscribers cannot overwrite each other.
        /// </summary>
        public event GetCurrentRunningGameCompleteDelegate GS_GetCurrentRunningGameComplete
        {
            add
            {
                GetCurrentRunningGameCompleteDelegate current = getCurGameInfoDelegate;
                GetCurrentRunningGameCompleteDelegate previous;
                do
                {
                    previous = current;
                    GetCurrentRunningGameCompleteDelegate combined = (GetCurrentRunningGameCompleteDelegate)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref getCurGameInfoDelegate, combined, previous);
                } while (current != previous);
            }
            remove
            {
                // Mirrors `add` using `Delegate.Remove`. Removing the last handler stores null.
                // Removing a handler that was never added leaves the value unchanged, and the loop
                // exits on the first pass.
                GetCurrentRunningGameCompleteDelegate current = getCurGameInfoDelegate;
                GetCurrentRunningGameCompleteDelegate previous;
                do
                {
                    previous = current;
                    GetCurrentRunningGameCompleteDelegate reduced = (GetCurrentRunningGameCompleteDelegate)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref getCurGameInfoDelegate, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Runs on the caller's thread and can take a while, since it queries WMI and loads three
        /// game lists. The result is never null.
        /// </summary>
        public List<GameSignature> GS_GetCurrentRunningGames(string userID)
        {
            List<GameSignature> results = new List<GameSignature>();

            // There is no de-duplication. Two processes that match the same signature add it to
            // the results twice.
            List<string> processPaths = GetProcessPathByWmi();

            GetCurrentRunningGamesInternal(processPaths, ref results, userID);

            return results;
        }

        public GameScannerErrorCode GS_GetCurrentRunningGamesAsync(string userID)
        {
            string mn = System.Reflection.MethodBase.GetCurrentMethod().Name;

            GS_LogMessage(mn, "+ start GetCurrentRunningGamesAsync", LogLevel.LOG_INFO);

            // A scan still running makes this call return `GS_GETGAME_IN_PROGRESS` without
            // starting anything.
            if (getGameInProgress)
            {
                return GameScannerErrorCode.GS_GETGAME_IN_PROGRESS;
            }
            // Set before the thread starts, so a second call made meanwhile is refused too.
            getGameInProgress = true;

            // The thread is not marked as background, so a scan in progress keeps the process
            // alive until it finishes.
            Thread t = new Thread(
                delegate()
                {
                    getGameInProgress = true;

                    List<GameSignature> results = null;

                    try
                    {
                        results = GS_GetCurrentRunningGames(userID);
                    }
                    catch (Exception ex)
                    {
                        // On failure the callback still receives a list, empty, so handlers never
                        // see null.
                        results = new List<GameSignature>();
                        GS_LogMessage(mn, string.Format("Exception in calling GS_GetCurrentRunningGames {0}", ex), LogLevel.LOG_INFO);
                    }
                    finally
                    {
                        GS_LogMessage(mn, string.Format("GS_GetCurrentRunningGames is compeletd with {0} games", results.Count), LogLevel.LOG_INFO);
                        // Handlers run on this worker thread, and UI callers must marshal back
                        // themselves. The flag is cleared only after they return, so a handler
                        // that starts a new async scan gets `GS_GETGAME_IN_PROGRESS`.
                        getCurGameInfoDelegate?.Invoke(results);
                        getGameInProgress = false;
                    }
                }
            );
            t.Start();

            GS_LogMessage(mn, "+ end GetCurrentRunningGamesAsync", LogLevel.LOG_INFO);

            // Success means the worker was started. Results arrive later through
            // `GS_GetCurrentRunningGameComplete`.
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// Uses the first module of each process as its path. Processes whose module list cannot be
        /// read, such as those denied to this account, are skipped.
        /// </summary>
        private List<string> GetProcessPathByModule()
        {
            List<string> processPaths = new List<string>();

            Process[] processList = Process.GetProcesses();

            ProcessModuleCollection moduleCollection = null;

            foreach (Process p in processList)
            {
                moduleCollection = null;
                try
                {
                    moduleCollection = p.Modules;
                }
                catch (Exception ex)
                {
                    moduleCollection = null;
                }

                if (moduleCollection != null)
                {
                    // `Modules[0]` is the process's main executable module.
                    string processPath = moduleCollection[0].FileName;
                    processPaths.Add(processPath);
                }
            }

            return processPaths;
        }

        /// <summary>
        /// Extract exe running path from Win32_Process as well as Minecraft for now.
        /// We have a new Minecraft way and old Minecraft way.
        /// Old Minecarft way is minecraft.exe executable, the new one is MinecraftLauncher.exe that launchs up javaw.exe as game.
        /// </summary>
        /// <returns></returns>
        private List<string> GetProcessPathByWmi()
        {
            string mn = System.Reflection.MethodBase.GetCurrentMethod().Name;

            List<string> processPaths = new List<string>();

            // May be null when the drive's Users folder cannot be listed.
            // `IsPathInMinecraftUserFolder` treats null as "no match".
            List<string> possibleUsers = GetPossibleMinecraftUserFolders(userRoamingFolder);

            try
            {
                using ManagementClass managementClass = new ManagementClass("Win32_Process");
                using ManagementObjectCollection managementObjects = managementClass.GetInstances();
                foreach (ManagementObject managementObject in managementObjects)
                {
                    string pExecutablePath = managementObject["ExecutablePath"] as string;
                    string pCommandLine = managementObject["CommandLine"] as string;
                    // Processes whose `ExecutablePath` WMI does not report are left out entirely.
                    if (!String.IsNullOrEmpty(pExecutablePath))
                    {
                        string processPath = pExecutablePath;

                        if (!string.IsNullOrEmpty(pCommandLine))
                        {
                            string fn = Path.GetFileName(pExecutablePath);
                            // Only `javaw.exe` with a command line is remapped. Any other process
                            // is recorded under its own executable path.
                            if (string.Compare(fn, "javaw.exe", true) == 0)
                            {
                                GS_LogMessage(mn, string.Format("javaw path = {0}, pCommandLine = [{1}]", pExecutablePath, pCommandLine), LogLevel.LOG_INFO);
                                // The older Minecraft launch passes minecraft.exe to `-jar`, and
                                // the quoted path is taken from the lower-cased command line. If
                                // that extraction fails, null is added to the list, and the local
                                // and user list matching returns false for it.
                                if (pCommandLine.ToLower().IndexOf("\\minecraft.exe") != -1)
                                {
                                    processPath = GetMinecraftExePath(pCommandLine.ToLower());
                                    GS_LogMessage(mn, string.Format("Minecraft exe = {0}", processPath), LogLevel.LOG_INFO);
                                }
                                else if (IsPathInMinecraftUserFolder(pCommandLine.ToLower(), possibleUsers))
                                {
                                    processPath = GetMinecraftLauncherPath();
                                    if (string.IsNullOrEmpty(processPath))
                                    {
                                        // Without an installed launcher, this fixed text stands
                                        // for the running game.
                                        // `GetCurrentRunningGamesFromLGLOrUGL` matches it against
                                        // signatures whose `LaunchExe` contains it.
                                        processPath = @"\minecraft.exe";
                                        GS_LogMessage(mn, string.Format("New Minecraft.exe running."), LogLevel.LOG_INFO);
                                    }
                                    else
                                    {
                                        GS_LogMessage(mn, string.Format("Minecraft launcher = {0}", processPath), LogLevel.LOG_INFO);
                                    }
                                }
                            }
                        }

                        processPaths.Add(processPath);
                    }
                    // Each WMI object is disposed once its two properties have been read.
                    managementObject.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is logged, and the paths gathered before it are still returned.
                GS_LogMessage("GetProcessPathByWmi: ", string.Format("Exception = {0}", ex), LogLevel.LOG_INFO);
            }

            return processPaths;
        }

        /// <summary>
        /// Takes the drive from the first two characters of the roaming folder, for example "C:"
        /// from "C:\Users\x\AppData\Roaming". It then looks for "AppData\Roaming\.minecraft" under
        /// every folder in that drive's Users directory. It returns null when there is nothing to
        /// scan, and an empty list when no user has the folder.
        /// </summary>
        private List<string> GetPossibleMinecraftUserFolders(string userRoamingFolder)
        {
            if (String.IsNullOrEmpty(userRoamingFolder))
            {
                return null;
            }
            string possibleUsersFolder = String.Format(@"{0}\Users", userRoamingFolder.Substring(0, 2));
            if (!Directory.Exists(possibleUsersFolder))
            {
                return null;
            }
            string[] dirs = Directory.GetDirectories(possibleUsersFolder);
            if (dirs == null || dirs.Length == 0)
            {
                return null;
            }

            List<string> minecraftFolders = new List<string>();
            foreach (string dir in dirs)
            {
                string a = Path.Combine(dir, @"AppData", @"Roaming", @".minecraft");
                if (Directory.Exists(a))
                {
                    minecraftFolders.Add(a);
                }
            }

            return minecraftFolders;
        }

        /// <summary>
        /// Expects the command line already lower-cased. The folders are lower-cased here, and any
        /// occurrence anywhere in the line counts as a match.
        /// </summary>
        private bool IsPathInMinecraftUserFolder(string commandLine, List<string> minecraftFolders)
        {
            if (String.IsNullOrEmpty(commandLine) || minecraftFolders == null)
            {
                return false;
            }

            foreach (string folder in minecraftFolders)
            {
                if (commandLine.IndexOf(folder.ToLower()) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the quoted path that follows "-jar" in a javaw.exe command line.
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns></returns>
        private string GetMinecraftExePath(string commandLine)
        {
            string mn = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(mn, string.Format("commandLine = {0}", commandLine), LogLevel.LOG_INFO);

            if (String.IsNullOrEmpty(commandLine))
            {
                return null;
            }

            // Takes the first occurrence of "-jar". The path must be quoted, and the first quote
            // after "-jar" opens it. Example: `-jar "c:\mc\minecraft.exe" --x` returns
            // `c:\mc\minecraft.exe`. With no quote, or no closing quote, the result is null.
            int index = commandLine.IndexOf("-jar");
            if (index == -1)
            {
                return null;
            }

            while (index <= commandLine.Length - 1 && commandLine[index] != '"')
            {
                index++;
            }

            // Running off the end while looking for the opening quote means there is no quoted
            // argument.
            if (index >= commandLine.Length)
            {
                return null;
            }

            //this is the start for minecraft path
            index++;

            int indexMcBegin = index;

            GS_LogMessage(mn, string.Format("commandLine = {0}, start index = {1}", commandLine, indexMcBegin), LogLevel.LOG_INFO);

            while (index <= commandLine.Length - 1 && commandLine[index] != '"')
            {
                index++;
            }

            GS_LogMessage(mn, string.Format("commandLine = {0}, end index = {1}", commandLine, index), LogLevel.LOG_INFO);

            // An opening quote without a matching closing quote also yields null.
            if (index >= commandLine.Length)
            {
                return null;
            }

            return commandLine.Substring(indexMcBegin, index - indexMcBegin);
        }

        private string GetMinecraftLauncherPath()
        {
            // Returns null when the key or value is missing. Unlike the Uplay lookup, no registry
            // view is forced, so this process's bitness decides which view is read.
            string installDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Mojang\Minecraft", @"InstallDirNew", null);
            if (string.IsNullOrEmpty(installDir))
            {
                return null;
            }
            string launcherPath = Path.Combine(installDir, @"MinecraftLauncher.exe");
            // The launcher counts only if `MinecraftLauncher.exe` exists in the stored folder.
            if (!File.Exists(launcherPath))
            {
                return null;
            }

            return launcherPath;
        }

        private void GetCurrentRunningGamesInternal(List<string> processPaths, ref List<GameSignature> results, string userID)
        {
            // Null or empty input leaves results untouched, and no game list is loaded.
            if (processPaths == null || processPaths.Count == 0)
            {
                return;
            }

            try
            {
                // Each list is loaded once per call and reused for every process path. A null list
                // simply produces no matches.
                GameSignatureList gameSignatureListLGL = LoadGameList(GameListType.LOCAL_LIST, userID);
                GameSignatureList gameSignatureListUGL = LoadGameList(GameListType.USER_LIST, userID);
                GameSignatureList gameSignatureListMGL = LoadGameList(GameListType.MASTER_LIST, userID);

                // Order of priority is local list, then user list, then master list, and the first
                // hit stops the search for that path. An exception stops the whole loop, but
                // results already added through the ref list are kept.
                foreach (string processPath in processPaths)
                {
                    //First, we are deciding whether we have already detected this process path from LGL markup
                    bool foundLGL = GetCurrentRunningGamesFromLGLOrUGL(processPath, ref results, userID, gameSignatureListLGL);
                    if (!foundLGL)
                    {
                        //if still not find result in UGL, we have a chance at MGL
                        bool foundUGL = GetCurrentRunningGamesFromLGLOrUGL(processPath, ref results, userID, gameSignatureListUGL);
                        if (!foundUGL)
                        {
                            if (GetCurrentRunningGamesFromMGL(processPath, ref results, userID, gameSignatureListMGL))
                            {
                                GS_LogMessage("GetCurrentRunningGamesInternal: Game found in MGL", string.Format("path = {0}", processPath), LogLevel.LOG_INFO);
                            }
                        }
                        else
                        {
                            GS_LogMessage("GetCurrentRunningGamesInternal: Game found in UGL", string.Format("path = {0}", processPath), LogLevel.LOG_INFO);
                        }

                    }
                    else
                    {
                        GS_LogMessage("GetCurrentRunningGamesInternal: Game found in LGL", string.Format("path = {0}", processPath), LogLevel.LOG_INFO);
                    }
                }
            }
            catch (Exception e)
            {
                GS_LogMessage("GetCurrentRunningGamesInternal: ", string.Format("Exception = {0}", e), LogLevel.LOG_INFO);
            }
        }

        /// <summary>
        /// Sets the shared static `userGameListSpec.ProjectFolder` before taking the lock.
        /// Concurrent loads for different users therefore write the same field.
        /// </summary>
        private static GameSignatureList LoadGameList(GameListType gameListType, string userID)
        {
            // restore LGL per project folder for the user
            userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
            StorageSpecification perUserSpec = GetPerUserSpec(userID);
            if (perUserSpec == null)
            {
                // no per user spec with value set in the platform, use default value
                perUserSpec = userGameListSpec;
            }

            GameSignatureList currentGameList = null;
            string mid = GSUtilsObj.CreateMID();
            string setupId;

            // `storageLock` serialises the actual loads. Any other list type leaves the result
            // null.
            lock (storageLock)
            {
                if (gameListType == GameListType.LOCAL_LIST)
                {
                    // The local list always uses `localGameListSpec`, whatever per-user spec was
                    // resolved above.
                    perUserSpec = localGameListSpec;
                    // The local and user list ids include the value from `CreateMID`. The master
                    // list is instead deserialised from a file path.
                    setupId = "LocalGameList_" + mid;
                    currentGameList = (GameSignatureList)GameSignatureList.Load(setupId, perUserSpec);
                }
                else if (gameListType == GameListType.USER_LIST)
                {
                    setupId = "UserGameList_" + mid;
                    currentGameList = (GameSignatureList)GameSignatureList.Load(setupId, perUserSpec);
                }
                else if (gameListType == GameListType.MASTER_LIST)
                {
                    setupId = GSUtilsObj.ExpandPath(MGL_DEFAULT_PATH);
                    currentGameList = (GameSignatureList)GSUtilsObj.DeserializeObject(setupId, typeof(GameSignatureList));
                }
            }
            return currentGameList;
        }

        /// <summary>
        /// Perform exact path comparsion to find a match in LGL/UGL.
        /// Standard game and MagicLamp game will have exact path
        /// </summary>
        /// <param name="path"></param>
        /// <param name="result"></param>
        /// <param name="userID"></param>
        /// <param name="gameList"></param>
        private bool GetCurrentRunningGamesFromLGLOrUGL(string path, ref List<GameSignature> result, string userID, GameSignatureList gameList)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Upper-cased once here and reused for all of the case-insensitive comparisons below.
            string upperCasePath = path.ToUpper();

            if (gameList != null && gameList.SignatureList != null)
            {
                foreach (GameSignature gs in gameList.SignatureList)
                {
                    // The two values from these helpers feed the component match and the
                    // default-folder comparisons further down.
                    string defaultFolder = GetDefaultFolder6432(gs);

                    string defaultFolderExe = GetDefaultFolderExe6432(gs);

                    string[] alternativeExe = null;

                    if (!string.IsNullOrEmpty(gs.AlternativeExe))
                    {
                        // `AlternativeExe` is a pipe-separated list of file names. Example:
                        // "launcher.exe|game.exe" becomes two names.
                        char[] delimit = { '|' };
                        alternativeExe = gs.AlternativeExe.Split(delimit);
                    }

                    //this is for LOL
                    string[] actualExe = GetComponents(gs.RunningExe);
                    // A null component array, which happens when the signature has no value for
                    // it, skips this check.
                    if (actualExe != null)
                    {
                        if (IsPathContainsComponents(path, actualExe))
                        {
                            result.Add(gs);
                            return true;
                        }
                    }

                    //this is for yuplay game
                    //here RunningExe does not report correctly.
                    //but EXEPath does have the right info
                    string[] actualExe2 = GetComponents(defaultFolderExe);
                    if (actualExe2 != null)
                    {
                        if (IsPathContainsComponents(path, actualExe2))
                        {
                            result.Add(gs);
                            return true;
                        }
                    }

                    //compare the exe path first
                    if (alternativeExe != null)
                    {
                        try
                        {
                            //get the exe dir
                            string dir = Path.GetDirectoryName(path);
                            // Each alternative name is placed in the running process's own folder,
                            // so only the file name must agree. Example: path "C:\G\bin\game.exe"
                            // with "launcher.exe|game.exe" matches on "C:\G\bin\game.exe".
                            foreach (string e in alternativeExe)
                            {
                                //add the exe name with dir
                                string fullexename = Path.Combine(dir, e);

                                if (upperCasePath.Contains(fullexename.ToUpper()))
                                {
                                    result.Add(gs);
                                    return true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            GS_LogMessage("GetCurrentRunningGamesFromLGL: ", "Getting alternativeExe threw an exception: " + e.Message, LogLevel.LOG_INFO);
                            GS_LogMessage("GetCurrentRunningGamesFromLGL: ", "exePath: " + path, LogLevel.LOG_INFO);
                        }
                    }

                    try
                    {
                        Path.GetDirectoryName(path);
                    }
                    catch (Exception)
                    {
                        string dir = string.Empty;
                    }

                    // The folder is expanded and adjusted before comparing. An empty default
                    // folder skips all three exact-path checks.
                    string tmpDefaultFolder = string.Empty;
                    if (!string.IsNullOrEmpty(defaultFolder))
                    {
                        tmpDefaultFolder = GSUtilsObj.ExpandPath(defaultFolder);
                        tmpDefaultFolder = GetAdjustedVariablePath(tmpDefaultFolder);
                    }

                    string exePath = null;

                    // Exact case-insensitive equality is required here, with `DefaultExe`,
                    // `DefaultExe32` and `DefaultExe64` tried in that order against the same
                    // folder.
                    if (!string.IsNullOrEmpty(gs.DefaultExe) && !string.IsNullOrEmpty(tmpDefaultFolder))
                    {
                        exePath = Path.Combine(tmpDefaultFolder, gs.DefaultExe);
                        if (upperCasePath == exePath.ToUpper())
                        {
                            result.Add(gs);
                            return true;
                        }
                    }

                    if (!string.IsNullOrEmpty(gs.DefaultExe32) && !string.IsNullOrEmpty(tmpDefaultFolder))
                    {
                        exePath = Path.Combine(tmpDefaultFolder, gs.DefaultExe32);
                        if (upperCasePath == exePath.ToUpper())
                        {
                            result.Add(gs);
                            return true;
                        }
                    }

                    if (!string.IsNullOrEmpty(gs.DefaultExe64) && !string.IsNullOrEmpty(tmpDefaultFolder))
                    {
                        exePath = Path.Combine(tmpDefaultFolder, gs.DefaultExe64);
                        if (upperCasePath == exePath.ToUpper())
                        {
                            result.Add(gs);
                            return true;
                        }
                    }

                    // new minecraft game runs javaw.exe. catching it as this minecraftlauncher.exe
                    if (String.Compare(path, @"\minecraft.exe", true) == 0)
                    {
                        if (!string.IsNullOrEmpty(gs.LaunchExe) && gs.LaunchExe.ToLower().Contains(path.ToLower()))
                        {
                            GS_LogMessage("GetCurrentRunningGamesFromLGLOrUGL: ", "Found in new Minecraft.exe game", LogLevel.LOG_INFO);
                            result.Add(gs);
                            return true;
                        }
                    }
                }
            }
            // Reached when the path is empty, the list is null or no signature matched.
            return false;
        }
        #endregion
    }
}
