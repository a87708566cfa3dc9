/*
 * Turns native process-monitor callbacks for game start, game stop and child-process start into
 * managed events, and keeps per-user game settings in memory and on disk. The start and stop
 * handlers marshal a PM_Callback_Data_T and decode its UTF-8 game path. An empty game GUID goes
 * straight to the LoL start or stop signals. Any other GUID is resolved to a GameSignature for one
 * or all user profiles, and that signature is raised as a GameSignatureWithPid event.
 * PatcherUxFinishNotify refreshes one game's stored launch exe in three places in turn: the
 * in-memory local list, the stored local list, then each profile's user list. Settings updates
 * follow one path: GetPerUserGameSettingList (cache, then file), change one entry, then
 * SetPerUserGameSettingList (cache, then file). Locks nest as settingGetSetObj, then
 * perUserSettingObj, then storageLock (taken by GetPerUserSpec during the save).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Management;
using System.Text;
using System.Reflection;
using Ixtelin.Storage;
using Ixtelin;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        #region GameStarted/Stop

        /// <summary>
        /// Callback form with no user: passing a null userID makes the overload handle every known
        /// user profile.
        /// </summary>
        private static void GameStartedWithPIDNotify(IntPtr pStartEventData)
        {
            string method = MethodBase.GetCurrentMethod().Name;
            GameStartedWithPIDNotify(pStartEventData, null);
        }

        /// <summary>
        /// Handles a start event for one user profile, or for every profile when userID is null. It
        /// either raises the LoL start signal or resolves the game's signature, raises
        /// GS_GameStartWithPIDNotify once and records last-played.
        /// </summary>
        private static void GameStartedWithPIDNotify(IntPtr pStartEventData, string userID)
        {
            try
            {
                // The struct holds a pointer and a byte count, so the path bytes are copied and
                // decoded as UTF-8. A length of 0 gives an empty path. A negative length throws
                // and lands in the catch below.
                PM_Callback_Data_T startEventData = (PM_Callback_Data_T)Marshal.PtrToStructure(pStartEventData, typeof(PM_Callback_Data_T));

                byte[] buffer = new byte[startEventData.gamePathLength];
                Marshal.Copy(startEventData.gamePathPtr, buffer, 0, startEventData.gamePathLength);
                string gamePath = Encoding.UTF8.GetString(buffer, 0, startEventData.gamePathLength);

                var pGuid = startEventData.gameGuid;
                var pid = startEventData.gamePID;

                GS_LogMessage("GameStartedWithPIDNotify", "Game Started: " + gamePath);
                // The profiles are copied under storageLock, which guards perUserSpecs, so a
                // profile removed meanwhile cannot break the loops below.
                List<string> profiles;
                lock (storageLock)
                {
                    profiles = new List<string>(perUserSpecs.Keys);
                }
                // An empty GUID skips the signature lookup entirely. With no profiles and no
                // userID, nothing is signaled, and the method returns before the last-played
                // update.
                if (Guid.Empty == pGuid) // GameStart without Guid is a generic game start notification
                {
                    if (userID == null)
                    {
                        // Signal launch notification for every user profile
                        foreach (string storageKey in profiles)
                        {
                            if (GS_LOLStartNotify != null)
                            {
                                GS_LogMessage("GameStartedWithPIDNotify", "Signal  GS_LOLStartNotify");
                                GS_SignalLoLStarted(gamePath, storageKey, pid);
                            }
                        }
                    }
                    else
                    {
                        // Signal launch notification for provided user profile
                        if (GS_LOLStartNotify != null)
                        {
                            GS_LogMessage("GameStartedWithPIDNotify", "Signal  GS_LOLStartNotify");
                            GS_SignalLoLStarted(gamePath, userID, pid);
                        }
                    }

                    // We are done
                    return;
                }


                // gameSignature keeps the last non-null result over the profiles. With profiles A
                // and B both resolving, B's signature is the one signaled, and the event fires
                // only once whatever the profile count.
                GameSignature gameSignature = null;

                GameSignature gsObj = null;
                string result = String.Empty;
                if (userID == null)
                {
                    // Iterate the signature (GUID and path) for all accounts
                    foreach (string storageKey in profiles)
                    {
                        // The lookup uses the GUID and the path within this profile's data, so the
                        // same game can resolve differently per profile.
                        gsObj = GS_GetGameSignature(pGuid, storageKey, gamePath);

                        if (gsObj == null)
                        {
                            // Start Game - Detected by PM, but not found in list of Game Sigs
                            GS_LogMessage("GameStartedWithPIDNotify", "PM detected new game " + gamePath);
                            // A game the monitor reports but no list contains is added to this
                            // profile. If the add returns null, gameSignature keeps any earlier
                            // profile's result.
                            gsObj = GS_AddDetectedGameEx(gamePath, storageKey);
                        }

                        if (gsObj != null)
                        {
                            gameSignature = gsObj;
                        }
                    }
                }
                else
                {
                    // Iterate the signature (GUID and path) for this user account
                    gsObj = GS_GetGameSignature(pGuid, userID, gamePath);
                    if (gsObj == null)
                    {
                        // Start Game - Detected by PM, but not found in list of Game Sigs
                       GS_LogMessage("GameStartedWithPIDNotify", "PM detected new game " + gamePath);
                        gsObj = GS_AddDetectedGameEx(gamePath, userID);
                    }

                    if (gsObj != null)
                    {
                        gameSignature = gsObj;
                    }
                }

                // Last-played is only written when GS_GameStartWithPIDNotify has a handler. The time is taken
                // once, so every account gets the same value.
                if (gameSignature != null && GS_GameStartWithPIDNotify != null)
                {
                    GameSignatureWithPid signatureWithPid = new GameSignatureWithPid();
                    signatureWithPid.signature = gameSignature;
                    signatureWithPid.pid = pid;

                    GS_LogMessage("GameStartedWithPIDNotify", String.Format("Signaling game started: {0}, pid={1}",
                                                                            gameSignature.DisplayName, pid));
                    GS_GameStartWithPIDNotify(signatureWithPid, EventArgs.Empty);

                    // The four identifying fields are copied from the signature so
                    // GS_SET_LastPlayedGame can find the matching game in each profile.
                    GameInfo gameInfo = new GameInfo();
                    {
                        gameInfo.INFO_DisplayName   =  gameSignature.DisplayName;
                        gameInfo.INFO_EntryGUID     =  gameSignature.EntryGUID;
                        gameInfo.INFO_GameID        =  gameSignature.GameID;
                        gameInfo.INFO_LaunchExe     =  gameSignature.LaunchExe;
                    }

                    DateTime LastPlayed = DateTime.Now;

                    // Last-played is written for every profile in the copy, including when a
                    // single userID was given.
                    foreach (string account in profiles)
                    {
                        GS_LogMessage("GameStartedWithPIDNotify", String.Format("Set last played time for user {0} and game {1}", account, gameSignature.DisplayName));
                        GS_SET_LastPlayedGame(gameInfo, LastPlayed, account);
                    }
                }
                else
                {
                    GS_LogMessage("GameStartedWithPIDNotify", String.Format("No game signature found for path {0}", gamePath));
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from marshalling, is logged by message only and not
                // rethrown.
                GS_LogMessage("GameStartedWithPIDNotify", String.Format("Exception in GameStartedWithPIDNotify: {0}", e.Message) );
            }
        }

        private static void GameStoppedWithPIDNotify(IntPtr pStopEventData)
        {
            string method = MethodBase.GetCurrentMethod().Name;
            GameStoppedWithPIDNotify(pStopEventData, null);
        }

        /// <summary>
        /// Handles a stop event like the start handler, with these differences. It walks
        /// perUserSpecs.Keys directly. It stops at the first profile that resolves a signature. It
        /// does not add unknown games and writes no last-played time.
        /// </summary>
        private static void GameStoppedWithPIDNotify(IntPtr pStopEventData, string userID)
        {
            try
            {
                PM_Callback_Data_T stopEventData = (PM_Callback_Data_T)Marshal.PtrToStructure(pStopEventData, typeof(PM_Callback_Data_T));

                byte[] buffer = new byte[stopEventData.gamePathLength];
                Marshal.Copy(stopEventData.gamePathPtr, buffer, 0, stopEventData.gamePathLength);
                string gamePath = Encoding.UTF8.GetString(buffer, 0, stopEventData.gamePathLength);

                var pGuid = stopEventData.gameGuid;
                var pid = stopEventData.gamePID;

                GS_LogMessage("GameStoppedWithPIDNotify", "Game Stopped: " + gamePath);

                Guid EmptyGuid = Guid.Empty;
                GameSignature gameSignature = null;

                if (Guid.Empty == pGuid) // GameStop without Guid is a generic game stop notification
                {
                    // With no userID, the LoL stop signal is sent once per profile key. The log
                    // text reuses the start handler's tag.
                    if (userID == null)
                    {
                        // Signal stop notification for every user profile
                        foreach (string storageKey in perUserSpecs.Keys)
                        {
                            if (GS_LOLStopNotify != null)
                            {
                                GS_LogMessage("GameStartedWithPIDNotify", "Signal  GS_SignalLoLStopped");
                                GS_SignalLoLStopped(gamePath, storageKey, pid);
                            }
                        }
                    }
                    else
                    {
                        // Signal stop notification for provided user profile
                        if (GS_LOLStopNotify != null)
                        {
                            GS_LogMessage("GameStartedWithPIDNotify", "Signal  GS_SignalLoLStopped");
                            GS_SignalLoLStopped(gamePath, userID, pid);
                        }
                    }

                    // We are done
                    return;
                }


                if (userID == null)
                {
                    // The first profile in dictionary enumeration order that knows the GUID and
                    // path decides which signature is signaled.
                    foreach (string storageKey in perUserSpecs.Keys)
                    {
                        gameSignature = GS_GetGameSignature(pGuid, storageKey, gamePath);
                        if (gameSignature != null)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    gameSignature = GS_GetGameSignature(pGuid, userID, gamePath);
                }

                // GS_GameStopWithPIDNotify only fires when a signature is known. An unknown path is
                // logged and ignored.
                if (gameSignature != null && GS_GameStopWithPIDNotify != null)
                {
                    GameSignatureWithPid signatureWithPid = new GameSignatureWithPid();
                    signatureWithPid.signature = gameSignature;
                    signatureWithPid.pid = pid;

                    GS_LogMessage("GameStoppedWithPIDNotify", String.Format("Signaling game stopped: {0}, pid={1}",
                                                                            gameSignature.DisplayName, pid));
                    GS_GameStopWithPIDNotify(signatureWithPid, EventArgs.Empty);
                }
                else
                {
                    GS_LogMessage("GameStoppedWithPIDNotify", String.Format("No game signature found for path {0}", gamePath));
                }
            }
            catch (Exception e)
            {
                GS_LogMessage("GameStoppedWithPIDNotify", String.Format("Exception GameStoppedWithPIDNotify: {0}", e.Message) );
            }
        }

        #endregion

        #region User account functionality

        /// <summary>
        /// Looks up a profile's storage specification by lowercased id, so it matches only keys
        /// stored in lowercase. It returns null for a null or empty id or an unknown key. Monitor
        /// is reentrant, so callers already holding storageLock can call it.
        /// </summary>
        private static StorageSpecification GetPerUserSpec(string id)
        {
            StorageSpecification storageSpec = null;

            if (!String.IsNullOrEmpty(id))
            {
                string storageKey = id.ToLower();

                Monitor.Enter(storageLock);
                try
                {
                    if (perUserSpecs.ContainsKey(storageKey))
                    {
                        storageSpec = perUserSpecs[storageKey];
                    }
                }
                finally
                {
                    Monitor.Exit(storageLock);
                }
            }

            return storageSpec;
        }

        /// <summary>
        /// Used for cases where the client was closed down without executing the previous cleanup code because 
        /// then the relevant records should be cleaned up by the library to avoid lock up
        /// </summary>
        /// <param name="clientInstance"></param>
        public void HandleClientDisconnect(int clientInstance)
        {
            // Drops the client's entry from perClientUserID, then removes the first profile in
            // perUserSpecs that no remaining client maps to, compared without case. Example:
            // clients 1→"a" and 2→"b" with profiles a and b; disconnecting 2 leaves "b"
            // unreferenced, so profile b is removed.
            Monitor.Enter(storageLock);
            try
            {
                perClientUserID.Remove(clientInstance);
                // The values are read after the Remove, so the disconnected client's user ID no
                // longer counts as a reference.
                ICollection<string> userIDValues = perClientUserID.Values;

                ICollection<string> userIDs = perUserSpecs.Keys;
                bool found = false;

                foreach (string userID in userIDs)
                {
                    found = false;
                    foreach (string user in userIDValues)
                    {
                        if (string.Compare(userID, user, true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // leaving with Monitor to be releases by finally
                        perUserSpecs.Remove(userID);
                        // The loop ends right after the Remove, so the Keys enumeration never
                        // continues over a changed dictionary. As a result, at most one
                        // unreferenced profile is removed per call.
                        break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(storageLock);
            }
        }

        #endregion
        /// <summary>
        /// Child-process callback: decodes two UTF-8 byte buffers, the child's exe path and the
        /// path of the game it belongs to. It then raises GS_ChildStartNotify with both PIDs.
        /// </summary>
        private static void ChildStartNotify(uint pid, IntPtr exePathPtr, int exePathLength, uint gamePid, IntPtr gamePathPtr, int gamePathLength)
        {
            try
            {
                byte[] bytes = new byte[exePathLength];
                Marshal.Copy(exePathPtr, bytes, 0, exePathLength);
                string path = Encoding.UTF8.GetString(bytes, 0, exePathLength);
                byte[] bytes1 = new byte[gamePathLength];
                Marshal.Copy(gamePathPtr, bytes1, 0, gamePathLength);
                string gamePath = Encoding.UTF8.GetString(bytes1, 0, gamePathLength);

                GS_LogMessage("ChildStartNotify", string.Format("Child started, pid={0}, path={1}",
                                                            pid, path == null ? string.Empty : path));

                // The child-process event is only built when GS_ChildStartNotify has a handler. The null checks
                // keep the event fields non-null for the handler.
                if (GS_ChildStartNotify != null)
                {
                    ChildStartPathPid pidPathObj = new ChildStartPathPid();
                    {
                        pidPathObj.pid = pid;
                        pidPathObj.path = path == null ? string.Empty : path;
                        pidPathObj.gamePid = gamePid;
                        pidPathObj.gamePath = gamePath == null ? string.Empty : gamePath;
                    }

                    GS_LogMessage("GS_ChildStartNotify", "Signaling child started: " + pidPathObj.path);
                    GS_ChildStartNotify(pidPathObj, EventArgs.Empty);
                }
                GS_LogMessage("ChildStartNotify", string.Format("Exited."));
            }
            catch (Exception e)
            {
                // Unlike the start and stop handlers, this logs the whole exception text,
                // including the stack trace, and swallows it.
                GS_LogMessage("ChildStartNotify", string.Format("Exception : {0}", e));
            }
        }

        /// <summary>
        /// Refreshes the launch exe and default exe folder of the game with the entry GUID below
        /// after the patcher finishes. It tries the in-memory local list, then the stored local
        /// list, then every profile's user list. signalled turns true only when one of the first
        /// two saved an update, and that skips the later tries.
        /// </summary>
        private static void PatcherUxFinishNotify()
        {
            GS_LogMessage("PatcherUxFinishNotify", string.Format("begin."));
            // Stored lists are keyed by a prefix plus the machine ID from CreateMID, so the same
            // key is rebuilt on every call.
            string mid = GSUtilsObj.CreateMID();
            string lglStorageKey = "LocalGameList_" + mid;
            bool signalled = false;

            // Entry GUID compared against each list item's EntryGUID to find the game whose exe
            // path is refreshed.
            Guid gLOLEntryGUID = new Guid("28BA5B27-1D1A-41F7-B532-019EC04B78BC");

            // first try in memory _LocalGameList
            // checking _LocalGameList in memory before a potential  _Scanning_In_Progress
            // because game/glm list is discovered at the beginning of the scan so we want to update it if is found there
            if (_LocalGameList != null && _LocalGameList.Count > 0)
            {
                foreach (GameSignature gs in _LocalGameList)
                {
                    if (gs.EntryGUID == gLOLEntryGUID)
                    {
                        GS_LogMessage("PatcherUxFinishNotify", "Riot game LOL found in LGL _LocalGameList");
                        // An item is changed only when both paths are non-empty and differ
                        // ignoring case. For example, "C:\G\a.exe" against "c:\g\A.EXE" counts as
                        // equal and leaves the item untouched. An unchanged match does not break,
                        // so later items with the same GUID are still checked.
                        string newFullPath = GetUpdatedLOLFullPath(gs.LaunchExe);
                        if (!string.IsNullOrEmpty(newFullPath) && !string.IsNullOrEmpty(gs.LaunchExe) &&
                            string.Compare(newFullPath, gs.LaunchExe, true) != 0)
                        {
                            GS_LogMessage("PatcherUxFinishNotify ", string.Format("LOL Game exe has been change in _LocalGameList: lolExePath = {0}, gs.LaunchExe = {1}",
                                                    newFullPath, gs.LaunchExe));
                            gs.LaunchExe = newFullPath;
                            gs.DefaultFolderExe = ExtractDefaultFolderExeFromPath(newFullPath);

                            // During a scan, the in-memory item keeps the new path but nothing is
                            // saved and signalled stays false. The stored-list try is then skipped
                            // because it also requires no scan, and the user-list try runs.
                            if (_Scanning_In_Progress)
                            {
                                // breaking as LGL and _LocalGameList would be already updated with this new value
                                break;
                            }
                            else
                            {
                                // Saves the in-memory _LocalGameList, which now holds the changed
                                // item, under the "LocalGameList" name.
                                GS_SaveLocalGameList("LocalGameList");
                                signalled = true;
                                break;
                            }
                        }
                    }
                }
            }


            if (!signalled)
            {
                // second try in memory LGL
                if (!_Scanning_In_Progress)
                {
                    GameSignatureList gsl = null;

                    // Only the load from storage is done under storageLock. The search and change
                    // that follow work on the loaded copy.
                    Monitor.Enter(storageLock);
                    try
                    {
                        gsl = GameSignatureList.Load(lglStorageKey, localGameListSpec);
                    }
                    finally
                    {
                        Monitor.Exit(storageLock);
                    }

                    if (gsl != null)
                    {
                        foreach (GameSignature gs in gsl.SignatureList)
                        {
                            if (gs.EntryGUID == gLOLEntryGUID)
                            {
                                GS_LogMessage("PatcherUxFinishNotify", "Riot game LOL found in LGL file");
                                string newFullPath = GetUpdatedLOLFullPath(gs.LaunchExe);
                                if (!string.IsNullOrEmpty(newFullPath) && !string.IsNullOrEmpty(gs.LaunchExe) &&
                                    string.Compare(newFullPath, gs.LaunchExe, true) != 0)
                                {
                                    GS_LogMessage("PatcherUxFinishNotify ", string.Format("LOL Game exe has been change in LGL file: lolExePath = {0}, gs.LaunchExe = {1}",
                                                           newFullPath, gs.LaunchExe));
                                    gs.LaunchExe = newFullPath;
                                    gs.DefaultFolderExe = ExtractDefaultFolderExeFromPath(newFullPath);

                                    // The scan flag is read again after the load, and an update
                                    // found during a scan is left unsaved here.
                                    if (_Scanning_In_Progress)
                                    {
                                        // breaking as _LocalGameList would evntually to be updated during this new scan
                                        break;
                                    }
                                    else
                                    {
                                        // The loaded list replaces _LocalGameList before the save,
                                        // so memory and storage both hold the file's list with the
                                        // new path.
                                        _LocalGameList = gsl.SignatureList;
                                        GS_SaveLocalGameList("LocalGameList");
                                        signalled = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // third try in memory UGL
            if (!signalled)
            {
                string uglStorageKey = "UserGameList_" + mid;

                // Every profile is checked, and there is no break. Each matching entry in each
                // profile's user list is updated, saved and announced on its own.
                var userList = perUserSpecs.Keys;

                foreach (var userName in userList)
                {
                    GameSignatureList gsl = GetPerUserGameList(userName);

                    GS_LogMessage("PatcherUxFinishNotify", string.Format("Check UGL for userid {0}", userName));

                    if (gsl != null)
                    {
                        foreach (GameSignature gs in gsl.SignatureList)
                        {
                            if (gs.EntryGUID == gLOLEntryGUID)
                            {
                                GS_LogMessage("PatcherUxFinishNotify", string.Format("LOL game found in UGL for userID {0} ", userName));
                                string newFullPath = GetUpdatedLOLFullPath(gs.LaunchExe);
                                if (!string.IsNullOrEmpty(newFullPath) && !string.IsNullOrEmpty(gs.LaunchExe) &&
                                    string.Compare(newFullPath, gs.LaunchExe, true) != 0)
                                {
                                    GS_LogMessage("PatcherUxFinishNotify ", string.Format("LOL Game exe has been change in UGL for userID {0}: lolExePath = {1}, gs.LaunchExe = {2}",
                                                            userName, newFullPath, gs.LaunchExe));
                                    gs.LaunchExe = newFullPath;
                                    gs.DefaultFolderExe = ExtractDefaultFolderExeFromPath(newFullPath);

                                    // The changed list is written back for that profile before
                                    // listeners are told it changed.
                                    SetPerUserGameList(userName, gsl);
                                    Handle_UserGameListXMLUpdatedNotify(gsl, userName);
                                }
                            }
                        }
                    }
                }

            }
            GS_LogMessage("PatcherUxFinishNotify", String.Format("Exited."));
        }

        /// <summary>
        /// Picks the install folder for this OS. A 32-bit OS uses DefaultFolder32 when it is set,
        /// and otherwise DefaultFolder is used. A null signature gives null.
        /// </summary>
        private static string GetDefaultFolder6432(GameSignature gs)
        {
            if( gs == null )
                return null;

            // operating system is 32 bits 
            if (!Is64BitOperatingSystem && !string.IsNullOrEmpty(gs.DefaultFolder32))
            {
                return gs.DefaultFolder32;
            }
            return gs.DefaultFolder;
        }

        /// <summary>
        /// Same choice as GetDefaultFolder6432, applied to the default exe folder:
        /// DefaultFolderExe32 on a 32-bit OS when it is set, else DefaultFolderExe.
        /// </summary>
        private static string GetDefaultFolderExe6432(GameSignature gs)
        {
            if (gs == null )
                return null;
 
            // operating system is 32 bits 
            if (!Is64BitOperatingSystem && !string.IsNullOrEmpty(gs.DefaultFolderExe32))
            {
                return gs.DefaultFolderExe32;
            }
            return gs.DefaultFolderExe;
        }


        /// <summary>
        /// Returns a user's settings list from the cache, or else from the settings file, caching a
        /// file hit. An empty userID falls back to the last logged-in user. Keys are lowercased, so
        /// "Bob" and "bob" share an entry. With neither ID available it returns null.
        /// </summary>
        private static GameSettingsList GetPerUserGameSettingList(string userID)
        {
            string method = MethodBase.GetCurrentMethod().Name;

            // Null key is considered for the last user that has logged in
            var storageKey = string.IsNullOrEmpty(userID) ? (string.IsNullOrEmpty(_AppManager.uniqueIDLast) ? null : _AppManager.uniqueIDLast.ToLower()) : userID.ToLower();
            if (string.IsNullOrEmpty(storageKey))
                return null;

            GameSettingsList gsl = null;

            Monitor.Enter(perUserSettingObj);
            try
            {
                // check if we have an instance for this user account ...
                if (perUserSettings.ContainsKey(storageKey))
                {
                    gsl = perUserSettings[storageKey];
                }

                // .. otherwise check if is not saved to xml setting file for this user account
                if (gsl == null)
                {
                    // The original userID is passed, and the file loader applies the same fallback
                    // and lowercasing, so it resolves the same key. A null result is not cached,
                    // so the next call reads the file again.
                    gsl = GetPerUserGameSettingListFromSettingFile(userID);
                    if (gsl != null)
                    {
                        GS_LogMessage(method, string.Format("setting list found in read file for user ID {0}", userID));

                        perUserSettings[storageKey] = gsl;
                    }
                }
            }
            finally
            {
                Monitor.Exit(perUserSettingObj);
            }

            return gsl;
        }

        /// <summary>
        /// Stores a user's settings list in the cache and in the settings file, keyed like the
        /// getter. An empty key or a null list is ignored with no error.
        /// </summary>
        private static void SetPerUserGameSettingList(string userID, GameSettingsList settingList)
        {
            string method = MethodBase.GetCurrentMethod().Name;

            // Null key is considered for the last user that has logged in
            var storageKey = string.IsNullOrEmpty(userID) ? (string.IsNullOrEmpty(_AppManager.uniqueIDLast) ? null : _AppManager.uniqueIDLast.ToLower()) : userID.ToLower();
            if (string.IsNullOrEmpty(storageKey) || settingList == null )
                return;

            Monitor.Enter(perUserSettingObj);
            try
            {
                // both in memory list
                perUserSettings[storageKey] = settingList;
                // and saved to the setting file
                SavePerUserGameSettingListToSettingFile(storageKey, settingList);
            }
            finally
            {
                Monitor.Exit(perUserSettingObj);
            }
        }

        /// <summary>
        /// Loads a user's settings list from storage. It uses the profile's own storage
        /// specification if one exists, else the shared gameSettingsListSpec. ProjectFolder on the
        /// shared spec is set to this user's folder first, even when the profile's spec is then
        /// used.
        /// </summary>
        private static GameSettingsList GetPerUserGameSettingListFromSettingFile(string userID)
        {
            // Null key is considered for the last user that has logged in
            var storageKey = string.IsNullOrEmpty(userID) ? (string.IsNullOrEmpty(_AppManager.uniqueIDLast) ? null : _AppManager.uniqueIDLast.ToLower()) : userID.ToLower();
            if (string.IsNullOrEmpty(storageKey))
                return null;

            string mid = GSUtilsObj.CreateMID();
            string gslStorageKey = "GameSettingsList_" + mid;

            gameSettingsListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(storageKey);
            StorageSpecification storageSpec = GetPerUserSpec(storageKey);
            if (storageSpec == null)
                storageSpec = gameSettingsListSpec;

            GameSettingsList gsl = GameSettingsList.Load(gslStorageKey, storageSpec);
            return gsl;
        }

        /// <summary>
        /// Saves a settings list with the same spec choice as the loader. userID is used as given
        /// here, and GetPerUserSpec lowercases it itself. A null list is ignored.
        /// </summary>
        private static void SavePerUserGameSettingListToSettingFile(string userID, GameSettingsList settingList)
        {
            string method = MethodBase.GetCurrentMethod().Name;
            if (settingList == null)
                return;

            string mid = GSUtilsObj.CreateMID();
            string gslStorageKey = "GameSettingsList_" + mid;

            gameSettingsListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
            StorageSpecification storageSpec = GetPerUserSpec(userID);
            if (storageSpec == null)
                storageSpec = gameSettingsListSpec;

            settingList.Save(gslStorageKey, storageSpec);
        }


        #region GS - SETTINGS functions

        /// <summary>
        /// Overload with no user: null makes the settings land in the last logged-in user's list.
        /// </summary>
        private static GameScannerErrorCode GS_SETTINGS_SetGameSettings(
            GameSignature.GameAttribute attribute, GameSettings newSettings, bool signal)
        {
            string method = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(method, "+ [DEPRECATED (no user id provided)]");
            GameScannerErrorCode error = GS_SETTINGS_SetGameSettings(attribute, newSettings, signal, null);
            GS_LogMessage(method, "- [DEPRECATED]");

            return error;
        }

        /// <summary>
        /// Finds or creates the settings entry for one game in the user's list, copies one
        /// attribute (or ALL) from newSettings, saves the list and raises the settings-updated
        /// notification.
        /// </summary>
        private static GameScannerErrorCode GS_SETTINGS_SetGameSettings(
            GameSignature.GameAttribute attribute, GameSettings newSettings, bool signal, string userID)
        {
            string method = MethodBase.GetCurrentMethod().Name;

            GS_LogMessage(method, "+ (userID = [" + (userID == null ? "<none provided>" : userID) + "])");
            GS_LogMessage(method, "Updating: " + newSettings.INFO_DisplayName + " (" + newSettings.INFO_LaunchExe + ")");

            bool bNotify = false;
            GameSettings foundOrNewGS = null;
            Guid noGuid = Guid.Empty;

            // The call is rejected only when all four identifying fields are empty. For example, a
            // request with only GameID "123" set goes on to matching.
            if (newSettings.INFO_DisplayName == null || newSettings.INFO_DisplayName == String.Empty)
            {
                if (newSettings.INFO_EntryGUID == noGuid)
                {
                    if (newSettings.INFO_GameID == null || newSettings.INFO_GameID == String.Empty)
                    {
                        if (newSettings.INFO_LaunchExe == null || newSettings.INFO_LaunchExe == String.Empty)
                        {
                            GS_LogMessage("GS_SetGameSettings", GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO.ToString());
                            GS_LogMessage(method, "- return: [not enough info]");
                            return GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO;
                        }
                    }
                }
            }

            bool bFoundSomething = false;

            // settingGetSetObj covers the whole read-change-write, so two concurrent updates
            // cannot both remove and re-add the same entry.
            Monitor.Enter(settingGetSetObj);
            try
            {
                GameSettingsList gsl = GetPerUserGameSettingList(userID);

                if (gsl != null && gsl.SettingsList != null)
                {
                    // The loop walks over a copy, because a match is removed from SettingsList
                    // inside it. A match is tried by entry GUID (both non-empty), then by launch
                    // exe without case, then by exact non-empty game ID. The first rule that hits
                    // in list order wins.
                    GameSettings[] copyGS = new GameSettings[gsl.SettingsList.Count];
                    gsl.SettingsList.CopyTo(copyGS);
                    foreach (GameSettings savedSettingsItem in copyGS)
                    {
                        if (savedSettingsItem.INFO_EntryGUID != noGuid && newSettings.INFO_EntryGUID != noGuid && savedSettingsItem.INFO_EntryGUID == newSettings.INFO_EntryGUID)
                        {
                            bFoundSomething = true;
                            foundOrNewGS = savedSettingsItem;
                            gsl.SettingsList.Remove(savedSettingsItem);
                            break;
                        }

                        // Launch exes are compared after ToUpper, so "C:\Game.exe" matches
                        // "c:\GAME.EXE". An empty saved exe never matches.
                        if (savedSettingsItem.INFO_LaunchExe != null && newSettings.INFO_LaunchExe != null &&
                            savedSettingsItem.INFO_LaunchExe.ToUpper() == newSettings.INFO_LaunchExe.ToUpper() && savedSettingsItem.INFO_LaunchExe != String.Empty)
                        {
                            bFoundSomething = true;
                            foundOrNewGS = savedSettingsItem;
                            gsl.SettingsList.Remove(savedSettingsItem);
                            break;
                        }

                        if (savedSettingsItem.INFO_GameID != null && newSettings.INFO_GameID != null && savedSettingsItem.INFO_GameID == newSettings.INFO_GameID && savedSettingsItem.INFO_GameID != String.Empty)
                        {
                            bFoundSomething = true;
                            foundOrNewGS = savedSettingsItem;
                            gsl.SettingsList.Remove(savedSettingsItem);
                            break;
                        }
                    }

                    // A new entry gets only the four identifying fields. Its other attributes keep
                    // GameSettings defaults until the switch below sets one.
                    if (!bFoundSomething)
                    {
                        foundOrNewGS = new GameSettings();
                        foundOrNewGS.INFO_DisplayName = newSettings.INFO_DisplayName;
                        foundOrNewGS.INFO_EntryGUID = newSettings.INFO_EntryGUID;
                        foundOrNewGS.INFO_GameID = newSettings.INFO_GameID;
                        foundOrNewGS.INFO_LaunchExe = newSettings.INFO_LaunchExe;

                        GS_LogMessage("GS_SetGameSettings", "No Item Found - Create new item.");
                    }
                }
                else
                {
                    // With no stored list, a fresh list is built. It becomes the user's list only
                    // once it is saved below.
                    gsl = new GameSettingsList();
                    foundOrNewGS = new GameSettings();
                    foundOrNewGS.INFO_DisplayName = newSettings.INFO_DisplayName;
                    foundOrNewGS.INFO_EntryGUID = newSettings.INFO_EntryGUID;
                    foundOrNewGS.INFO_GameID = newSettings.INFO_GameID;
                    foundOrNewGS.INFO_LaunchExe = newSettings.INFO_LaunchExe;

                    GS_LogMessage("GS_SetGameSettings", "No List Found - Create new list");
                }

                // An attribute with no case here leaves bNotify false. Then nothing is added,
                // saved or signaled, and the method still returns GS_SUCCESS.
                switch (attribute)
                {
                    case GameSignature.GameAttribute.ALIAS:
                        foundOrNewGS.ATT_DisplayAlias = newSettings.ATT_DisplayAlias;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Alias: " + foundOrNewGS.ATT_DisplayAlias);
                        break;

                    case GameSignature.GameAttribute.FAVORITE_STATE:
                        foundOrNewGS.ATT_IsFavorite = newSettings.ATT_IsFavorite;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Favorite: " + foundOrNewGS.ATT_IsFavorite);
                        break;

                    case GameSignature.GameAttribute.HIDDEN_STATE:
                        foundOrNewGS.ATT_IsHidden = newSettings.ATT_IsHidden;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Hidden: " + foundOrNewGS.ATT_IsHidden);
                        break;

                    case GameSignature.GameAttribute.OVERLAY_STATE:
                        foundOrNewGS.ATT_IsOverlayON = newSettings.ATT_IsOverlayON;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Overlay: " + foundOrNewGS.ATT_IsOverlayON);
                        break;

                    case GameSignature.GameAttribute.HWBOOST_STATE:
                        foundOrNewGS.ATT_IsHWBoostON = newSettings.ATT_IsHWBoostON;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - HWBoost: " + foundOrNewGS.ATT_IsHWBoostON);
                        break;

                    case GameSignature.GameAttribute.ENTRY_GUID:
                        foundOrNewGS.INFO_EntryGUID = newSettings.INFO_EntryGUID;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - GUID: " + foundOrNewGS.INFO_EntryGUID);
                        break;

                    case GameSignature.GameAttribute.WORKING_DIR:
                        foundOrNewGS.ATT_WorkingDirectory = newSettings.ATT_WorkingDirectory;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - WorkingDirectory: " + foundOrNewGS.ATT_WorkingDirectory);
                        break;

                    case GameSignature.GameAttribute.TOTAL_PLAYED_TIME:
                        foundOrNewGS.ATT_UserTotalPlayedTime = newSettings.ATT_UserTotalPlayedTime;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - TotalPlayedTime: " + foundOrNewGS.ATT_UserTotalPlayedTime);
                        break;

                    case GameSignature.GameAttribute.LAST_INTERACT_TIME:
                        foundOrNewGS.ATT_UserLastInteractTime = newSettings.ATT_UserLastInteractTime;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - ATT_LastInteractTime: " + foundOrNewGS.ATT_UserLastInteractTime);
                        break;

                    case GameSignature.GameAttribute.LAUNCH_PARAMS:
                        foundOrNewGS.ATT_UserLaunchParams = newSettings.ATT_UserLaunchParams;
                        bNotify = true;

                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - ATT_LastInteractTime: " + foundOrNewGS.ATT_UserLastInteractTime);
                        break;

                    // ALL overwrites each attribute and identifying field assigned below from
                    // newSettings in one step, then logs them.
                    case GameSignature.GameAttribute.ALL:
                        foundOrNewGS.ATT_DisplayAlias = newSettings.ATT_DisplayAlias;
                        foundOrNewGS.ATT_WorkingDirectory = newSettings.ATT_WorkingDirectory;
                        foundOrNewGS.ATT_UserTotalPlayedTime = newSettings.ATT_UserTotalPlayedTime;
                        foundOrNewGS.ATT_IsFavorite = newSettings.ATT_IsFavorite;
                        foundOrNewGS.ATT_IsHidden = newSettings.ATT_IsHidden;
                        foundOrNewGS.ATT_IsOverlayON = newSettings.ATT_IsOverlayON;
                        foundOrNewGS.INFO_DisplayName = newSettings.INFO_DisplayName;
                        foundOrNewGS.INFO_EntryGUID = newSettings.INFO_EntryGUID;
                        foundOrNewGS.INFO_GameID = newSettings.INFO_GameID;
                        foundOrNewGS.INFO_LaunchExe = newSettings.INFO_LaunchExe;

                        GS_LogMessage(" ", "Attribute changed - Alias: " + foundOrNewGS.ATT_DisplayAlias);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Favorite: " + foundOrNewGS.ATT_IsFavorite);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Overlay: " + foundOrNewGS.ATT_IsOverlayON);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - HWBoost: " + foundOrNewGS.ATT_IsHWBoostON);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - Hidden: " + foundOrNewGS.ATT_IsHidden);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - WorkingDirectory: " + foundOrNewGS.ATT_WorkingDirectory);
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - TotalPlayedTime: " + foundOrNewGS.ATT_UserTotalPlayedTime);
                        bNotify = true;
                        GS_LogMessage("GS_SetGameSettings", "Attribute changed - ALL");
                        break;
                }

                if (bNotify)
                {
                    GS_LogMessage("GS_SetGameSettings", "Change and Notify " + foundOrNewGS.INFO_DisplayName);

                    // The entry is appended at the end, so an updated entry moves from its old
                    // position to the end of the list. The whole list is then cached and saved
                    // before the update notification is raised with the changed entry.
                    gsl.SettingsList.Add(foundOrNewGS);
                    SetPerUserGameSettingList(userID, gsl);

                    Handle_GameSettingsUpdatedNotify(foundOrNewGS, userID);
                }
            }
            finally
            {
                Monitor.Exit(settingGetSetObj);
            }

            GS_LogMessage(method, "- return: [success]");

            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// Public overload with no user: it reads the settings of the last logged-in user, logged
        /// as deprecated.
        /// </summary>
        public static GameSettings GS_SETTINGS_GetGameSettings(GameInfo gameInfo)
        {
            string method = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(method, "+ [DEPRECATED (no user id provided)]");
            GameSettings gameSettings = GS_SETTINGS_GetGameSettings(gameInfo, null);
            GS_LogMessage(method, "- [DEPRECATED]");

            return gameSettings;
        }
        #endregion 

    }
}
