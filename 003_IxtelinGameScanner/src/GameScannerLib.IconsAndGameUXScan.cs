using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;


namespace Ixtelin.GameScanner
{
    //
    // This is wrapper around Game Scanner object
    //
    public partial class GameScannerLib
    {
        //
        // Method that obtains the Game Icon for all detected games.
        //
        private void ObtainGameIcon(GameSignature gs)
        {
            bool iconExtracted = false;

            // Some games (Runescape, Guild Wars 2) older versions have launch exe as link with icons embedded in it's grandparent directory
            // For Runescape, jagexappletviewer.exe has the icon
            // For Guild Wars 2, gw2.exe has the icon

            if (!string.IsNullOrEmpty(gs.LaunchExe)
                && gs.LaunchExe.EndsWith(@"JagexLauncher.exe", StringComparison.CurrentCultureIgnoreCase))
            {
                // Attempt to extract icon for Runescape
                try
                {
                    // grab root path
                    string gameDir = Path.GetDirectoryName(Path.GetDirectoryName(gs.LaunchExe));
                    // The launcher is assumed to sit two levels below the game root, so the
                    // directory name is taken twice; a null or empty result skips this path and
                    // falls through to the generic extraction below.
                    if (!string.IsNullOrEmpty(gameDir))
                    {
                        string iconExe = Path.Combine(gameDir, "runescape", "jagexappletviewer.png");
                        if (File.Exists(iconExe))
                        {
                            // The string is built by concatenation with a trailing backslash and
                            // then passed through Path.Combine with a single argument, so the
                            // result always ends in a separator and can be joined to a file name
                            // directly.
                            string iconDirectory = Path.Combine(localGameListSpec.FolderName + @"\GameIcons\");

                            // The icon is named after the entry GUID, so each game keeps one icon
                            // file and a rescan of the same entry finds the existing file instead
                            // of writing again.
                            string iconPath = iconDirectory + gs.EntryGUID + ".ico";
                            //
                            // Check if icon directory is present
                            //
                            if (!Directory.Exists(iconDirectory))
                            {
                                Directory.CreateDirectory(iconDirectory);
                            }

                            //
                            // Check if icon is present on the filesystem
                            //
                            if (!File.Exists(iconPath))
                            {
                                // The file is written only when it is absent, so an existing icon
                                // for this entry is reused unchanged. File.OpenWrite does not
                                // truncate, which only matters if this branch is reached with a
                                // file already present.
                                using (FileStream iconFile = File.OpenWrite(iconPath))
                                {
                                    // A PNG is loaded as a bitmap and converted to an icon through
                                    // an HICON, so the saved .ico comes from image data rather
                                    // than from an executable resource. The bitmap and the HICON
                                    // are released once the icon is saved.
                                    using (Bitmap bitmap = (Bitmap)Image.FromFile(iconExe))
                                    {
                                        Icon icon = Icon.FromHandle(bitmap.GetHicon());
                                        icon.Save(iconFile);
                                        ExtractIconFromFile.DestroyIcon(icon.Handle);
                                    }
                                }
                            }

                            // DisplayIconPath and the flag are set only after the file is known to
                            // exist or has just been written; an exception above leaves the flag
                            // false so the generic extraction still runs.
                            gs.DisplayIconPath = iconPath;
                            iconExtracted = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    GS_LogMessage("GS", "Extracting icon for Runescape failed Exception = " + e.ToString());
                }
            }

            // Reached for every game that is not the Jagex launcher, and also for that launcher
            // when its PNG is missing or the conversion failed.
            if (!iconExtracted)
            {

                try
                {

                    // Order of this list is the order icons are tried: the launch exe comes
                    // first, then the helpers that pass the checks, and the first file that yields
                    // an icon wins.
                    List<string> exelist = new List<string>();
                    if (!String.IsNullOrEmpty(gs.LaunchHelper))
                    {
                        // LaunchHelper and LaunchHelperExcludables are both split by
                        // GetComponents, so they are expected in the same list format.
                        string[] helpers = GetComponents(gs.LaunchHelper);
                        // Exclusions compare without regard to case, so a helper listed with
                        // different casing is still skipped.
                        HashSet<string> hashset = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                        if (!string.IsNullOrEmpty(gs.LaunchHelperExcludables))
                        {
                            string[] excludables = GetComponents(gs.LaunchHelperExcludables);
                            foreach (string exelist1 in excludables)
                            {
                                // Empty entries are not added, so a trailing separator in the
                                // exclusion list cannot exclude anything by accident.
                                if (!string.IsNullOrEmpty(exelist1))
                                    hashset.Add(exelist1);
                            }
                        }
                        foreach (string helper in helpers)
                        {
                            if (!hashset.Contains(helper))
                            {
                                // Helpers whose files no longer exist are dropped here, so
                                // ExtractIconFromExe never gets a missing path from this list.
                                if (File.Exists(helper))
                                {
                                    exelist.Add(helper);
                                }
                            }
                        }
                    }

                    // always try to extract icon from game exe first, as helper exe sometimes can be a third party
                    if (!string.IsNullOrEmpty(gs.LaunchExe))
                    {
                        // sometimes the icon may be corrupted, and extractIcon.ExtractIconFromExe might throw an exception
                        // in this case, we just skip that
                        if (File.Exists(gs.LaunchExe))
                        {
                            // Put before the helpers, so it is tried first.
                            exelist.Insert(0, gs.LaunchExe);
                        }
                    }

                    foreach (var exe in exelist)
                    {
                        // Every candidate writes to the same GUID-named file, so a later candidate
                        // can only replace the icon if an earlier one produced no file.
                        string iconPath = ExtractIconFromExe(exe, gs.EntryGUID.ToString());
                        // ExtractIconFromExe always returns the expected path even when nothing
                        // was saved, so existence of the file is the only success test.
                        if (File.Exists(iconPath))
                        {
                            gs.DisplayIconPath = iconPath;
                            break;
                        }
                    }

                    // File.Exists returns false for a null or empty path, so an entry that never
                    // got an icon is logged here without throwing.
                    if (!File.Exists(gs.DisplayIconPath))
                    {
                        GS_LogMessage("ObtainGameIcon", "No Icon is created");
                    }
                }
                catch
                {
                    GS_LogMessage("ObtainGameIcon", "Icon extract failed");
                }
            }
        }

        /// <summary>
        /// UpdateDefaultFolderExe extracts folder.exe from path.
        /// </summary>
        /// <param name="gameExe"></param>
        /// <param name="gs"></param>
        private static void UpdateDefaultFolderExe(string gameExe, GameSignature gs)
        {
            // A null or empty path leaves both DefaultFolderExe fields untouched.
            if (!string.IsNullOrEmpty(gameExe))
            {
                string s = gameExe;
                int i = -1;
                int j = -1;
                int k = -1;
                int m = -1;
                // Finds up to four backslashes from the end so the result keeps at most the last
                // three folders plus the file name, with a leading backslash. Example:
                // C:\Games\Studio\Title\bin\game.exe gives \Studio\Title\bin\game.exe.
                i = s.LastIndexOf(@"\");
                if (i != -1)
                {
                    // The search restarts one character before the previous hit; if a backslash
                    // sits at index 0, i - 1 is -1 and LastIndexOf would throw.
                    j = s.LastIndexOf(@"\", i - 1);
                }
                if (j != -1)
                {
                    k = s.LastIndexOf(@"\", j - 1);
                }
                if (k != -1)
                {
                    m = s.LastIndexOf(@"\", k - 1);
                }

                // The deepest backslash found decides the cut, so shorter paths keep everything
                // from their first backslash on. Example: C:\game.exe gives \game.exe.
                if (m != -1)
                {
                    gs.DefaultFolderExe = gameExe.Remove(0, m);
                }
                else if (k != -1)
                {
                    gs.DefaultFolderExe = gameExe.Remove(0, k);
                }
                else if (j != -1)
                {
                    gs.DefaultFolderExe = gameExe.Remove(0, j);
                }
                else if (i != -1)
                {
                    gs.DefaultFolderExe = gameExe.Remove(0, i);
                }
                else
                {
                    // Only reached when the path has no backslash, so the name is kept as is with
                    // no leading separator.
                    gs.DefaultFolderExe = Path.GetFileName(gameExe);
                }

                //
                // If it's a 32bit PC, just move DefaultFolderExe to DefaultFolderExe32.
                // The reason is that DefaultFolderExe32 is the only thing we use when looking
                // for games on 32-bit system
                //
                if (!Is64BitOperatingSystem)
                {
                    // On a 32-bit OS the 32-bit field mirrors the default one; on a 64-bit OS
                    // DefaultFolderExe32 is not touched here.
                    gs.DefaultFolderExe32 = gs.DefaultFolderExe;
                }
            }
        }

        //
        // Helper funcion to extract icon from given exe
        //
        private static string ExtractIconFromExe(string iconExe, string baseIconFileName)
        {
            // Same GameIcons folder as the other icon code paths, so all icons share one directory
            // keyed by file name.
            string iconDirectory = Path.Combine(localGameListSpec.FolderName + @"\GameIcons\");
            string expectedIconPath = Path.Combine(iconDirectory, string.Format("{0}.ico", baseIconFileName));
            if (!Directory.Exists(iconDirectory))
            {
                try
                {
                    Directory.CreateDirectory(iconDirectory);
                }
                catch (Exception e)
                {
                    GS_LogMessage("ExtractIconForExe", string.Format("Cannot create iconDirectory {0}, Exception {1}", iconDirectory, e));
                    // The expected path is returned even on failure; callers must check
                    // File.Exists on it instead of assuming an icon was written.
                    return expectedIconPath;
                }
            }

            // An empty executable path still returns the expected path, so a previously saved icon
            // with that name is picked up by the caller's existence check.
            if (String.IsNullOrEmpty(iconExe))
            {
                return expectedIconPath;
            }
            Icon icon = null;
            
            // Unity games icon extract fail fix
            // try to extract icon using IconExtractor lib first
            // if this lib cannot extract icons, revert to ExtractIconFromFile
            try
            {
                // Only the first icon group (index 0) is taken, and the extractor is disposed
                // before the icon is saved.
                using (IconExtractor extractor = new IconExtractor(iconExe))
                {

                    icon = extractor.GetIcon(0);
                }
            }
            catch (Exception e)
            {
                GS_LogMessage("ExtractIconForExe", "extractor.GetIcon(0) Exception = " + e.ToString());

                // A failure here is not final; a null icon sends the exe to the second extractor
                // below.
                icon = null;
            }

            // failed to extract using IconExtractor, revert back to ExtractIconFromFile
            if (icon == null)
            {
                ExtractIconFromFile extractIconFromFile = new ExtractIconFromFile();
                try
                {
                    icon = extractIconFromFile.ExtractIconFromExe(iconExe);
                }
                catch (Exception e)
                {
                    icon = null;
                    GS_LogMessage("ExtractIconForExe", "extractIcon.ExtractIconFromExe Exception = " + e.ToString());
                }
            }

            // only save as file when icon is not null
            if (icon != null)
            {
                // FileMode.Create truncates any existing file, so a fresh extraction overwrites an
                // older icon with the same base name.
                using (FileStream iconFile = new FileStream(expectedIconPath, FileMode.Create))
                    icon.Save(iconFile);

                // The native handle is released after saving; once destroyed, this Icon instance
                // must not be used again.
                if (icon.Handle != IntPtr.Zero)
                {
                    ExtractIconFromFile.DestroyIcon(icon.Handle);
                }
            }
            return expectedIconPath;
        }

        //
        // Helper function to handle window UX game
        //
        private void HandleScanWindowUXGames(string userID, List<GameUX_Info> gameUXInfoList,
                                             GameSignatureList currentUGL, List<GameSignature> PreviousLGL,
                                             Dictionary<string, bool> listOfOriginGames,
                                             DateTime CurrentDateTime, ref bool gameSettingsChanged)
        {
            List<GameSignature> listofOtherGames = new List<GameSignature>();


            // Take games found in registry
            if (gameUXInfoList.Count > 0)
            {
                // Nothing in this method runs for an empty list, including the result step, so no
                // settings or notifications are produced.
                GS_LogMessage("GS_Scanner", "gameUXInfoList: " + gameUXInfoList.Count + " items");
                foreach (GameUX_Info guxInfo in gameUXInfoList)
                {
                    // Set game displayName and launchExe
                    GameSignature gsig = new GameSignature();
                    bool setInfo = false;

                    // appExePath has a higher priority
                    if (guxInfo.appExePath.ToUpper().Contains(".EXE") && File.Exists(guxInfo.appExePath))
                    {
                        gsig.DisplayName = guxInfo.title;
                        gsig.LaunchExe = guxInfo.appExePath;
                        gsig.GameGUID = guxInfo.gameGUID;
                        setInfo = true;
                    }

                    // configGDFBinaryPath has a lower priority
                    if (!setInfo && guxInfo.configGDFBinaryPath.ToUpper().Contains(".EXE") && File.Exists(guxInfo.configGDFBinaryPath))
                    {
                        gsig.DisplayName = guxInfo.title;
                        gsig.LaunchExe = guxInfo.configGDFBinaryPath;
                        gsig.GameGUID = guxInfo.gameGUID;
                        setInfo = true;
                    }

                    if (setInfo)
                    {
                        bool inLGL = false;
                        bool inCGL = false;

                        // Check if GameUX exists in LocalGameList
                        if (_LocalGameList.Count > 0)
                        {
                            foreach (GameSignature gInLGL in _LocalGameList)
                            {
                                // Matches on launch exe ignoring case or on equal GameGUID; either
                                // alone counts, so two different exes sharing a GUID are treated
                                // as one game.
                                if (      // case1: launch exe are the same, which means the found game(on the disk) is launch exe
                                        (!string.IsNullOrEmpty(gInLGL.LaunchExe) && !string.IsNullOrEmpty(gsig.LaunchExe) && gInLGL.LaunchExe.ToUpper().Equals(gsig.LaunchExe.ToUpper(), StringComparison.InvariantCultureIgnoreCase)) ||
                                        // case2: gameguid are the same, match both will be better, but seems '||' also works
                                        (gInLGL.GameGUID == gsig.GameGUID)
                                    )
                                {
                                    GS_LogMessage("GS_Scanner", "Found GameUA: " + gsig.DisplayName + " is already in the LGL");
                                    inLGL = true;
                                    break;
                                }
                                // game detected is helper exe of a game in LGL
                                else if (!string.IsNullOrEmpty(gInLGL.LaunchHelper) && !string.IsNullOrEmpty(gsig.LaunchExe))
                                {
                                    char[] delimiterChars = { '|' };
                                    // Helpers are split on '|' here, which must match the format
                                    // of LaunchHelper that GetComponents reads elsewhere.
                                    string[] helpers = gInLGL.LaunchHelper.Split(delimiterChars);
                                    foreach (string helper in helpers)
                                    {
                                        if (helper.ToLower().Equals(gsig.LaunchExe.ToLower(), StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            GS_LogMessage("GS_Scanner", "Found GameUA by launch helper: " + gsig.DisplayName + " is already in the LGL");
                                            inLGL = true;
                                            break;
                                        }
                                    }
                                    // game found is already in LGL
                                    if (inLGL)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Check if GameUX exists in CustomGameList
                        if (!inLGL)
                        {
                            // Check if currentUGL has been initialized properly.
                            // There is an error (Reference not set to an instance of an object) if this check is not done.
                            if (currentUGL != null && currentUGL.SignatureList != null)
                            {
                                foreach (GameSignature gInCGL in currentUGL.SignatureList)
                                {
                                    // Same two tests as for the local list but in reverse order;
                                    // since they are or-ed, the order does not change the result.
                                    if (
                                            // case1: gameguid are the same, match will be better, but seems '||' also works
                                            (gInCGL.GameGUID == gsig.GameGUID) ||
                                            // case2: launch exe are the same, which means the found game(on the disk) is launch exe
                                            (!string.IsNullOrEmpty(gInCGL.LaunchExe) && !string.IsNullOrEmpty(gsig.LaunchExe) && (gInCGL.LaunchExe.ToUpper() == gsig.LaunchExe.ToUpper()))

                                        )
                                    {
                                        GS_LogMessage("GS_Scanner", "Found GameUA: " + gsig.DisplayName + " is already in the UGL");
                                        inCGL = true;
                                        break;
                                    }
                                    // game detected is helper exe of a game in UGL
                                    else if (!string.IsNullOrEmpty(gInCGL.LaunchHelper) && !string.IsNullOrEmpty(gsig.LaunchExe))
                                    {
                                        char[] delimiterChars = { '|' };
                                        string[] helpers = gInCGL.LaunchHelper.Split(delimiterChars);
                                        foreach (string helper in helpers)
                                        {
                                            if (helper.ToLower().Equals(gsig.LaunchExe.ToLower(), StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                GS_LogMessage("GS_Scanner", "Found GameUA by launch helper: " + gsig.DisplayName + " is already in the UGL");
                                                inCGL = true;
                                                break;
                                            }
                                        }
                                        // game found is already in UGL
                                        if (inCGL)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Save information
                        if (!inLGL && !inCGL)
                        {
                            // Reuse game signature
                            GameSignature previousGameSign = GetPreviousSignature(PreviousLGL, gsig.LaunchExe);
                            // A game seen in an earlier scan takes its previous signature, which
                            // keeps the same EntryGUID so the icon file and settings stay linked
                            // to it.
                            if (previousGameSign != null)
                            {
                                gsig.CopySignature(previousGameSign);
                            }
                            else
                            {
                                // A new GUID is used only for a game not seen before; defaults are
                                // overlay enabled and overlay default FALSE.
                                gsig.EntryGUID = Guid.NewGuid();
                                gsig.OverlayEnabled = true;
                                gsig.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                                // Set machine ID
                                gsig.MachineID = GS_MID;

                                // Get and check if the game in the gameUX registry is actually an origin game here.
                                if (listOfOriginGames.ContainsKey(gsig.DisplayName.ToLower()))
                                {
                                    gsig.Source = GameSignature.GameSource.ORIGIN;
                                    gsig.SourceEx = GameSignature.GameSourceEx.ORIGIN;
                                    GS_LogMessage("GS_Scanner", string.Format("Assign Window UX game {0} to origin source", gsig.DisplayName));
                                }
                                else
                                {
                                    string launchExePath2 = gsig.LaunchExe;
                                    // A launch path containing "origin games" in any case also
                                    // marks the game as Origin. The log line below says direct in
                                    // both cases.
                                    if ( !string.IsNullOrEmpty(launchExePath2) && launchExePath2.ToLower().IndexOf("origin games") != -1)
                                    {
                                        gsig.Source = GameSignature.GameSource.ORIGIN;
                                        gsig.SourceEx = GameSignature.GameSourceEx.ORIGIN;
                                    }
                                    else
                                    {
                                        gsig.Source = GameSignature.GameSource.DIRECT;
                                        gsig.SourceEx = GameSignature.GameSourceEx.DIRECT;
                                    }
                                    GS_LogMessage("GS_Scanner", string.Format("Assign Window UX game {0} to direct source", gsig.DisplayName));
                                }
                            }
                            //Set detection method
                            gsig.DetectingMethod = GameSignature.DetectMethod.REGISTRY_GAMEUX;

                            // Obtain Interact Time if exists
                            GameInfo gInfo = new GameInfo();
                            gInfo.INFO_DisplayName = gsig.DisplayName;
                            gInfo.INFO_EntryGUID = gsig.EntryGUID;
                            gInfo.INFO_LaunchExe = gsig.LaunchExe;
                            gInfo.INFO_GameID = gsig.GameID;
                            DateTime emptyTime = new DateTime();
                            // GS_GET_InteractTimeEx returns default(DateTime) when no earlier time
                            // is known, and the current scan time is used in that case.
                            DateTime lastTime = GS_GET_InteractTimeEx(PreviousLGL, gInfo);

                            if (lastTime == emptyTime)
                            {
                                gsig.LastInteractTime = CurrentDateTime;
                            }
                            else
                            {
                                gsig.LastInteractTime = lastTime;
                            }

                            // Update DefaultFolderExe
                            UpdateDefaultFolderExe(gsig.LaunchExe, gsig);

                            // extra icon
                            string gsIconPath;
                            // The icon is taken from the launch exe only, using the EntryGUID as
                            // file name, so a reused signature overwrites its icon file on each
                            // new detection.
                            gsIconPath = ExtractIconFromExe(gsig.LaunchExe, gsig.EntryGUID.ToString());
                            if (File.Exists(gsIconPath))
                            {
                                gsig.DisplayIconPath = gsIconPath;
                            }
                            else
                            {
                                GS_LogMessage("GS_Scanner", "No Icon is created");
                            }

                            // Add to otherGames List
                            listofOtherGames.Add(gsig);
                            GS_LogMessage("GS_Scanner", "Found GameUA: " + gsig.DisplayName);
                        }
                    }
                }

                #region Step 2: Result Step
                // Settings, list updates and notifications come after all detection is done, so
                // matches against _LocalGameList above do not see games found in this same pass.
                if (listofOtherGames.Count > 0)
                {
                    foreach (GameSignature gsig in listofOtherGames)
                    {
                        //
                        // Power search for setting
                        //
                        GameInfo gInfo = new GameInfo();
                        gInfo.INFO_DisplayName = gsig.DisplayName;
                        gInfo.INFO_EntryGUID = gsig.EntryGUID;
                        gInfo.INFO_GameID = gsig.GameID;
                        gInfo.INFO_LaunchExe = gsig.LaunchExe;
                        GameSettings gameSetting = new GameSettings();
                        gameSetting = GS_SETTINGS_GetGameSettings(gInfo, userID);

                        //
                        // Populates the settings if null/not-exists
                        //
                        if (gameSetting != null)
                        {
                            // setting exists for the game
                            gsig.EntryGUID = gameSetting.INFO_EntryGUID;

                        }
                        else
                        {
                            // Setting is null() 
                            // Then does a setting entry in System
                            GameSettings newGameSetting = new GameSettings();
                            // New settings start with overlay and hardware boost off.
                            newGameSetting.ATT_IsHWBoostON = false;
                            newGameSetting.ATT_IsOverlayON = false;
                            newGameSetting.INFO_DisplayName = gsig.DisplayName;
                            newGameSetting.INFO_EntryGUID = gsig.EntryGUID;
                            newGameSetting.INFO_GameID = gsig.GameID;
                            newGameSetting.INFO_LaunchExe = gsig.LaunchExe;
                            GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newGameSetting, false, userID);
                            // Set flag so system will ask service to get game setting next time
                            gameSettingsChanged = true;
                        }

                        //
                        // Add the games to LGL list
                        //
                        _LocalGameList.Add(gsig);

                        //
                        // New Game found notification
                        //
                        if (GS_GameFoundNotify != null)
                        {
                            GS_LogMessage("GS_Scanner", "Found Notification (GameUX): " + gsig.DisplayName);
                            GS_GameFoundNotify(gsig, EventArgs.Empty);
                        }
                    }
                }
                #endregion Resulting step                
            }
        }

        //
        // Helper function to handle steam games
        //
        private void HandleScanSteamGamesInRegistry(string userID, List<SteamGame_Info> steamGameInfoList, GameSignatureList currentUGL,
                                       Dictionary<string, GameSignature> uglSteamDictionary,
                                       Dictionary<string, GameSignature> mglSteamDictionary,
                                       List<GameSignature> PreviousLGL, DateTime CurrentDateTime, ref bool gameSettingsChanged)
        {
            if (steamGameInfoList.Count > 0)
            {
                // The flags are reset for every Steam entry below; their scope outside the loop
                // does not carry state between games.
                bool inLGL = false;
                bool inCGL = false;
                foreach (SteamGame_Info sgi in steamGameInfoList)
                {
                    inLGL = false;
                    inCGL = false;

                    // Check if Steam game presents in LGL 
                    if (_LocalGameList.Count > 0)
                    {
                        foreach (GameSignature gInLGL in _LocalGameList)
                        {
                            // If there's already a steamID in the LGL, that means it's already detected
                            // a game and we should not add it.
                            if (sgi.steamID == gInLGL.DefaultSteamID)
                            {
                                inLGL = true;
                                break;
                            }
                        }
                    }

                    // Check if game presents in CustomGameList
                    if (!inLGL)
                    {
                        // Check if currentUGL and uglSteamDictionary has been initialized properly.
                        // There is an error (Reference not set to an instance of an object) if this check is not done.
                        if (currentUGL != null && currentUGL.SignatureList != null && uglSteamDictionary.ContainsKey(sgi.steamID))
                        {
                            // The custom list is checked through the steam dictionary; a null
                            // uglSteamDictionary would throw, as only currentUGL is checked for
                            // null.
                            inCGL = true;
                        }
                    }

                    // If a game detected from steam registry is not in both UGL and LGL, add it to LGL
                    if (!inLGL && !inCGL)
                    {
                        // Reuse GUID
                        GameSignature previousGameSign = GetPreviousSteamSignature(PreviousLGL, sgi.steamID);
                        Guid gsGUID;

                        if (previousGameSign != null)
                        {
                            // Only the GUID of an earlier signature is reused; all other fields
                            // are rebuilt from the current registry data.
                            gsGUID = previousGameSign.EntryGUID;
                        }
                        else
                        {
                            gsGUID = Guid.NewGuid();
                        }

                        //
                        // Populate gs
                        //
                        GameSignature gs = new GameSignature();
                        gs.EntryGUID = gsGUID;
                        gs.DefaultSteamID = sgi.steamID;
                        gs.DetectingMethod = GameSignature.DetectMethod.STEAM_REGISTRY;
                        gs.DisplayIconPath = sgi.iconPath;
                        gs.DisplayName = sgi.displayName;
                        gs.LaunchUrl = "steam://rungameid/" + sgi.steamID;
                        gs.MachineID = GS_MID;
                        gs.OverlayEnabled = true;
                        gs.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                        gs.Source = GameSignature.GameSource.STEAM;
                        gs.SourceEx = GameSignature.GameSourceEx.STEAM;

                        // Now try to look up the dictionary with steam id to see if
                        // we do have a game to match. If we found the steam id is within
                        // the MGL, then copy all signature values to gs.
                        if (mglSteamDictionary.ContainsKey(sgi.steamID))
                        {
                            GameSignature fetchedSDN = mglSteamDictionary[sgi.steamID];
                            // Signature values from the master list are copied over the fields set
                            // above and may replace any of them, including EntryGUID and the icon
                            // path.
                            gs.CopySignature(fetchedSDN);
                        }

                        // Obtain Interact Time if exists
                        // Set initial interacted time
                        GameInfo gInfo = new GameInfo();
                        gInfo.INFO_DisplayName = gs.DisplayName;
                        gInfo.INFO_EntryGUID = gs.EntryGUID;
                        gInfo.INFO_LaunchExe = gs.LaunchExe;
                        gInfo.INFO_GameID = gs.GameID;
                        DateTime emptyTime = new DateTime();
                        // Same rule as for registry games: a default DateTime means no earlier
                        // time, and the scan time is used.
                        DateTime lastTime = GS_GET_InteractTimeEx(PreviousLGL, gInfo);
                        if (lastTime == emptyTime)
                        {
                            gs.LastInteractTime = CurrentDateTime;
                        }
                        else
                        {
                            gs.LastInteractTime = lastTime;
                        }

                        // Update DefaultFolderExe
                        UpdateDefaultFolderExe(sgi.installLocation, gs);

                        // Set Game Settings (including overlay, gpu oc)
                        GameInfo gInfoForSetting = new GameInfo();
                        // Built after CopySignature so lookups use the final name, GUID and exe.
                        gInfoForSetting.INFO_DisplayName = gs.DisplayName;
                        gInfoForSetting.INFO_EntryGUID = gs.EntryGUID;
                        gInfoForSetting.INFO_GameID = gs.GameID;
                        gInfoForSetting.INFO_LaunchExe = gs.LaunchExe;

                        // Extract icon
                        GS_LogMessage("Scanner", "Checking path " + gs.DisplayIconPath + " for icon");
                        // The Steam-provided icon is kept when it exists; otherwise a cached or
                        // newly extracted icon is tried.
                        if (string.IsNullOrEmpty(gs.DisplayIconPath) || !File.Exists(gs.DisplayIconPath))
                        {
                            GS_LogMessage("GS_Scanner", "DefaultFolderExe = " + gs.DefaultFolderExe + " IconPath = " + gs.DisplayIconPath);

                            // Try to save icon 
                            string iconDirectory = Path.Combine(localGameListSpec.FolderName + @"\GameIcons\");

                            // Steam icons are named after the Steam ID rather than the entry GUID,
                            // so the file stays the same if the GUID changes.
                            string iconPath = iconDirectory + "Steam" + gs.DefaultSteamID + ".ico";
                            
                            // Check if icon exists
                            if (File.Exists(iconPath))
                            {
                                // Try the default icon path first
                                gs.DisplayIconPath = iconPath;
                            }
                            // Extract icon from game exe
                            else if (!String.IsNullOrEmpty(sgi.installLocation) && Directory.Exists(sgi.installLocation))
                            {
                                // if only found one exe, it may be the game exe, otherwise there might be many launchpad exe and there get icon would be difficult
                                string[] exes = Directory.GetFiles(sgi.installLocation, @"*.exe");
                                // System.IO.Directory.GetFiles will sort file names alphabetically
                                // tested with games with many exes:
                                // CSGO, TF2, Garry's Mod, War Thunder, Portal2
                                // if only found 1 exe, it's very likely to be the targeted exe, and sorting seems to be unnecessary, i.e.,
                                // for Garry's Mod and Portal 2, the game exe can be retrieved correctly without sorting the result
                                // for CSGO/TF2/War Thunder, if only count of exes is 1, sorting the result won;t exclude that 1 exe
                                if (exes.Length == 1)
                                {
                                    try
                                    {
                                        string iconExe = exes[0];
                                        iconPath = ExtractIconFromExe(iconExe, "Steam" + gs.DefaultSteamID);
                                        if (File.Exists(iconPath))
                                        {
                                            gs.DisplayIconPath = iconPath;
                                        }
                                        else
                                        {
                                            GS_LogMessage("GS_Scanner", "Icon extraction failed");
                                        }
                                    }
                                    catch
                                    {
                                        GS_LogMessage("GS_Scanner", "Icon extract failed");
                                    }
                                }
                            }
                            else
                            {
                                GS_LogMessage("GS_Scanner", string.Format("sgi.installLocation is invalid"));
                            }

                        }

                        // Set Game Settings (including overlay, gpu oc)
                        GameSettings gSettingsForSetting = new GameSettings();
                        gSettingsForSetting = GS_SETTINGS_GetGameSettings(gInfoForSetting, userID);

                        // An existing setting's EntryGUID replaces the signature's, so settings
                        // stay matched to this entry.
                        if (gSettingsForSetting != null)
                        {
                            // setting exists for the game
                            gs.EntryGUID = gSettingsForSetting.INFO_EntryGUID;
                        }
                        else
                        {
                            // no existing game setting, 
                            // check if current game matches any game in MGL
                            // If it matches, we will then take its overlay defaults for the new setting
                            GameSignature gsMGLNew = new GameSignature();

                            GameSettings newGameSetting = new GameSettings();

                            bool defaultOverlayOn = false;
                            // Overlay starts on only when the master list has the game with
                            // overlay enabled and its default is not FALSE; otherwise it is off.
                            gsMGLNew = GS_GetSignatureInMGL(null, gs.DefaultSteamID);
                            if (gsMGLNew != null)
                            {
                                defaultOverlayOn = gsMGLNew.OverlayEnabled;
                            }
                            newGameSetting.ATT_IsHWBoostON = false;
                            newGameSetting.ATT_IsOverlayON = defaultOverlayOn;
                            if (gsMGLNew != null)
                            {
                                if (gsMGLNew.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                                {
                                    newGameSetting.ATT_IsOverlayON = false;
                                }
                            }
                            newGameSetting.INFO_DisplayName = gs.DisplayName;
                            newGameSetting.INFO_EntryGUID = gs.EntryGUID;
                            newGameSetting.INFO_GameID = gs.GameID;
                            newGameSetting.INFO_LaunchExe = gs.LaunchExe;
                            GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newGameSetting, false, userID);

                            // Set flag so system will ask service to get game setting next time
                            gameSettingsChanged = true;
                        }

                        //
                        // Add to item to LGL
                        //
                        _LocalGameList.Add(gs);

                        //
                        // New Game found notification
                        //
                        if (GS_GameFoundNotify != null)
                        {
                            GS_LogMessage("GS_Scanner", "Found Notification (steam): " + gs.DisplayName);
                            GS_GameFoundNotify(gs, EventArgs.Empty);
                        }
                    }
                }
            }
        }
    }
}
