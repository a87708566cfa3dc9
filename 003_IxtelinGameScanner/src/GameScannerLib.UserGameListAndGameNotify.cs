using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Text;

using Ixtelin.Storage;
using Ixtelin.Emily.Common;
using System.Threading;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        public GameScannerErrorCode AddSteamUrlToUserGameList(string urlFilePath, string userID)
        {
            GS_LogMessage(
                "AddSteamUrlToUserGameList", 
                String.Format("urlFilePath: {0}, userID {1}", urlFilePath ?? "Empty", userID), 
                LogLevel.LOG_INFO);

            // Parameter checks
            if (String.IsNullOrEmpty(urlFilePath) || !File.Exists(urlFilePath))
            {
                GS_LogMessage(
                    "AddSteamUrlToUserGameList", 
                    String.Format("AddSteamUrlToUserGameList: Bad URL File Path - {0}", urlFilePath ?? "Empty"),
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Deserialize the internet shortcut
            //
            InternetShortcutsDeserializer internetShortcutsDeserializer = new InternetShortcutsDeserializer(null);
            InternetShortcut urlShortcutData = internetShortcutsDeserializer.Deserialize(urlFilePath);

            // Check to make sure we have the data we need
            if (urlShortcutData == null || String.IsNullOrEmpty(urlShortcutData.Url))
            {
                GS_LogMessage(
                    "AddSteamUrlToUserGameList", 
                    String.Format("AddSteamUrlToUserGameList: Failed to deserialize URL file correctly - {0}", urlFilePath),
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Check for steam url formatting just in case
            if (!urlShortcutData.Url.StartsWith("steam://rungameid/", StringComparison.CurrentCultureIgnoreCase))
            {
                GS_LogMessage(
                    "AddSteamUrlToUserGameList", 
                    String.Format("AddSteamUrlToUserGameList: URL was not formatted correctly correctly - {0} - {1}", 
                    urlFilePath, 
                    urlShortcutData.Url),
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Get the "game name" from the URL file name (without the trailing .url)
            String displayName;
            try
            {
                displayName = Path.GetFileNameWithoutExtension(urlFilePath);
            }
            catch(Exception)
            {
                GS_LogMessage(
                    "AddSteamUrlToUserGameList",
                    String.Format("AddSteamUrlToUserGameList: Could not extract name from path - {0}", urlFilePath),
                    LogLevel.LOG_INFO);
                
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Create a new game signature to add to the user's game list (or to update properties in master)
            GameSignature signature = new GameSignature();
            signature.LaunchUrl = urlShortcutData.Url;
            signature.DefaultSteamID = urlShortcutData.Url.ToLower().Replace("steam://rungameid/", String.Empty);
            signature.DisplayName = displayName;
            signature.Source = GameSignature.GameSource.STEAM;
            signature.SourceEx = GameSignature.GameSourceEx.STEAM;

            GameScannerErrorCode result = GameScannerErrorCode.GS_SUCCESS;

            // Need to check for duplicates
            // Create the users local gamelist name
            string fileName = "LocalGameList_" + GS_MID;

            // Lock the bit that actually loads and saves the user's game list in order to prevent XML file corruption
            lock (storageLock)
            {
                // Load the user's game list from its per-user directory and also his local list of non-steam games
                GameSignatureList userGameList = GetPerUserGameList(userID);
                // The local list file is named after this machine's ID, so only the local list for
                // the current machine is checked for duplicates.
                GameSignatureList localNonSteamList = GameSignatureList.Load(fileName, localGameListSpec);

                // Check the local list for duplicates
                if (localNonSteamList != null)
                {
                    foreach (GameSignature g in localNonSteamList.SignatureList)
                    {
                        // Duplicates are matched on launch URL only, ignoring case. The local list
                        // is checked before the user list, so a game in both is reported as
                        // GS_LOCAL_LIST_ITEM_FOUND.
                        if (!String.IsNullOrEmpty(signature.LaunchUrl) 
                            && !String.IsNullOrEmpty(g.LaunchUrl) 
                            && signature.LaunchUrl.Equals(g.LaunchUrl, StringComparison.CurrentCultureIgnoreCase))
                        {
                            GS_LogMessage(
                                "AddSteamUrlToUserGameList", 
                                "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND,
                                LogLevel.LOG_INFO);

                            GS_LogMessage(
                                "AddSteamUrlToUserGameList", 
                                "- (return: [local item found])",
                                LogLevel.LOG_INFO);

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }
                }

                // Check the user game list for duplicates
                if (userGameList != null)
                {
                    foreach (GameSignature g in userGameList.SignatureList)
                    {
                        if (!String.IsNullOrEmpty(signature.LaunchUrl) 
                            && !String.IsNullOrEmpty(g.LaunchUrl)
                            && signature.LaunchUrl.Equals(g.LaunchUrl, StringComparison.CurrentCultureIgnoreCase))
                        {
                            GS_LogMessage(
                                "AddSteamUrlToUserGameList", 
                                "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND,
                                LogLevel.LOG_INFO);

                            GS_LogMessage(
                                "AddSteamUrlToUserGameList", 
                                "- (return: [local item found])", 
                                LogLevel.LOG_INFO);

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }
                }
                else
                {
                    // No stored user list is treated as empty, and the new signature becomes its
                    // first entry.
                    userGameList = new GameSignatureList();
                }

                // Check the master list for matching signature
                bool assignRenderOption = false;
                // The search below runs over a snapshot of MasterGameList, so a change to the
                // shared list during the search cannot break the enumeration. Count is read twice,
                // and another thread could change it between the two reads.
                List<GameSignature> MasterGameListCopy = new List<GameSignature>(MasterGameList.Count);
                MasterGameListCopy.AddRange(MasterGameList);
                GS_LogMessage("AddSteamUrlToUserGameList", String.Format("MasterGameList.Count = {0}", MasterGameList.Count), LogLevel.LOG_INFO);

                // A master entry matches on either the full launch URL or the Steam ID alone, so a
                // master entry with a different URL form but the same ID still counts. The first
                // match in list order wins.
                GameSignature masterSig = MasterGameListCopy.FirstOrDefault(
                    delegate(GameSignature g)
                    {
                        return (!String.IsNullOrEmpty(g.LaunchUrl) && g.LaunchUrl.Equals(signature.LaunchUrl, StringComparison.CurrentCultureIgnoreCase)) 
                            || (!String.IsNullOrEmpty(g.DefaultSteamID) && g.DefaultSteamID.Equals(signature.DefaultSteamID, StringComparison.CurrentCultureIgnoreCase));
                    }
                );

                if (masterSig != null)
                {
                    GS_LogMessage("AddSteamUrlToUserGameList", "Matched signature found in master list, assign render option", LogLevel.LOG_INFO);

                    // Update the signature with the data from the matched master signature
                    signature.CopySignature(masterSig);

                    // Update the launch helper to use the alternative launcher
                    if (!String.IsNullOrEmpty(masterSig.LaunchHelper))
                    {
                        GS_LogMessage("AddSteamUrlToUserGameList", " set LaunchHelper, signature.LaunchHelper = " + masterSig.LaunchHelper, LogLevel.LOG_INFO);
                        // DetectLaunchHelper gets signature.LaunchExe as it stands straight after
                        // CopySignature, before the Steam-ID lookup below replaces it.
                        signature.LaunchHelper = DetectLaunchHelper(masterSig.LaunchHelper, signature.LaunchExe);
                    }
                    else
                    {
                        GS_LogMessage("AddSteamUrlToUserGameList", " set LaunchHelper, signature.LaunchHelper is empty", LogLevel.LOG_INFO);
                    }

                    // Since we found an item in the master list, it is very likely the user is looking
                    // for an alternative renderer
                    assignRenderOption = true;
                }
                
                // Only create new info for a new signature
                if (!assignRenderOption)
                {   
                    // A fresh EntryGUID, overlay enabled and overlay default FALSE are set only
                    // when no master entry matched. A matched signature keeps the EntryGUID and
                    // overlay values copied from master, and the icon file name below depends on
                    // that GUID.
                    signature.EntryGUID = Guid.NewGuid();
                    signature.OverlayEnabled = true;
                    signature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                }
        
                signature.MachineID = GS_MID;
                signature.DetectingMethod = GameSignature.DetectMethod.MANUAL; // we got the name from the URL file, it was manually user added
                signature.LastInteractTime = DateTime.Now;

                // We can do a lookup of the LaunchExe in case the exe is specified herein below.
                GS_LogMessage("AddSteamUrlToUserGameList", " before calling GetLaunchExeFromSteamID", LogLevel.LOG_INFO);
                // This runs after CopySignature, so the exe lookup from the Steam ID always
                // overwrites any LaunchExe copied from master. The LaunchHelper chosen above was
                // detected against the LaunchExe from before this overwrite.
                signature.LaunchExe = GetLaunchExeFromSteamID(signature.DefaultSteamID);
                GS_LogMessage("AddSteamUrlToUserGameList", String.Format("signature.LaunchExe = {0}", signature.LaunchExe ?? "Empty string"), LogLevel.LOG_INFO);

                // Try to extract an icon first from the URL, and then from the game executable, if created.
                // Icon file is saved under the local game list folder in GameIcons\{EntryGUID}.ico
                // where signature.EntryGUID is a new GUID for a new signature
                // When updating an exiting signature in masterList, the EntryGUID of the old signature is kept
                // in the call to signature.CopySignature(masterSig).
                // Therefore icon file logic does not need to be changed 
                try
                {
                    // Path.Combine with one element just returns it, so the folder is the local
                    // game list folder plus "\GameIcons\" with its trailing separator. The file
                    // name below is appended by plain string concatenation, which relies on that
                    // separator.
                    String iconDir = Path.Combine(new string[] { localGameListSpec.FolderName + @"\GameIcons\" });
                    String iconPathNoExt = iconDir + signature.EntryGUID.ToString() + ".ico";
                    Icon icon = null;

                    // Check to ensure we already have an icon directory
                    if (!Directory.Exists(iconDir))
                    {
                        Directory.CreateDirectory(iconDir);
                    }

                    // Try to extract an icon from the URL first
                    bool extractedFromUrl = false;
                    if (!String.IsNullOrEmpty(urlShortcutData.IconFile) && File.Exists(urlShortcutData.IconFile))
                    {
                        try
                        {
                            // File.Copy does not overwrite. If an icon with this GUID already
                            // exists the copy throws and the exe extraction is tried instead.
                            // Because the existing file is still there, DisplayIconPath is set to
                            // it anyway.
                            File.Copy(urlShortcutData.IconFile, iconPathNoExt);
                            extractedFromUrl = true;
                        }
                        catch (Exception ex) //file copy of icon failed
                        {
                            GS_LogMessage("GS", "Exception copying icon = " + ex.ToString(), LogLevel.LOG_INFO);
                            extractedFromUrl = false; //give it the standard icon extraction treatment down below
                        }
                    }
                    
                    // Try to extract an icon from the game binary as a backup to the URL, and store with the signature
                    // This section gets the executable that Steam would have normally launched
                    if (!extractedFromUrl && !String.IsNullOrEmpty(signature.LaunchExe) && File.Exists(signature.LaunchExe))
                    {
                        try
                        {
                            using (IconExtractor extractor = new IconExtractor(signature.LaunchExe))
                            {
                                icon = extractor.GetIcon(0);
                            }
                        }
                        catch (Exception ex) //merely protection against an exception in the IconExtractor
                        {
                            GS_LogMessage("GS", "Exception = " + ex.ToString(), LogLevel.LOG_INFO);
                            icon = null;
                        }

                        // Fall back to a simple extraction from the exe if the IconExtractor found nothing
                        if (icon == null)
                        {
                            var exIcon = new ExtractIconFromFile();
                            icon = exIcon.ExtractIconFromExe(signature.LaunchExe);
                        }
                        
                        if (icon != null) // an icon is found using one of the methods above
                        {
                            // Create filestream to save the icon file
                            using (FileStream fs = new FileStream(iconPathNoExt, FileMode.Create))
                            {
                                icon.Save(fs);
                            }

                            // Free the icon resources
                            if (icon.Handle != IntPtr.Zero)
                            {
                                ExtractIconFromFile.DestroyIcon(icon.Handle);
                            }
                        }
                    }

                    // Save the icon path to the game signature on success, or else notify that no icon was saved
                    if (File.Exists(iconPathNoExt))
                    {
                        signature.DisplayIconPath = iconPathNoExt;
                    }
                    else
                    {
                        GS_LogMessage("AddSteamUrlToUserGameList", "No Icon is created", LogLevel.LOG_INFO);
                    }
                }
                catch
                {
                    GS_LogMessage("AddSteamUrlToUserGameList", "Icon extract failed", LogLevel.LOG_INFO);
                }

                // only update the default folder when we have a launch exe
                if (!String.IsNullOrEmpty(signature.LaunchExe))
                {
                    // update the default folder to include this exe file
                    UpdateDefaultFolderExe(signature.LaunchExe, signature);
                }

                GameInfo game = new GameInfo();
                game.INFO_DisplayName = signature.DisplayName;
                game.INFO_EntryGUID = signature.EntryGUID;
                game.INFO_GameID = signature.GameID;
                game.INFO_LaunchExe = signature.LaunchExe;

                GameSettings perUserSettingsObj = new GameSettings();

                // The GameSettings made on the line above is discarded. A null result here means
                // the user has no settings for this game yet.
                perUserSettingsObj = GS_SETTINGS_GetGameSettings(game, userID);

                if (perUserSettingsObj != null)
                {
                    Boolean perUserSettingsModified = false;
                    if (assignRenderOption)
                    {
                        // If existing steam signature matches another item in the master list
                        // then we want to use the EntryGUID from that item
                        if (signature.EntryGUID != perUserSettingsObj.INFO_EntryGUID)
                        {
                            // A master match wins over the user's settings: the settings are moved
                            // onto the master EntryGUID so that both refer to the same entry.
                            perUserSettingsObj.INFO_EntryGUID = signature.EntryGUID;
                            perUserSettingsModified = true;
                        }
                    }
                    else
                    {
                        // New signature: keep the EntryGUID already stored in the user's settings
                        signature.EntryGUID = perUserSettingsObj.INFO_EntryGUID;
                    }

                    // If the overlay is disabled on the signature but on in the user's settings,
                    // turn the setting off
                    if (!signature.OverlayEnabled && perUserSettingsObj.ATT_IsOverlayON)
                    {
                        // This branch only turns the setting off and never on, so a user who had
                        // the overlay off keeps that choice.
                        perUserSettingsObj.ATT_IsOverlayON = false;
                        perUserSettingsModified = true;
                    }

                    if (perUserSettingsModified)
                    {
                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, perUserSettingsObj, true, userID); // indicate update
                    }

                    userGameList.SignatureList.Add(signature);

                    // Save the user's game list back into his folder
                    SetPerUserGameList(userID, userGameList);
                }
                else
                {
                    GameSettings userSettings = new GameSettings();
                    userSettings.ATT_IsHWBoostON = signature.HWBoostEnabled;
                    userSettings.ATT_IsOverlayON = signature.OverlayEnabled;

                    // always use "false" for overlay default so we do not autoinject
                    // if the user manually enables later then we will store that value
                    if (signature.OverlayEnabled && signature.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                    {
                        // A new signature has OverlayEnabled true and OverlayDefault FALSE, so a
                        // first-time settings entry always starts with the overlay off.
                        userSettings.ATT_IsOverlayON = false;
                    }

                    userSettings.INFO_DisplayName = signature.DisplayName;
                    userSettings.INFO_EntryGUID = signature.EntryGUID;
                    userSettings.INFO_GameID = signature.GameID;
                    userSettings.INFO_LaunchExe = signature.LaunchExe;

                    GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, userSettings, true, userID); // indicate update

                    userGameList.SignatureList.Add(signature);

                    // Save the user's game list back into his folder
                    SetPerUserGameList(userID, userGameList);
                }

                GS_LogMessage(
                    "AddSteamUrlToUserGameList",
                    "Game added to User's Game List..." + signature.DisplayName,
                    LogLevel.LOG_INFO);

                // Use the per-user specification so that we do not accidentally overwrite someone else's user game list
                StorageSpecification ss = GetPerUserSpec(userID);
                if (ss == null)
                {
                    ss = userGameListSpec; // Use the all-user list as a backup default
                }
                // The shared userGameListSpec is pointed at this user's project folder. If there
                // is no per-user spec, it is assigned its own folder and stays as it is.
                userGameListSpec.ProjectFolder = ss.ProjectFolder;
                
                // We're done.  Signal that a new game has been discovered and loaded into the user's game list
                SignalGameDetected();

                // The notify below is skipped when userID is null, so a null user gets no
                // list-updated event.
                Handle_UserGameListXMLUpdatedNotify(userGameList, userID);
            }

            // The result is never changed after it is set, so every path that gets past the
            // duplicate checks returns GS_SUCCESS, even when no icon was saved.
            return result;
        }



        /////////////////////////////////////////////////////////////////
        // Core functions
        /////////////////////////////////////////////////////////////////
        private static GameScannerErrorCode GS_RemoveGameInUserGameListEx(String DisplayName, /* in */ String ExePath)
        {
            GS_LogMessage(
                "GS_RemoveGameInUserGameListEx",
                "Game to remove = " + ExePath,
                LogLevel.LOG_INFO);

            // The file name has millisecond resolution, and a new GUID keeps two requests made
            // within the same millisecond apart.
            DateTime dtm = System.DateTime.Now.ToLocalTime();

            // use the timestamp (to the millisecond) and a new GUID as the file name
            string fileName = string.Format("{0:MMddyyyy_hhmmssfff}_{1:N}",
                                            dtm, Guid.NewGuid());
            string fullPath = Path.Combine(IGL_DEFAULT_PATH, fileName + ".xml");

            // request removal of the exe from the user game list
            ImportGameInfo importGameInfo = new ImportGameInfo();
            importGameInfo.Action              = ImportGameInfo.ActionType.REMOVE;
            importGameInfo.GameInfo.INFO_DisplayName = DisplayName;
            // not always full path....
            importGameInfo.GameInfo.INFO_LaunchExe = Path.GetFullPath(ExePath);

            
            try
            {
                // Each request is written as its own XML file in IGL_DEFAULT_PATH, to be picked up
                // as an import. A failed write is reported as GS_FAILED.
                GSUtilsObj.SerializeObject(fullPath, typeof(ImportGameInfo), importGameInfo);
            }
            catch
            {
                GS_LogMessage(
                    "GS_RemoveGameInUserGameListEx",
                    "Failed to write to " + fullPath,
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_FAILED;
            }

            GS_LogMessage(
                "GS_RemoveGameInUserGameListEx",
                "Succeeded writing to " + fullPath,
                LogLevel.LOG_INFO);

            return GameScannerErrorCode.GS_SUCCESS;
        }


        private static GameScannerErrorCode GS_ClearUserGameListEx()
        {
            GS_LogMessage(
                "GS_ClearUserGameListEx",
                "Clear UGL",
                LogLevel.LOG_INFO);

            DateTime dtm = System.DateTime.Now.ToLocalTime();

            // use the timestamp (to the millisecond) and a new GUID as the file name
            string fileName = string.Format("{0:MMddyyyy_hhmmssfff}_{1:N}",
                                            dtm, Guid.NewGuid());
            string fullPath = Path.Combine(IGL_DEFAULT_PATH, fileName + ".xml");

            // request clearing the whole user game list
            ImportGameInfo importGameInfo = new ImportGameInfo();
            // CLEAR_ALL carries no game info, so only Action is filled in.
            importGameInfo.Action = ImportGameInfo.ActionType.CLEAR_ALL;
            
            try
            {
                GSUtilsObj.SerializeObject(fullPath, typeof(ImportGameInfo), importGameInfo);
            }
            catch
            {
                GS_LogMessage(
                    "GS_ClearUserGameListEx",
                    "Failed to write to " + fullPath,
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_FAILED;
            }

            GS_LogMessage(
                "GS_ClearUserGameListEx",
                "Succeeded writing to " + fullPath,
                LogLevel.LOG_INFO);

            return GameScannerErrorCode.GS_SUCCESS;
        }


        /////////////////////////////////////////////////////////////////
        // Entry Point functions (import)
        private static GameScannerErrorCode GS_Set_OverlayStateEx(String displayName, /* in */ String exePath, bool newState)
        {
            GS_LogMessage(
                "GS_Set_OverlayStateEx",
                "new state = " + newState,
                LogLevel.LOG_INFO);

            GS_LogMessage(
                "GS_Set_OverlayStateEx",
                "Game to change = " + exePath,
                LogLevel.LOG_INFO);

            DateTime dtm = System.DateTime.Now.ToLocalTime();

            // use the timestamp (to the millisecond) and a new GUID as the file name
            string fileName = string.Format("{0:MMddyyyy_hhmmssfff}_{1:N}",
                                            dtm, Guid.NewGuid());
            string fullPath = Path.Combine(IGL_DEFAULT_PATH, fileName + ".xml");

            // request the overlay state change for the exe
            ImportGameInfo importGameInfo = new ImportGameInfo();
            if (newState)
            {
                importGameInfo.Action = ImportGameInfo.ActionType.OVL_ON;
            }
            else
            {
                importGameInfo.Action = ImportGameInfo.ActionType.OVL_OFF;
            }
            importGameInfo.GameInfo.INFO_DisplayName = displayName;

            try
            {
                // Unlike the remove request, a path that cannot be resolved is caught here and
                // returned as GS_FAILED.
                importGameInfo.GameInfo.INFO_LaunchExe = Path.GetFullPath(exePath);                
            }
            catch (Exception)
            {
                GS_LogMessage(
                    "GS_Set_OverlayStateEx",
                    string.Format("Failed to get full path for  {0}", exePath),
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_FAILED;
            }

            try
            {
                GSUtilsObj.SerializeObject(fullPath, typeof(ImportGameInfo), importGameInfo);
            }
            catch
            {
                GS_LogMessage(
                    "GS_Set_OverlayStateEx",
                    "Failed to write to " + fullPath,
                    LogLevel.LOG_INFO);

                return GameScannerErrorCode.GS_FAILED;
            }

            GS_LogMessage(
                "GS_Set_OverlayStateEx",
                "Succeeded writing to " + fullPath,
                LogLevel.LOG_INFO);

            return GameScannerErrorCode.GS_SUCCESS;
        }



        /////////////////////////////////////////////////////////////////
        // Entry Point functions (import)
        public static GameExtendedInfo GS_GET_GetGameExtInfo(Guid guid, /* in */ String gameID)
        {
            bool gsFileFound = false;
            GameExtendedInfo gei = new GameExtendedInfo();

            Guid invalidGuid = Guid.Empty;

            // This replaces the shared gameExtInfoListSpec on every call, pointing it at the
            // current all-user project folder.
            gameExtInfoListSpec = new StorageSpecification()
            {
                UserPreference = gameExtInfoListPreference,
                Project = MainStorage.Instance.Project,
                ProjectFolder = GS_GetCurrentProjectFolderAllUser(),
                LoadPreference = Storage_LoadPreference.Default,
                SavePreference = Storage_SavePreference.Default,
            };

            // At least one key is required: a non-empty GUID or a non-empty gameID. If both are
            // empty the method returns null.
            if (guid == invalidGuid)
            {
				if (gameID == null || gameID == String.Empty)
                {
                    GS_LogMessage(
						"GS_GET_GetGameExtInfo",
                        GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO.ToString(),
                    LogLevel.LOG_INFO);

                    return null;
                }
            }

            // Lookup reads GEI_DEFAULT_PATH directly. The spec built above is not used in this
            // method.
            GameExtInfoList geiList = (GameExtInfoList)GSUtilsObj.DeserializeObject(GEI_DEFAULT_PATH, typeof(GameExtInfoList));

            Thread.Sleep(RetryPMInitDelay); // 10ms to see if it helps with locking file

            if (geiList != null)
            {
                for (int i = 0; i < geiList.ExtInfoList.Count; i++)
                {
                    GameExtendedInfo tmpGei = geiList.ExtInfoList[i];

                    if (!String.IsNullOrEmpty(tmpGei._GameID))
                    {
                        // Each entry is tested on a non-empty GameID first and then on EntryGUID.
                        // The first entry in list order that matches either one is returned.
                        if (tmpGei._GameID == gameID)
                        {
                            gsFileFound = true;
                            gei = tmpGei;
                            GS_LogMessage(
                                "GS_GET_GetGameExtInfo",
                                "Found using GameID",
                                LogLevel.LOG_INFO);

                            break;
                        }
                    }

                    // An empty GUID never matches, even against entries whose _EntryGUID is also
                    // empty.
                    if (guid != invalidGuid)
                    {
                        if (tmpGei._EntryGUID != invalidGuid)
                        {
                            if (tmpGei._EntryGUID == guid)
                            {
                                gsFileFound = true;
                                gei = tmpGei;
                                GS_LogMessage(
                                    "GS_GET_GetGameExtInfo",
                                    "Found using EntryGUID",
                                    LogLevel.LOG_INFO);

                                break;
                            }
                        }
                    }
                }
            }


            if (gsFileFound)
            {
                return gei;
            }

            return null;
        }

        //each gameinfo corresponds to a single game in the UI
        //launchparmams refer to the .exe launch paramters for the current setting

        public static GameScannerErrorCode GS_UPDATE_GameParameters(GameInfo gameInfo, String newAlias, String newLaunchParams, bool newOverlayState)
        {

            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodname, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            // Passing a null userID forwards the request without naming a user. What null means
            // for storage is decided by the called settings and list methods.
            GameScannerErrorCode errorCode = GS_UPDATE_GameParameters(gameInfo, newAlias, newLaunchParams, newOverlayState, null);

            GS_LogMessage(methodname, "- [DEPRECATED]", LogLevel.LOG_INFO);

            return errorCode;
            
        }

        public static GameScannerErrorCode GS_UPDATE_GameParameters(GameInfo gameInfo, String newAlias, String newLaunchParams, bool newOverlayState, String userID)
        {
            // A null or empty alias leaves the alias unchanged. The overlay state is always
            // written. A null launch string skips the update, but an empty string clears it.
            GameScannerErrorCode aliasErrorCode = GameScannerErrorCode.GS_SUCCESS;
            if (newAlias != null && newAlias != String.Empty)
                aliasErrorCode = GS_SET_Alias(gameInfo, newAlias, userID);

            GameScannerErrorCode overlayErrorCode = GS_SET_OverlayState(gameInfo, newOverlayState, userID);

            GameScannerErrorCode launchErrorCode = GameScannerErrorCode.GS_SUCCESS;
            if (newLaunchParams != null)
                launchErrorCode = GS_SET_UserLaunchParameters(gameInfo, newLaunchParams, userID);

            // The first failure of the three setters is returned.
            return aliasErrorCode != GameScannerErrorCode.GS_SUCCESS ? aliasErrorCode :
                overlayErrorCode != GameScannerErrorCode.GS_SUCCESS ? overlayErrorCode : launchErrorCode;
        }

        public static GameScannerErrorCode GS_SET_UserLaunchParameters(GameInfo gameInfo, String newLaunchParams)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodname, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode errorCode = GS_SET_UserLaunchParameters(gameInfo, newLaunchParams, null);

            GS_LogMessage(methodname, "- [DEPRECATED]", LogLevel.LOG_INFO);

            return errorCode;
        }
        
        public static GameScannerErrorCode GS_SET_UserLaunchParameters(GameInfo gameInfo, String newLaunchParams, String userID)
        {
            GameSettings gameSettings = new GameSettings();
            gameSettings.ATT_UserLaunchParams = newLaunchParams;
            gameSettings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            gameSettings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            gameSettings.INFO_GameID = gameInfo.INFO_GameID;
            gameSettings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;

            // Only the LAUNCH_PARAMS attribute is written. The INFO_ fields identify which game
            // the settings belong to.
            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.LAUNCH_PARAMS, gameSettings, true, userID);
        }

        public static String GS_GET_UserLaunchParameters(GameInfo gameInfo)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodname, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            string userLaunchParams = GS_GET_UserLaunchParameters(gameInfo, null);

            GS_LogMessage(methodname, "- [DEPRECATED]", LogLevel.LOG_INFO);

            return userLaunchParams;
        }
        
        public static String GS_GET_UserLaunchParameters(GameInfo gameInfo, String userID)
        {
            GameSettings gs = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (gs != null)
            {
                return gs.ATT_UserLaunchParams;
            }

            // No settings for the game gives an empty string, never null. A stored null value is
            // still returned as null.
            return String.Empty;
        }

        public static GameScannerErrorCode GS_SET_LaunchParameters(GameInfo gameInfo, String newLaunchParams)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodname, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode errorCode = GS_SET_LaunchParameters(gameInfo, newLaunchParams, null);

            GS_LogMessage(methodname, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return errorCode;
        }

        public static GameScannerErrorCode GS_SET_LaunchParameters(GameInfo gameInfo, String newLaunchParams, String userID)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodname, string.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);

	        // The local list name comes from a newly created machine ID rather than GS_MID.
	        string newMID = GSUtilsObj.CreateMID();
            string newName = "LocalGameList_" + newMID;
            bool foundMatch = false;

            Guid invalidGuid = Guid.Empty;

            // The request is rejected only when all four identifiers are empty: display name,
            // EntryGUID, GameID and LaunchExe.
            if (gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == String.Empty)
            {
                if (gameInfo.INFO_EntryGUID == invalidGuid)
                {
                    if (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == String.Empty)
                    {
                        if (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == String.Empty)
                        {
                            GS_LogMessage(
                                "GS_SET_InteractTime",
                                GameScannerErrorCode.GS_BAD_INFO.ToString(),
                                    LogLevel.LOG_INFO);

                            GS_LogMessage(methodname, "- return: [bad info]", LogLevel.LOG_INFO);                            

                            return GameScannerErrorCode.GS_BAD_INFO;
                        }
                    }
                }
            }

            // The user list and the local list are loaded, changed and saved under storageLock.
            GameSignatureList gul = null;
            GameSignatureList localGameList = null;

            lock (storageLock)
            { 
                gul = GetPerUserGameList(userID);
                localGameList = GameSignatureList.Load(newName, localGameListSpec);

                if (localGameList != null)
                {
                    // The loop walks _LocalGameList, not the list just loaded. A match then saves
                    // _LocalGameList under the loaded list's name.
                    foreach (GameSignature tmpSig in _LocalGameList)
                    {
                        // A match needs either equal non-empty EntryGUIDs, or an equal non-empty
                        // LaunchExe compared case-sensitively. The local list is tried first, and
                        // the user list is searched only if the local list had no match.
                        if ((gameInfo.INFO_EntryGUID != invalidGuid && gameInfo.INFO_EntryGUID == tmpSig.EntryGUID) || 
                            ((gameInfo.INFO_LaunchExe == tmpSig.LaunchExe) && (!String.IsNullOrEmpty(gameInfo.INFO_LaunchExe))))
                        {
                            tmpSig.LaunchParams = newLaunchParams;
                            localGameList.SignatureList = _LocalGameList;
                            localGameList.Save(newName, localGameListSpec);
                            foundMatch = true;
                            break;
                        }
                    }
                }

                if (gul != null)
                {
                    if (!foundMatch)
                    {
                        foreach (GameSignature tmpSig in gul.SignatureList)
                        {
                            if ((gameInfo.INFO_EntryGUID != invalidGuid && gameInfo.INFO_EntryGUID == tmpSig.EntryGUID) || 
                                ((gameInfo.INFO_LaunchExe == tmpSig.LaunchExe) && (!String.IsNullOrEmpty(gameInfo.INFO_LaunchExe))))
                            {
                                tmpSig.LaunchParams = newLaunchParams;
                                SetPerUserGameList(userID, gul);
                                foundMatch = true;
                                break;
                            }    
                        }
                    }
                }
            }

            if (foundMatch)
            {
                GS_LogMessage(
                    "GS_SET_LaunchParameters",
                    "Launch Parameters updated " + newLaunchParams,
                        LogLevel.LOG_INFO);

                GS_LogMessage(methodname, "- return: [success]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
            else
            {
                GS_LogMessage(
                    "GS_SET_LaunchParameters",
                    "Game not found",
                        LogLevel.LOG_INFO);

                GS_LogMessage(methodname, "- return: [game not found]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_GAME_NOT_FOUND;
            }
        }

        #region notifies
        
        #region User game list
		private static void Handle_UserGameListXMLUpdatedNotify(GameSignatureList loadedUGLList, String userID)
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+", LogLevel.LOG_INFO);
            // The notification goes out only when a handler is attached and a user is named.
            if (GS_UserGameListXMLUpdatedNotifyEx != null)
            {
                if (userID != null)
                {
                    GS_LogMessage(methodName, String.Format("Calling GS_UserGameListXMLUpdatedNotifyEx() with userID: {0}", userID), LogLevel.LOG_INFO);
                    GS_UserGameListXMLUpdatedNotifyEx(null, new GSGameSignatureListEventArgs(userID, loadedUGLList));
                }
                else
                    GS_LogMessage(methodName, "Skipping call to GS_UserGameListXMLUpdatedNotifyEx() since user is [null].", LogLevel.LOG_INFO);
            }

            GS_LogMessage(methodName, "-", LogLevel.LOG_INFO);
        }
        #endregion //user game list

        #region per-user settings

        private static void Handle_GameSettingsUpdatedNotify(GameSettings gsi, String userID)
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+", LogLevel.LOG_INFO);

            if (GS_SettingsListUpdateNotifyEx != null)
            {
                GS_LogMessage(methodName, String.Format("Calling GS_SettingsListUpdateNotifyEx() with userID: {0}", 
                    userID == null ? String.Empty : userID), LogLevel.LOG_INFO);

                // The handler gets null as the sender. The userID may be null here, unlike the
                // game-list notify.
                GS_SettingsListUpdateNotifyEx(null, new GSGameSettingsItemEventArgs(userID, gsi));
            }

            GS_LogMessage(methodName, "-", LogLevel.LOG_INFO);
        }

        #endregion //settings

        #region events

        /// <summary>
        /// Event handler when a game is started
        /// </summary>
        /// <param name="gameGuid"></param>
        /// <param name="exePathPtr"></param>
        /// <param name="exePathLength"></param>
        private static void GameStartedNotify(System.Guid gameGuid, IntPtr exePathPtr, int exePathLength)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GameStartedNotify(gameGuid, exePathPtr, exePathLength, null);
        }


        /// <summary>
        /// Event handler when a game is started
        /// </summary>
        /// <param name="gameGuid"></param>
        /// <param name="exePathPtr"></param>
        /// <param name="exePathLength"></param>
        private static void GameStartedNotify(System.Guid gameGuid, IntPtr exePathPtr, int exePathLength, String userID)
        {
            try
            {
                // exePathLength is the length in bytes of UTF-8 data at exePathPtr. A negative
                // value makes the array allocation throw, and the catch below logs it.
                byte[] buffer = new byte[exePathLength];
                Marshal.Copy(exePathPtr, buffer, 0, exePathLength);
                String exePath = System.Text.Encoding.UTF8.GetString(buffer, 0, exePathLength);

                GS_LogMessage("GameStartedNotify", String.Format("Game Started: {0}, {1}", exePath, gameGuid), LogLevel.LOG_INFO);
                // An empty GUID ends the call after logging, and nothing is looked up.
                if (gameGuid == Guid.Empty)
                {
                    GS_LogMessage("GameStartedNotify", String.Format("Return on zero GUID."), LogLevel.LOG_INFO);
                    return;
                }

                // Find the game signature for the state notify
                GameSignature signature = null;
                GameSignature notifySignature = null;

                // find the GameSignature to be notified -- if one is not provided, check all users
                if (userID == null)
                {
                    Dictionary<string, StorageSpecification>.KeyCollection usersWithSpecs = perUserSpecs.Keys;
                    // With no user given, every user with a spec is searched. An unknown game is
                    // added for each of those users, and the last signature found or added is the
                    // one signalled.
                    foreach (String userWithSpec in usersWithSpecs)
                    {
                        GS_LogMessage("GameStartedNotify", 
							String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", userWithSpec, exePath), 
							LogLevel.LOG_INFO);

                        signature = GS_GetGameSignature(gameGuid, userWithSpec, exePath);

						// check the master list for the game so we can addto the user game list as neccessary
                        if (signature == null)
                        {
							GS_LogMessage("GameStartedNotify", "PM detected new game" + exePath, LogLevel.LOG_INFO);
							// A game that is not in the user's list is added through detection
							// when it starts.
							signature = GS_AddDetectedGameEx(exePath, userWithSpec);
                        }
                        else if (signature.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                        {
                            // Only entries that were auto-detected by exe path update the
                            // blacklist when they start.
                            GS_UpdateBlacklist(signature, userWithSpec);
                        }

                        if (signature != null)
                        {
                            notifySignature = signature;
                        }
                    }
                }
                else
                {
                    GS_LogMessage("GameStartedNotify",
                            String.Format("Calling GS_GetGameSignature with user ID {0} and path {1}", userID, exePath),
                            LogLevel.LOG_INFO);

                    signature = GS_GetGameSignature(gameGuid, userID, exePath);

                    // check the master list for the game so we can addto the user game list as neccessary
                    if (signature == null)
                    {
                        GS_LogMessage("GameStartedNotify", "PM detected new game" + exePath, LogLevel.LOG_INFO);
                        signature = GS_AddDetectedGameEx(exePath, userID);
                    }
                    else if (signature.DetectingMethod == GameSignature.DetectMethod.EXE_PATH_AUTODETECT)
                    {
                        GS_UpdateBlacklist(signature, userID);
                    }

                    if (signature != null)
                    {
                        notifySignature = signature;
                    }
                }

                if (notifySignature != null && GS_GameStartNotify != null)
                {
                    GS_LogMessage("GameStartedNotify", "Signaling game started: " + notifySignature.DisplayName, LogLevel.LOG_INFO);
                    GS_GameStartNotify(notifySignature, EventArgs.Empty);
                }
                else
                {
                    GS_LogMessage("GameStartedNotify", String.Format("No game signature found for path {0}", exePath), LogLevel.LOG_INFO);
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("GameStartedNotify", String.Format("exception: {0}", ex), LogLevel.LOG_INFO);
            }
        }

        /// <summary>
        /// Event handler when a game is stopped
        /// </summary>
        /// <param name="gameGuid"></param>
        /// <param name="exePathPtr"></param>
        /// <param name="exePathLength"></param>
        private static void GameStoppedNotify(System.Guid gameGuid, IntPtr exePathPtr, int exePathLength)
        {
            string methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GameStoppedNotify(gameGuid, exePathPtr, exePathLength, null);
        }


        /// <summary>
        /// Event handler when a game is stopped
        /// </summary>
        /// <param name="gameGuid"></param>
        /// <param name="exePathPtr"></param>
        /// <param name="exePathLength"></param>
        private static void GameStoppedNotify(System.Guid gameGuid, IntPtr exePathPtr, int exePathLength, String userID)
        {
            try
            {
                byte[] buffer = new byte[exePathLength];
                Marshal.Copy(exePathPtr, buffer, 0, exePathLength);
                String exePath = System.Text.Encoding.UTF8.GetString(buffer, 0, exePathLength);

                GS_LogMessage("GameStoppedNotify", String.Format("Game Stopped: {0}, {1}", exePath, gameGuid), LogLevel.LOG_INFO);
                Guid zero = new Guid();
                if (gameGuid == zero)
                {
                    GS_LogMessage("GameStoppedNotify", String.Format("Return on zero GUID."), LogLevel.LOG_INFO);
                    return;
                }

                GameSignature signature = null;
                if (userID == null)
                {
                    Dictionary<string, StorageSpecification>.KeyCollection usersWithSpecs = perUserSpecs.Keys;
                    // On stop, unlike on start, the search ends at the first user that has the
                    // game, and nothing is added.
                    foreach (String userWithSpec in usersWithSpecs)
                    {
                        signature = GS_GetGameSignature(gameGuid, userWithSpec, exePath);
                        if (signature != null)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    signature = GS_GetGameSignature(gameGuid, userID, exePath);
                }

                // The event is raised with the signature as the sender.
                if (signature != null && GS_GameStopNotify != null)
                {
                    GS_LogMessage("GameStoppedNotify", "Signaling game stopped: " + signature.DisplayName, LogLevel.LOG_INFO);
                    GS_GameStopNotify(signature, EventArgs.Empty);
                }
                else
                {
                    GS_LogMessage("GameStoppedNotify", String.Format("No game signature found for path {0}", exePath), LogLevel.LOG_INFO);
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("GameStoppedNotify", String.Format("exception: {0}", ex), LogLevel.LOG_INFO);
            }
        }
        #endregion //events
        #endregion //notifies
    }
}
