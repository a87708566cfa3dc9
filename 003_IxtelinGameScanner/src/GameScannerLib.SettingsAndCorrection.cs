/*
 * Manages each user's stored game settings (look up, clear, remove one) and each user's cached and
 * file-backed list of game signatures. It also runs one-time corrections over every user data
 * folder, and provides path helpers that resolve wildcard folders and re-root launch helper paths.
 * Settings reads and writes are serialized on settingGetSetObj, the in-memory user list cache
 * perUserUGLs on perUserUGLObj, and the corrections on storageLock. Loads and saves reassign the
 * shared userGameListSpec.ProjectFolder before using it. DoUserGameListCorrection loads the master
 * list first, then for each user folder prunes stale settings and then copies GameInfoRIG values
 * from the master list into that user's list.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.IO;
using System.Diagnostics;
using System.Reflection; 
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Microsoft.Win32;


namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        /// <summary>
        /// Returns the user's stored settings entry that matches the game, or null. Null comes back
        /// when the game has no identifying field, when the user has no settings list, or when no
        /// entry matches.
        /// </summary>
        public static GameSettings GS_SETTINGS_GetGameSettings(GameInfo gameInfo, string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName,
                string.Format("+ (userID = [{0}])", (userID == null) ? "<none provided>" : userID));
            bool result = false;
            GameSettings gset = new GameSettings();
            Guid defaultGuid = Guid.Empty;

            // The early exit happens only when display name, entry GUID, game ID and launch exe
            // are all empty. A display name alone passes this check, but the name is never a match
            // key, so such a call searches and then returns null.
            bool bEarlyOut = (((gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == string.Empty) &&
                ((gameInfo.INFO_EntryGUID == null || gameInfo.INFO_EntryGUID == defaultGuid) &&
                (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == string.Empty)) &&
                (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == string.Empty)));

            if (bEarlyOut)
            {
                GS_LogMessage("GS_GetGameAttribute",
                              GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO.ToString());

                GS_LogMessage(methodName, "- (return: [null])");
                return null;

            }
            else
            {
                // Taking settingGetSetObj here keeps the lookup from running while Clear or Remove
                // is replacing the same user's list.
                lock (settingGetSetObj)
                {
                    GameSettingsList myLoadedGSLList = GetPerUserGameSettingList(userID);
                    if (null != myLoadedGSLList && null != myLoadedGSLList.SettingsList)
                    {
                        // The first stored entry that matches on any key wins, and for each entry
                        // the keys are tried in the order GUID, launch exe, game ID. An empty GUID
                        // or game ID never matches, and exe names are compared ignoring case.
                        foreach (GameSettings store in myLoadedGSLList.SettingsList)
                        {
                            if (store.INFO_EntryGUID != null && gameInfo.INFO_EntryGUID != null)
                            {
                                // A game whose GUID is Guid.Empty never matches by GUID, even
                                // against a stored entry whose GUID is also empty.
                                if (gameInfo.INFO_EntryGUID != defaultGuid && store.INFO_EntryGUID == gameInfo.INFO_EntryGUID)
                                {
                                    result = true;
                                    gset = store;
                                    break;
                                }
                            }

                            if (store.INFO_LaunchExe != null && gameInfo.INFO_LaunchExe != null)
                            {
                                // Both sides are uppercased before comparing, so "Game.exe" and
                                // "GAME.EXE" match. An empty stored exe is excluded, so two empty
                                // values do not count as a match.
                                if ((store.INFO_LaunchExe.ToUpper() == gameInfo.INFO_LaunchExe.ToUpper()) &&
                                    (store.INFO_LaunchExe != string.Empty))
                                {
                                    result = true;
                                    gset = store;
                                    break;
                                }
                            }

                            if (store.INFO_GameID != null && gameInfo.INFO_GameID != null)
                            {
                                if (store.INFO_GameID == gameInfo.INFO_GameID && store.INFO_GameID != string.Empty)
                                {
                                    result = true;
                                    gset = store;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // gset starts as a fresh GameSettings, so the result flag, not gset, tells whether an
            // entry was found. The placeholder is never returned.
            if (result)
            {
                GS_LogMessage(methodName, string.Format("- (return: [{0}])", gset.ToString()));
                return gset;
            }
            else
            {
                GS_LogMessage(methodName, "- (no item found; return: [null])");
                return null;
            }
        }

        /// <summary>
        /// Clear the currently defined game settings from the ATT.
        /// </summary>
        /// <remarks>DEPRECATED: see GS_SETTINGS_ClearGameSettings(string userID)</remarks>
        /// <returns>GS_SUCCESS or error code, see GameScannerErrorCode.</returns>
        public static GameScannerErrorCode GS_SETTINGS_ClearGameSettings()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]");

            // Passing null leaves the user choice to the per-user list helpers.
            GameScannerErrorCode rc = GS_SETTINGS_ClearGameSettings(null);

            GS_LogMessage(methodName, "- [DEPRECATED]");
            return rc;
        }

        /// <summary>
        /// Clear the currently defined game settings from the ATT.
        /// </summary>
        /// <remarks></remarks>
        /// <returns>GS_SUCCESS or error code, see GameScannerErrorCode.</returns>
        public static GameScannerErrorCode GS_SETTINGS_ClearGameSettings(string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName,
                string.Format("+ (userID = [{0}])", (userID == null) ? "<none provided>" : userID));

            // The user's stored list is replaced with a new, empty GameSettingsList rather than
            // having its entries deleted one by one.
            GameSettingsList gsl = new GameSettingsList();

            GS_LogMessage("GS_SETTINGS_ClearGameSettings", "Clear game settings ");
            lock (settingGetSetObj)
            {
                SetPerUserGameSettingList(userID, gsl);
            }
            // generate event to update consumers
            Handle_GameSettingsUpdatedNotify(null, userID);

            GS_LogMessage(methodName, "- (return: [success])");
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// Remove the defined game settings for the given game
        /// </summary>
        /// <remarks>DEPRECATED: see GS_SETTINGS_RemoveGameSettings(GameInfo gameInfo, string userID)</remarks>
        /// <param name="gameInfo">Game data to find the settings to remove.</param>
        /// <returns>GS_SUCCESS or error code, see GameScannerErrorCode.</returns>
        public static GameScannerErrorCode GS_SETTINGS_RemoveGameSettings(GameInfo gameInfo)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]");

            GameScannerErrorCode rc = GS_SETTINGS_RemoveGameSettings(gameInfo, null);

            GS_LogMessage(methodName, "- [DEPRECATED]");
            return rc;
        }

        /// <summary>
        /// Remove the defined game settings for the given game
        /// </summary>
        /// <remarks></remarks>
        /// <param name="gameInfo">Game data to find the settings to remove.</param>
        /// <param name="userID">User whose settings are changed.</param>
        /// <returns>GS_SUCCESS or error code, see GameScannerErrorCode.</returns>
        public static GameScannerErrorCode GS_SETTINGS_RemoveGameSettings(GameInfo gameInfo, string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName,
                string.Format("+ (userID = [{0}])", (userID == null) ? "<none provided>" : userID));

            bool result = false;
            GameSettings gset = new GameSettings();
            Guid defaultGuid = Guid.Empty;

            // Same identity test as the lookup. Here it returns GS_ATT_LIST_NOT_ENOUGH_INFO
            // instead of null.
            bool bEarlyOut = (((gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == string.Empty) &&
                ((gameInfo.INFO_EntryGUID == null || gameInfo.INFO_EntryGUID == defaultGuid) &&
                (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == string.Empty)) &&
                (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == string.Empty)));

            if (bEarlyOut)
            {
                GS_LogMessage("GS_SETTINGS_RemoveGameSettings",
                              GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO.ToString());
                GS_LogMessage(methodName, "- (return: [not enough info])");
                return GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO;
            }

            lock (settingGetSetObj)
            {
                GameSettingsList myLoadedGSLList = GetPerUserGameSettingList(userID);
                if (null != myLoadedGSLList && null != myLoadedGSLList.SettingsList)
                {
                    foreach (GameSettings store in myLoadedGSLList.SettingsList)
                    {
                        // All three keys are tested against each stored entry, and each key that
                        // matches is logged. The test order here is game ID, GUID, launch exe,
                        // which differs from the lookup's order. Any single match marks the entry
                        // for removal.
                        if (store.INFO_GameID != null && gameInfo.INFO_GameID != null)
                        {
                            if (store.INFO_GameID == gameInfo.INFO_GameID && store.INFO_GameID != string.Empty)
                            {
                                result = true;

                                GS_LogMessage("GS_SETTINGS_RemoveGameSettings", "Found using GameID");
                            }
                        }

                        if (store.INFO_EntryGUID != null && gameInfo.INFO_EntryGUID != null)
                        {
                            if (gameInfo.INFO_EntryGUID != defaultGuid && store.INFO_EntryGUID == gameInfo.INFO_EntryGUID)
                            {
                                result = true;

                                GS_LogMessage("GS_SETTINGS_RemoveGameSettings", "Found using EntryGUID");
                            }
                        }

                        if (store.INFO_LaunchExe != null && gameInfo.INFO_LaunchExe != null)
                        {
                            if ((store.INFO_LaunchExe.ToUpper() == gameInfo.INFO_LaunchExe.ToUpper()) &&
                                (store.INFO_LaunchExe != string.Empty))
                            {
                                result = true;

                                GS_LogMessage("GS_SETTINGS_RemoveGameSettings", "Found using LaunchExe");
                            }
                        }

                        // Only the first matching entry is removed. The method returns right after
                        // Remove, so the foreach never advances over the changed list.
                        if (result)
                        {
                            GS_LogMessage("GS_SETTINGS_RemoveGameSettings", "Change and Notify");
                            myLoadedGSLList.SettingsList.Remove(store);
                            // The changed list is written back and consumers are notified while
                            // the settings lock is still held.
                            SetPerUserGameSettingList(userID, myLoadedGSLList);
                            // generate event to update consumers
                            Handle_GameSettingsUpdatedNotify(null, userID);
                            GS_LogMessage(methodName, "- (return: [success])");
                            return GameScannerErrorCode.GS_SUCCESS;
                        }
                    }
                }
            }

            // GS_FAILED covers both a user with no settings list and a list where no entry
            // matched.
            GS_LogMessage(methodName, "- (return: [failed])");
            return GameScannerErrorCode.GS_FAILED;
        }

        /// <summary>
        /// Returns the user's game signature list from the in-memory cache and fills the cache from
        /// storage on a miss. It returns null when no key can be formed or no stored list exists.
        /// </summary>
        private static GameSignatureList GetPerUserGameList(string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            string key;
            // The cache key is the lowercased user ID. With no user ID, it falls back to the
            // lowercased _AppManager.uniqueIDLast. With neither, there is no key and the method
            // returns null.
            if (string.IsNullOrEmpty(userID))
            {
                if (string.IsNullOrEmpty(_AppManager.uniqueIDLast))
                {
                    key = null;
                }
                else
                {
                    //Razers keys are case insensitive
                    key = _AppManager.uniqueIDLast.ToLower();
                }
            }
            else
            {
                key = userID.ToLower();
            }

            if (string.IsNullOrEmpty(key))
                return null;

            GameSignatureList userGameList = null;

            lock (perUserUGLObj)
            {
                // A cached null entry is treated like a missing one, so storage is read again.
                if (perUserUGLs.ContainsKey(key))
                {
                    userGameList = perUserUGLs[key];
                }

                if (userGameList == null)
                {
                    // The loader receives the original userID and works out the same key again
                    // itself.
                    userGameList = GetPerUserGameListFromUserGameListFile(userID);
                    if (userGameList != null)
                    {
                        GS_LogMessage(methodName,
                                      string.Format("user game list found in read file for user ID {0}",
                                                    userID));
                        // Only a non-null result is cached, so a user without a stored list is
                        // looked up in storage again on every call.
                        perUserUGLs[key] = userGameList;
                    }
                }
            }

            return userGameList;
        }

        /// <summary>
        /// Loads the user's list from storage with the same key resolution as the cache lookup. The
        /// storage ID is "UserGameList_" followed by the value from CreateMID.
        /// </summary>
        private static GameSignatureList GetPerUserGameListFromUserGameListFile(string userID)
        {
            string key;
            if (string.IsNullOrEmpty(userID))
            {
                if (string.IsNullOrEmpty(_AppManager.uniqueIDLast))
                {
                    key = null;
                }
                else
                {
                    //Razers keys are case insensitive
                    key = _AppManager.uniqueIDLast.ToLower();
                }
            }
            else
            {
                key = userID.ToLower();
            }

            if (string.IsNullOrEmpty(key))
                return null;

            string mid = GSUtilsObj.CreateMID();
            string userGameListID = "UserGameList_" + mid;
            // This assigns the shared userGameListSpec's ProjectFolder on every call. That spec is
            // used only when GetPerUserSpec returns null for the key.
            userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(key);
            StorageSpecification storeSpec = GetPerUserSpec(key);
            if (storeSpec == null)
                storeSpec = userGameListSpec;
            GameSignatureList userGameList;
            userGameList = null;
            // GetPerUserGameList already holds perUserUGLObj when it calls here. C# lock is
            // re-entrant on the same thread, so the nested lock does not block.
            lock (perUserUGLObj)
            {
                userGameList = GameSignatureList.Load(userGameListID, storeSpec);
            }
            return userGameList;
        }

        /// <summary>
        /// Stores the list in the cache and then writes it to storage, both under perUserUGLObj, so
        /// the cache and the file are updated together.
        /// </summary>
        private static void SetPerUserGameList(string userID,
            GameSignatureList userGameList)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            string key;
            if (string.IsNullOrEmpty(userID))
            {
                if (string.IsNullOrEmpty(_AppManager.uniqueIDLast))
                {
                    key = null;
                }
                else
                {
                    //Razers keys are case insensitive
                    key = _AppManager.uniqueIDLast.ToLower();
                }
            }
            else
            {
                key = userID.ToLower();
            }

            // Without a key or with a null list, nothing is cached and nothing is saved.
            if (string.IsNullOrEmpty(key) || userGameList == null)
                return;

            lock (perUserUGLObj)
            {
                perUserUGLs[key] = userGameList;
                SavePerUserGameListToFile(userID, userGameList);
            }
        }

        /// <summary>
        /// Writes the list under the same storage ID scheme used by the loader. The project folder
        /// and spec are derived from the userID exactly as the caller passed it, not from the
        /// lowercased cache key.
        /// </summary>
        private static void SavePerUserGameListToFile(string userID,
            GameSignatureList userGameList)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            if (userGameList == null)
                return;

            string mid = GSUtilsObj.CreateMID();
            string userGameListID = "UserGameList_" + mid;
            userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
            StorageSpecification storeSpec = GetPerUserSpec(userID);
            if (storeSpec == null)
                storeSpec = userGameListSpec;
            // save to file system
            userGameList.Save(userGameListID, storeSpec);
        }

        /// <summary>
        /// Returns the first signature whose LaunchExe equals launchExe, ignoring case. Signatures
        /// with an empty LaunchExe are skipped. Returns null for a null list, an empty launchExe or
        /// no match.
        /// </summary>
        GameSignature GetPreviousSignature(List<GameSignature> previousLGL, string launchExe)
        {
            GameSignature sig = null;
            if (previousLGL == null || string.IsNullOrEmpty(launchExe))
                return sig;

            foreach (GameSignature s in previousLGL)
            {
                if (string.IsNullOrEmpty(s.LaunchExe))
                    continue;
                if (string.Compare(s.LaunchExe, launchExe, true) == 0)
                {
                    sig = s;
                    break;
                }
            }

            return sig;
        }
        /// <summary>
        /// Same search as GetPreviousSignature, but keyed on DefaultSteamID and compared ignoring
        /// case.
        /// </summary>
        GameSignature GetPreviousSteamSignature(List<GameSignature> previousLGL, string steamID)
        {
            GameSignature sig = null;
            if (previousLGL == null || string.IsNullOrEmpty(steamID))
                return sig;

            foreach (GameSignature s in previousLGL)
            {
                if (string.IsNullOrEmpty(s.DefaultSteamID))
                    continue;
                if (string.Compare(s.DefaultSteamID, steamID, true) == 0)
                {
                    sig = s;
                    break;
                }
            }

            return sig;
        }

        /// <summary>
        /// Copies GameInfoRIG from master signatures onto matching user signatures, then saves the
        /// user list once if any value changed.
        /// </summary>
        private void UpdateUGLFromMGL(List<GameSignature> mergedMGL, GameSignatureList currentUGL, string userID)
        {
            if (mergedMGL == null || currentUGL == null || currentUGL.SignatureList == null)
                return;

            bool updated = false;
            foreach (GameSignature ms in mergedMGL)
            {
                // Master entries without a default exe or a resolvable default folder cannot form
                // a launch path and are skipped.
                string folder = GetDefaultFolder6432(ms);
                if (string.IsNullOrEmpty(ms.DefaultExe))
                    continue;
                if (string.IsNullOrEmpty(folder))
                    continue;

                string launch;
                // "%ProgramFiles%" is 14 characters, so the prefix is cut and only the rest of the
                // path remains. For example, folder "%ProgramFiles%\Game\" with exe "game.exe"
                // becomes "\Game\game.exe". This lets the launch path match under any Program
                // Files root.
                if (folder.StartsWith("%ProgramFiles%"))
                {
                    launch = string.Format("{0}{1}", folder.Remove(0, 14), ms.DefaultExe);
                }
                else
                {
                    launch = string.Format("{0}{1}", folder, ms.DefaultExe);
                }
                // A wildcard folder segment is resolved to the newest matching folder on disk. The
                // result is then uppercased for the substring test against each user LaunchExe.
                launch = GetAdjustedVariablePath(launch);
                launch = launch.ToUpper();

                foreach (GameSignature us in currentUGL.SignatureList)
                {
                    if (string.IsNullOrEmpty(us.LaunchExe))
                        continue;
                    // A user entry matches on equal EntryGUID, or when its uppercased LaunchExe
                    // contains the built path. For example, "C:\PROGRAM FILES\GAME\GAME.EXE"
                    // contains "\GAME\GAME.EXE".
                    if (!(us.EntryGUID == ms.EntryGUID || us.LaunchExe.ToUpper().Contains(launch)))
                        continue;
                    // Entries that already carry the master value are left alone, so an unchanged
                    // list is never saved.
                    if (us.GameInfoRIG == ms.GameInfoRIG)
                        continue;

                    us.GameInfoRIG = ms.GameInfoRIG;
                    updated = true;
                }
            }
            if (updated)
            {
                GS_LogMessage("UpdateUGLFromMGL", "UpdateUGLFromMGL Save new UGL.");
                SetPerUserGameList(userID, currentUGL);
            }
        }

        /// <summary>
        /// Rebuilds the user's settings list so that it holds only entries whose GUID appears in
        /// the local game list or in the user's game list.
        /// </summary>
        private void DoUserGameListCorrectionInternal(List<GameSignature> localGameList,
            GameSettingsList myLoadedGSLList,
            GameSignatureList myLoadedUGLList,
            string userID)
        {
            if (myLoadedGSLList == null)
                return;

            int localGameListCount = 0;
            if (localGameList != null)
                localGameListCount = localGameList.Count;

            int myLoadedUGLListCount = 0;
            if (myLoadedUGLList != null && myLoadedUGLList.SignatureList != null)
                myLoadedUGLListCount = myLoadedUGLList.SignatureList.Count;

            int myLoadedGSLListCount = 0;
            if (myLoadedGSLList != null && myLoadedGSLList.SettingsList != null)
                myLoadedGSLListCount = myLoadedGSLList.SettingsList.Count;

            GS_LogMessage("DoUserGameListCorrectionInternal",
                string.Format("lglCount = {0}, uglCount = {1}, gslCount = {2}",
                localGameListCount, myLoadedUGLListCount, myLoadedGSLListCount));

            // Pruning happens only when settings outnumber the two game lists combined. For
            // example, 5 settings with 2 local and 2 user games gives 5 > 4, so pruning runs. With
            // 4 settings the method returns unchanged.
            if (myLoadedGSLListCount <= localGameListCount + myLoadedUGLListCount)
                return;

            // The map is keyed by entry GUID so that each game signature can find its settings
            // entry in one lookup.
            Dictionary<Guid, GameSettings> myLoadedGSLMap = new Dictionary<Guid, GameSettings>();
            if (myLoadedGSLList.SettingsList != null)
            {
                foreach (GameSettings gs in myLoadedGSLList.SettingsList)
                {
                    // For a duplicate entry GUID the first entry is kept, as the settings
                    // lookups find it first.
                    if (!myLoadedGSLMap.ContainsKey(gs.INFO_EntryGUID))
                        myLoadedGSLMap.Add(gs.INFO_EntryGUID, gs);
                }
            }

            // Remove outdated entry
            {
                // The rebuilt list keeps only settings whose GUID is in the local or user game
                // list. A GUID found in both lists is added once.
                GameSettingsList newSettingsList = new GameSettingsList();
                newSettingsList.SettingsList = new List<GameSettings>();

                // Local games are added first, so their settings come before the user-list-only
                // settings in the rebuilt list.
                if (localGameList != null)
                {
                    foreach (GameSignature gs in localGameList)
                    {
                        if (myLoadedGSLMap.ContainsKey(gs.EntryGUID))
                        {
                            newSettingsList.SettingsList.Add(myLoadedGSLMap[gs.EntryGUID]);
                        }
                    }
                }
                if (myLoadedUGLList != null && myLoadedUGLList.SignatureList != null)
                {
                    foreach (GameSignature gs in myLoadedUGLList.SignatureList)
                    {
                        if (myLoadedGSLMap.ContainsKey(gs.EntryGUID) && !newSettingsList.SettingsList.Contains(myLoadedGSLMap[gs.EntryGUID]))
                        {
                            newSettingsList.SettingsList.Add(myLoadedGSLMap[gs.EntryGUID]);
                        }
                    }
                }
                // The pruned list replaces the stored one. Unlike Clear and Remove, no update
                // notification is raised here.
                SetPerUserGameSettingList(userID, newSettingsList);
            }
        }

        /// <summary>
        /// Runs the settings pruning and GameInfoRIG refresh once for every user data folder. A
        /// registry value records that the pass completed.
        /// </summary>
        public void DoUserGameListCorrection()
        {
            // Check if this method is performed before.
            string gslCorrectionKey = string.Empty;
            try
            {
                // GetValue returns the "" default when the value is missing and null when the key
                // is absent. Both count as "not yet done". A failed read is logged and also leaves
                // the key empty, so the correction runs.
                gslCorrectionKey = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS",
                   "UserGSLCorrection", "");
            }
            catch (Exception e)
            {
                _logger.Warn("Exception retrieving last user UserGameListCorrection", e);
            }

            if (!string.IsNullOrEmpty(gslCorrectionKey))
            {
                GS_LogMessage("DoUserGameListCorrection", "User GSL correction has already been performed.");
                return;
            }

            GameSignatureList myLoadedMGL = null;
            // The master list is read from GS_MasterGameListPath under storageLock. On success it
            // replaces _MasterGameList, which later feeds UpdateUGLFromMGL. A missing file or an
            // empty list stops the pass before any folder is touched.
            lock (storageLock)
            {
                myLoadedMGL =
                        (GameSignatureList)(GSUtilsObj.DeserializeObject(GS_MasterGameListPath,
                                                        typeof(GameSignatureList)));
            }
            if (null != myLoadedMGL)
            {
                if (myLoadedMGL.SignatureList != null)
                {
                    _MasterGameList = myLoadedMGL.SignatureList;
                }
                else
                {
                    GS_LogMessage("DoUserGameListCorrection", "myLoadedMGL.SignatureList is invalid");
                    return;
                }
            }
            else
            {
                GS_LogMessage("DoUserGameListCorrection", "MGL is invalid");
                return;
            }

            // Every subfolder of the local game list folder is treated as one user, with the
            // folder name used as the user ID. An exception from this listing is outside the try
            // below and reaches the caller.
            string[] dirs = Directory.GetDirectories(localGameListSpec.FolderName, "*");
            try
            {
                lock (storageLock)
                {
                    foreach (string dir in dirs)
                    {
                        string fname = Path.GetFileName(dir);
                        if (string.IsNullOrEmpty(fname))
                            continue;
                        // The GameIcons folder holds icons, not user data, and is skipped whatever
                        // its case.
                        if (string.Compare(fname, "GameIcons", true) == 0)
                            continue;

                        GameSettingsList myLoadedGSLList = null;
                        myLoadedGSLList =
                        GetPerUserGameSettingList(fname);

                        // A user without a settings list is skipped entirely. A missing user game
                        // list is only logged, because the pruning step accepts a null list and
                        // UpdateUGLFromMGL returns early on one.
                        if (null == myLoadedGSLList)
                        {
                            GS_LogMessage("DoUserGameListCorrection",
                                string.Format("setting list is null for folder {0}",
                                userGameListSpec.ProjectFolder));
                            continue;
                        }

                        GS_LogMessage("DoUserGameListCorrection",
                            string.Format("Load UGL for folder {0}",
                            userGameListSpec.ProjectFolder));
                        GameSignatureList myLoadedUGLList = null;
                        myLoadedUGLList = GetPerUserGameList(fname);
                        if (null == myLoadedUGLList)
                        {
                            GS_LogMessage("DoUserGameListCorrection",
                                string.Format("UGL is null for for folder {0}",
                                userGameListSpec.ProjectFolder));
                        }

                        // Pruning runs against the user list as loaded, before UpdateUGLFromMGL
                        // changes any GameInfoRIG value in it.
                        DoUserGameListCorrectionInternal(_LocalGameList, myLoadedGSLList, myLoadedUGLList, fname);

                        UpdateUGLFromMGL(_MasterGameList, myLoadedUGLList, fname);
                    }
                }
            }
            catch (Exception e)
            {
                // The flag is not set, so the correction is tried again at the next start.
                _logger.Error(e, "Exception in DoUserGameListCorrection");
                return;
            }
            // Flag check point. Set the registry value to set that correction is performed successfully.
            try
            {
                // Any non-empty value marks the pass as done. This line is reached only if the
                // folder loop finished without an exception.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS", "UserGSLCorrection", "28");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception setting UserGSLCorrection");
            }
        }

        /// <summary>
        /// Once per machine, edits the stored user game list in each user data folder. In the entry
        /// with the fixed GUID, it reduces a '|'-separated DefaultFolderExe to its first
        /// alternative without a '*'.
        /// </summary>
        public void DoUserGameListLOLCorrection()
        {
            // Check if this method is performed before.
            string gslCorrectionKey = string.Empty;
            try
            {
                gslCorrectionKey = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS",
                   "RiotGameLOLCorrection", "");
            }
            catch (Exception e)
            {
                _logger.Warn("Exception retrieving last user RiotGameLOLCorrection", e);
            }

            if (!string.IsNullOrEmpty(gslCorrectionKey))
            {
                GS_LogMessage("DoUserGameListLOLCorrection", "User game list Riot game LOL correction has already been performed.");
                return;
            }

            string[] dirs = Directory.GetDirectories(localGameListSpec.FolderName, "*");

            string gameListID = "UserGameList_" + GS_MID;
            // The GUID is compared as uppercased text against the signature's EntryGUID string.
            string LOLEntryGUID = "28BA5B27-1D1A-41F7-B532-019EC04B78BC";
            try
            {
                lock (storageLock)
                {
                    foreach (string dir in dirs)
                    {
                        string fname = Path.GetFileName(dir);
                        if (string.IsNullOrEmpty(fname))
                            continue;
                        if (string.Compare(fname, "GameIcons", true) == 0)
                            continue;

                        // The project folder is set directly to "Data\<folder>", and the shared
                        // userGameListSpec is used for both load and save. No per-user spec is
                        // involved.
                        userGameListSpec.ProjectFolder = string.Format(@"Data\{0}", fname);

                        GS_LogMessage("DoUserGameListLOLCorrection",
                            string.Format("Load setting list for folder {0}",
                            userGameListSpec.ProjectFolder));

                        bool needSaving = false;
                        GameSignatureList uGameSetList =
                            GameSignatureList.Load(gameListID, userGameListSpec);
                        if (uGameSetList != null && uGameSetList.SignatureList != null)
                        {
                            foreach (GameSignature gSig in uGameSetList.SignatureList)
                            {
                                // Only the first signature with this GUID is handled, and the
                                // search stops after it.
                                if (gSig.EntryGUID.ToString().ToUpper() == LOLEntryGUID.ToUpper())
                                {
                                    if (string.IsNullOrEmpty(gSig.DefaultFolderExe))
                                        break;

                                    string[] tokens = null;
                                    // For example, "Games*\L.exe|Games\L.exe" becomes
                                    // "Games\L.exe". If every token holds a '*', nothing is
                                    // assigned and the list is not saved.
                                    tokens = gSig.DefaultFolderExe.Split('|');

                                    if (tokens == null)
                                        break;

                                    foreach (string token in tokens)
                                    {
                                        if (token.IndexOf("*") == -1)
                                        {
                                            gSig.DefaultFolderExe = token;
                                            needSaving = true;
                                            break;
                                        }
                                    }

                                    break;
                                }
                            }

                            // A value with no '|' and no '*' is reassigned to itself, which still
                            // sets needSaving and rewrites the file.
                            if (needSaving)
                            {
                                uGameSetList.Save(gameListID, userGameListSpec);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The flag is not set, so the correction is tried again at the next start.
                _logger.Error(e, "Exception in DoUserGameListLOLCorrection");
                return;
            }
            // Flag check point. Set the registry value to set that correction is performed successfully.
            try
            {
                // As with the other correction, the flag is written only after every folder was
                // processed without an exception.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS", "RiotGameLOLCorrection", "29");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception setting RiotGameLOLCorrection");
            }
        }

        /// <summary>
        /// Tries to point launchHelper at an existing file located relative to validPath. It
        /// returns true and updates launchHelper on success, and returns false on a miss or an
        /// exception.
        /// </summary>
        static bool AdjustLaunchHelper(ref string launchHelper, string validPath, bool bLookForFolder = false)
        {
            try
            {
                if (string.IsNullOrEmpty(launchHelper) || string.IsNullOrEmpty(validPath))
                    return false;

                // "Program Files (x86)" is tested first because "Program Files" is its prefix. The
                // adjustments 19 and 13 are the lengths of the two folder names, so each index
                // lands just past the name.
                int adjIndex = validPath.IndexOf(@"Program Files (x86)");
                if (adjIndex != -1)
                {
                    adjIndex += 19;
                }
                else
                {
                    adjIndex = validPath.IndexOf(@"Program Files");
                    if (adjIndex != -1)
                    {
                        adjIndex += 13;
                    }
                }
                if (adjIndex != -1)
                {
                    // The launch helper keeps its own path after its Program Files folder, placed
                    // under validPath's root. For example, validPath "D:\Program Files
                    // (x86)\S\g.exe" and helper "C:\Program Files\T\h.exe" give "D:\Program Files
                    // (x86)\T\h.exe".
                    string adjString = validPath.Substring(0, adjIndex);
                    int index = launchHelper.IndexOf(@"Program Files (x86)");
                    if (index != -1)
                    {
                        index += 19;
                    }
                    else
                    {
                        index = launchHelper.IndexOf(@"Program Files");
                        if (index != -1)
                        {
                            index += 13;
                        }
                    }

                    if (index != -1)
                    {
                        string remString = launchHelper.Substring(index);
                        launchHelper = adjString + remString;
                        // launchHelper is rewritten before the existence test. On a miss it keeps
                        // the rewritten path, and the fallback below takes its component from that
                        // value.
                        if (File.Exists(launchHelper))
                        {
                            _logger.Debug("GameScannerLib::AdjustLaunchHelper, launchHelper={0}", launchHelper);
                            return true;
                        }
                    }
                }

                string componentPath;
                try
                {
                    // With bLookForFolder set, the parent folder name is kept with the file name,
                    // for example "T\h.exe". Otherwise only "h.exe" is searched for.
                    if (bLookForFolder)
                    {
                        string folderName = Path.GetFileName(Path.GetDirectoryName(launchHelper));
                        string fileName = Path.GetFileName(launchHelper);
                        componentPath = folderName + @"\" + fileName;
                    }
                    else
                    {
                        componentPath = Path.GetFileName(launchHelper);
                    }
                }
                catch (System.Exception)
                {
                    // When the Path calls throw, the component falls back to the text after the
                    // last backslash, without the parent folder.
                    componentPath = GetAdjustedFileName(launchHelper);
                }

                if (componentPath == null)
                    componentPath = Path.GetFileName(launchHelper);

                adjIndex = validPath.IndexOf(@"\");
                if (adjIndex == -1)
                    return false;

                string baseDir = validPath.Substring(0, adjIndex);
                string remPath = validPath.Substring(adjIndex + 1);
                string[] remFolders = remPath.Split('\\');
                string adjHelper = string.Empty;
                adjIndex = 0;
                string baseAdjHelper = baseDir;
                if (remFolders != null)
                {
                    // The last segment of validPath is treated as a file name and never tried as a
                    // folder. For validPath "D:\G\S\g.exe", the candidates are "D:\G\h.exe" and
                    // then "D:\G\S\h.exe". The first one that exists wins.
                    for (adjIndex = 0; adjIndex < remFolders.Length - 1; adjIndex++)
                    {
                        baseAdjHelper += @"\";
                        baseAdjHelper += remFolders[adjIndex];
                        adjHelper = Path.Combine(baseAdjHelper, componentPath);
                        if (File.Exists(adjHelper))
                        {
                            _logger.Debug("GameScannerLib::AdjustLaunchHelper, launchHelper={0}", launchHelper);
                            launchHelper = adjHelper;
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (System.Exception e)
            {
                // On any exception launchHelper may already hold the rewritten path, even though
                // the method returns false.
                _logger.Error(e, "Exception in AdjustLaunchHelper");
                return false;
            }
        }

        /// <summary>
        /// When the signature's launch exe contains the fixed launcher path (case-insensitive), it
        /// takes its display name, GameInfoRIG, manufacturer and overlay settings from the given
        /// signature. In all other cases the signature is unchanged.
        /// </summary>
        private void HandleAddGarenaLOLLauncher(GameSignature signature, GameSignature garenaLOLSig)
        {
            if (string.IsNullOrEmpty(signature.LaunchExe))
                return;
            if (garenaLOLSig == null)
                return;

            // garena LoL
            string lolLauncherPath = @"\GarenaLoL\LoLLauncher.exe";
            if (signature.LaunchExe.ToUpper().Contains(lolLauncherPath.ToUpper()))
            {
                signature.DisplayName = garenaLOLSig.DisplayName;
                signature.GameInfoRIG = garenaLOLSig.GameInfoRIG;
                signature.Manufacturer = garenaLOLSig.Manufacturer;
                signature.OverlayEnabled = garenaLOLSig.OverlayEnabled;
                signature.OverlayTrackingOption01 = garenaLOLSig.OverlayTrackingOption01;
                _logger.Debug("GameScannerLib::HandleAddGarenaLOLLauncher, everything is processed.");
            }
        }

        /// <summary>
        /// Splits on '|' and keeps empty entries. Returns null, not an empty array, for null or
        /// empty input.
        /// </summary>
        private static string[] GetComponents(string components)
        {
            string[] list = null;
            if (!string.IsNullOrEmpty(components))
            {
                char[] sp = { '|' };
                list = components.Split(sp);
            }
            return list;
        }
        /// <summary>
        /// Splits on the given character and drops empty entries, so "\A\B" split on '\' gives
        /// ["A","B"]. It always returns a list, which is empty for empty input.
        /// </summary>
        private static List<string> GetComponents(string components, char ch)
        {
            string[] list = null;
            if (!string.IsNullOrEmpty(components))
            {
                char[] sp = { ch };
                list = components.Split(sp);
            }

            List<string> comp = new List<string>();
            if (list != null)
            {
                foreach (string s in list)
                {
                    if (string.IsNullOrEmpty(s))
                        continue;
                    comp.Add(s);
                }
            }

            return comp;
        }
        /// <summary>
        /// Returns true on the first component found in the path, ignoring case. Components with a
        /// '*' go through AdjustedPathContains with both sides uppercased, because that helper's
        /// wildcard test is case-sensitive.
        /// </summary>
        private static bool IsPathContainsComponents(string path, string[] components)
        {
            if (string.IsNullOrEmpty(path) || components == null)
                return false;

            string pathUpper = path.ToUpper();
            foreach (string s in components)
            {
                if (string.IsNullOrEmpty(s))
                    continue;
                if (s.IndexOf('*') == -1)
                {
                    if (!pathUpper.Contains(s.ToUpper()))
                        continue;
                    return true;
                }
                else
                {
                    if (AdjustedPathContains(pathUpper, s.ToUpper()))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True only when a component equals the whole path, ignoring case. A component that is
        /// merely contained in the path does not count.
        /// </summary>
        private static bool IsPathEqualsComponents(string path, string[] components)
        {
            if (string.IsNullOrEmpty(path) || components == null)
                return false;

            foreach (string s in components)
            {
                if (string.Compare(s, path, true) == 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// First tries a full component match. Then it falls back to each component's file name
        /// alone, so component "Old\Bin\g.exe" still matches path "C:\New\g.exe".
        /// </summary>
        private static bool IsPathContainComponentPath(string path, string[] components)
        {
            if (string.IsNullOrEmpty(path) || components == null)
                return false;

            if (IsPathContainsComponents(path, components))
                return true;

            foreach (string s in components)
            {
                string val = Path.GetFileName(s);
                if (string.IsNullOrEmpty(val))
                    continue;
                if (path.ToUpper().Contains(val.ToUpper()))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Replaces the first wildcard path segment with the matching existing folder that was
        /// created most recently. Any failure to resolve returns the input unchanged.
        /// </summary>
        private static string GetAdjustedVariablePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            int wildCardIndex = path.IndexOf('*');

            if (wildCardIndex == -1)
                return path;

            int adjIndex1 = wildCardIndex;
            // Walks back from the '*' to the backslash that starts its segment. The test at index
            // 0 stops the walk when no backslash comes before the wildcard.
            while (path[adjIndex1] != '\\' && adjIndex1 > 0)
            {
                adjIndex1--;
            }

            if (path[adjIndex1] != '\\')
                return path;

            string prePath = path.Substring(0, adjIndex1 + 1);
            // The text before the wildcard segment must be an existing folder to search in.
            if (string.IsNullOrEmpty(prePath) || !Directory.Exists(prePath))
                return path;

            int adjIndex2 = wildCardIndex;
            // Walks forward to the backslash that ends the wildcard segment, or to the end of the
            // path. For "C:\Games\App-*\bin\a.exe" the pattern is "App-*" and the rest is
            // "bin\a.exe".
            while (adjIndex2 < path.Length && path[adjIndex2] != '\\')
            {
                adjIndex2++;
            }

            string adjPatern = path.Substring(adjIndex1 + 1, adjIndex2 - adjIndex1 - 1);
            if (string.IsNullOrEmpty(adjPatern))
                return path;

            string remPath = string.Empty;
            if (adjIndex2 < path.Length)
            {
                remPath = path.Substring(adjIndex2 + 1);
            }
            string[] adjFolders = null;
            // Only directories are matched, so a wildcard in the last segment is always resolved
            // as a folder name. Any later wildcards in the remainder are left as they are.
            adjFolders = Directory.GetDirectories(prePath, adjPatern);

            if (adjFolders.Length == 0)
                return path;

            // The creation time must be strictly newer to replace the current pick, so on a tie
            // the folder listed first is kept. For example, with App-1 and a newer App-2, the
            // result is "C:\Games\App-2\bin\a.exe".
            DateTime dateTime = Directory.GetCreationTime(adjFolders[0]);
            string derivedFolder = adjFolders[0];

            int i;
            DateTime adjDateTime;
            if (adjFolders.Length > 1)
            {
                for (i = 1; i < adjFolders.Length; i++)
                {
                    adjDateTime = Directory.GetCreationTime(adjFolders[i]);
                    if (adjDateTime > dateTime)
                    {
                        dateTime = adjDateTime;
                        derivedFolder = adjFolders[i];
                    }
                }
            }
            string resultPath = derivedFolder;

            if (!string.IsNullOrEmpty(remPath))
            {
                resultPath = Path.Combine(resultPath, remPath);
            }

            return resultPath;
        }

        /// <summary>
        /// Returns the text after the last backslash, or the whole path when there is none. Empty
        /// or null input is returned as is.
        /// </summary>
        private static string GetAdjustedFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            int adjIndex = path.LastIndexOf('\\');
            if (adjIndex == -1)
                return path;
            return path.Substring(adjIndex + 1);
        }

        /// <summary>
        /// Returns the text before the last backslash, for example "C:\A" for "C:\A\b.exe". Returns
        /// an empty string when there is no backslash or no input.
        /// </summary>
        private static string GetAdjustedFolderName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            int adjIndex = path.LastIndexOf('\\');
            if (adjIndex == -1)
                return string.Empty;
            return path.Substring(0, adjIndex);
        }

        /// <summary>
        /// Without a '*', this is a plain case-sensitive substring test. With one, the pattern's
        /// components are matched against the path's trailing components.
        /// </summary>
        private static bool AdjustedPathContains(string path, string vpath)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(vpath))
                return false;

            int wildCardIndex = vpath.IndexOf('*');
            if (wildCardIndex == -1)
                return path.Contains(vpath);

            List<string> pcomp = GetComponents(path, '\\');
            List<string> vpatcomp = GetComponents(vpath, '\\');
            // A pattern with more components than the path cannot align with its tail and fails.
            if (vpatcomp.Count > pcomp.Count)
                return false;

            bool result = true;
            // Walks both lists from the end, so the pattern's last component is matched against
            // the path's last component. For path "C:\G\APP-2\BIN\A.EXE" and pattern
            // "APP-*\BIN\A.EXE", A.EXE and BIN are compared ignoring case, and then APP-* is
            // tested.
            for (int i = vpatcomp.Count - 1; i >= 0; i--)
            {
                int adjIndex = vpatcomp[i].IndexOf('*');
                if (adjIndex == -1)
                {
                    if (string.Compare(vpatcomp[i], pcomp[pcomp.Count - (vpatcomp.Count - i)], true) == 0)
                        continue;
                    result = false;
                    break;
                }
                else if (vpatcomp[i].Length != 1)
                {
                    // Only the first '*' is removed, and the rest must appear inside the path
                    // component, so "APP-*" matches "APP-2". A component that is a lone "*"
                    // matches any name.
                    string val = vpatcomp[i].Remove(adjIndex, 1);
                    if (pcomp[pcomp.Count - (vpatcomp.Count - i)].Contains(val) == false)
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
