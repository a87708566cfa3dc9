/*
 * Stores and fetches per-game attributes and play history for the scanner, each keyed by the
 * identifying fields of a GameInfo and, where given, a user ID. Most setters build a GameSettings
 * carrying one attribute plus the game's identity fields and hand it to the shared settings store.
 * The matching getters read that store back and return a sentinel when no record exists. The
 * overloads without a user ID log entry and exit, then forward null as the user ID. Play history
 * and interact times live in list files that are loaded and saved under the static storageLock.
 * That lock also guards gameHistoryListSpec, whose folder is repointed per user, while adding a
 * game writes a separate import request file instead of editing any list.
 */
#define USE_CPN_ADAPTER
using Newtonsoft.Json;
using Ixtelin.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        /// <summary>
        /// Logs entry and exit around the user-aware overload and passes null as the user ID,
        /// returning that overload's error code unchanged; the other one-argument overloads below
        /// follow the same pattern.
        /// </summary>
        public static GameScannerErrorCode GS_SET_Alias(GameInfo gameInfo, String alias)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            // The "+" and "-" prefixes mark entry and exit in the log, the same convention the
            // user-aware methods use.
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_Alias(gameInfo, alias, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// Builds a fresh GameSettings that holds only the alias and the four identity fields
        /// copied from gameInfo; the ALIAS attribute is passed to tell the store which value this
        /// call carries. gameInfo is read directly, so a null argument throws a
        /// NullReferenceException.
        /// </summary>
        public static GameScannerErrorCode GS_SET_Alias(GameInfo gameInfo, String alias, String userID)
        {
            GameSettings settings = new GameSettings();
            settings.ATT_DisplayAlias = alias;
            settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            settings.INFO_GameID = gameInfo.INFO_GameID;
            settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;
            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALIAS, settings, true, userID);
        }

        public static String GS_GET_Alias(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            String ret = GS_GET_Alias(gameInfo, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// Returns String.Empty, not null, when no settings record exists for this game and user;
        /// otherwise the stored alias comes back exactly as stored.
        /// </summary>
        public static String GS_GET_Alias(GameInfo gameInfo, String userID)
        {
            GameSettings settings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (settings != null)
            {
                return settings.ATT_DisplayAlias;
            }
            return String.Empty;
        }

        public static GameScannerErrorCode GS_SET_WorkingDirectory(GameInfo gameInfo, String workingDirectory)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_WorkingDirectory(gameInfo, workingDirectory, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// Nothing is stored unless the directory exists on disk at call time. A relative path is
        /// judged against the process's current directory, and null or empty input fails the check.
        /// </summary>
        public static GameScannerErrorCode GS_SET_WorkingDirectory(GameInfo gameInfo, String workingDirectory, String userID)
        {
            GameSettings settings = new GameSettings();

            if (Directory.Exists(workingDirectory))
            {
                settings.ATT_WorkingDirectory = workingDirectory;
                settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
                settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
                settings.INFO_GameID = gameInfo.INFO_GameID;
                settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;
                return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.WORKING_DIR, settings, true, userID);
            }
            else
            {
                // Returns GS_BAD_INFO without calling the store, so whatever directory was stored
                // before is left as it was.
                GS_LogMessage("GS_SET_WorkingDirectory", GameScannerErrorCode.GS_BAD_INFO.ToString(), LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_BAD_INFO;
            }
        }

        public static String GS_GET_WorkingDirectory(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);
            String ret = GS_GET_WorkingDirectory(gameInfo, null);
            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        public static String GS_GET_WorkingDirectory(GameInfo gameInfo, String userID)
        {
            GameSettings settings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (settings != null)
            {
                return settings.ATT_WorkingDirectory;
            }
            return String.Empty;
        }

        public static GameScannerErrorCode GS_SET_UserTotalPlayedTime(GameInfo gameInfo, int minutes)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_UserTotalPlayedTime(gameInfo, minutes, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// Minutes are stored as given, with no range check. A negative value is accepted, and a
        /// stored -1 reads back the same as the getter's not-found sentinel.
        /// </summary>
        public static GameScannerErrorCode GS_SET_UserTotalPlayedTime(GameInfo gameInfo, int minutes, String userID)
        {
            GameSettings settings = new GameSettings();
            settings.ATT_UserTotalPlayedTime = minutes;
            settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            settings.INFO_GameID = gameInfo.INFO_GameID;
            settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;
            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.TOTAL_PLAYED_TIME, settings, true, userID);
        }

        public static int GS_GET_UserTotalPlayedTime(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);
            int ret = GS_GET_UserTotalPlayedTime(gameInfo, null);
            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// -1 means no settings record was found. A record whose played time was never set returns
        /// whatever value that GameSettings field holds.
        /// </summary>
        public static int GS_GET_UserTotalPlayedTime(GameInfo gameInfo, String userID)
        {
            GameSettings settings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (settings != null)
            {
                return settings.ATT_UserTotalPlayedTime;
            }
            return -1;
        }

        public static GameScannerErrorCode GS_SET_UserLastInteractTime(GameInfo gameInfo, DateTime dateTime)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_UserLastInteractTime(gameInfo, dateTime, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// The DateTime is stored as given, Kind included; no conversion to local or UTC time
        /// happens here.
        /// </summary>
        public static GameScannerErrorCode GS_SET_UserLastInteractTime(GameInfo gameInfo, DateTime dateTime, String userID)
        {
            GameSettings settings = new GameSettings();
            settings.ATT_UserLastInteractTime = dateTime;
            settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            settings.INFO_GameID = gameInfo.INFO_GameID;
            settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;

            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.LAST_INTERACT_TIME, settings, true, userID);
        }

        public static DateTime GS_GET_UserLastInteractTime(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            DateTime ret = GS_GET_UserLastInteractTime(gameInfo, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// A missing settings record yields new DateTime(), which equals DateTime.MinValue.
        /// </summary>
        public static DateTime GS_GET_UserLastInteractTime(GameInfo gameInfo, String userID)
        {
            DateTime localInteractTime = new DateTime(); ;
            GameSettings settings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (settings != null)
            {
                return settings.ATT_UserLastInteractTime;
            }
            return localInteractTime;
        }

        public static GameScannerErrorCode GS_SET_HWBoostState(GameInfo gameInfo, bool newState)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_HWBoostState(gameInfo, newState, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        public static GameScannerErrorCode GS_SET_HWBoostState(GameInfo gameInfo, bool newState, String userID)
        {
            GameSettings settings = new GameSettings();
            settings.ATT_IsHWBoostON = newState;
            settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            settings.INFO_GameID = gameInfo.INFO_GameID;
            settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;
            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.HWBOOST_STATE, settings, true, userID);
        }

        public static GameAttributeState GS_GET_HWBoostState(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameAttributeState ret = GS_GET_HWBoostState(gameInfo, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// Maps the stored bool onto three states, so a caller can tell "off" (FALSE) apart from
        /// "no settings record" (NOT_FOUND).
        /// </summary>
        public static GameAttributeState GS_GET_HWBoostState(GameInfo gameInfo, String userID)
        {
            GameSettings settings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
            if (settings != null)
            {
                if (settings.ATT_IsHWBoostON)
                {
                    return GameAttributeState.TRUE;
                }
                else
                {
                    return GameAttributeState.FALSE;
                }
            }
            return GameAttributeState.NOT_FOUND;
        }

        public static GameScannerErrorCode GS_SET_LastPlayedGame(GameInfo gameInfo, DateTime dateTime)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_LastPlayedGame(gameInfo, dateTime, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// Pushes this game onto the front of the user's history file, then also records the time
        /// as the game's interact time in the signature lists.
        /// </summary>
        public static GameScannerErrorCode GS_SET_LastPlayedGame(GameInfo gameInfo, DateTime dateTime, String userID)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, String.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);

            // The name is built the same way GS_GET_LastPlayedGame builds it, so setter and getter
            // address one file; changing the prefix in only one place would make them read and
            // write different files.
            string mId = GSUtilsObj.CreateMID();
            string fileName = "GameHistoryList_" + mId;

            GameLastPlayedInfo newGameLastPlayedInfo = new GameLastPlayedInfo();
            newGameLastPlayedInfo.GameInfo = gameInfo;
            newGameLastPlayedInfo.LastPlayedDateTime = dateTime;

            GameLastPlayedList gameLastPlayedList = null;
            // The lock spans load, edit and save, so two concurrent calls cannot load the same
            // list and have one save drop the other's entry. It also covers the change to the
            // shared gameHistoryListSpec on the next line.
            lock (storageLock)
            {
                // gameHistoryListSpec is static and shared, so its folder is repointed to this
                // user's folder on every call. It serves as the spec only when GetPerUserSpec
                // returns null.
                gameHistoryListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);

                StorageSpecification spec = GetPerUserSpec(userID);
                if (spec == null)
                {
                    spec = gameHistoryListSpec; // default
                }

                gameLastPlayedList = GameLastPlayedList.Load(fileName, spec);
                if (gameLastPlayedList != null && gameLastPlayedList.LastPlayedList != null)
                {
                    // Newest first: index 0 is the most recent play. There is no duplicate check,
                    // so playing the same game twice gives two entries.
                    gameLastPlayedList.LastPlayedList.Insert(0, newGameLastPlayedInfo);
                    // Caps the history at eight. With eight entries loaded, the insert makes nine
                    // and RemoveAt(8) drops the oldest, leaving eight. Only one entry is removed
                    // per call, so a file loaded with ten entries stays at ten.
                    if (gameLastPlayedList.LastPlayedList.Count > 8)
                    {
                        gameLastPlayedList.LastPlayedList.RemoveAt(8);
                    }
                }
                else
                {
                    // A file that fails to load, or whose inner list is null, starts a fresh
                    // history that holds just this entry.
                    gameLastPlayedList = new GameLastPlayedList();
                    gameLastPlayedList.LastPlayedList.Insert(0, newGameLastPlayedInfo);
                }

                gameLastPlayedList.Save(fileName, spec);
            }

            // Runs after the lock is released, and GS_SET_InteractTime takes storageLock on its
            // own. Its result code is not checked, so this method returns GS_SUCCESS even when the
            // game is in neither signature list.
            GS_SET_InteractTime(gameInfo, dateTime, userID);

            GS_LogMessage(funcName, "- return: [success]", LogLevel.LOG_INFO);
            return GameScannerErrorCode.GS_SUCCESS;
        }

        public static GameLastPlayedInfo GS_GET_LastPlayedGame()
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameLastPlayedInfo ret = GS_GET_LastPlayedGame(null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// Returns the head of the history file, which is the most recently pushed entry. It
        /// returns null when the file cannot be loaded, its list is null, or the list is empty.
        /// </summary>
        public static GameLastPlayedInfo GS_GET_LastPlayedGame(String userID)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, String.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);

            string mId = GSUtilsObj.CreateMID();
            string fileName = "GameHistoryList_" + mId;

            GameLastPlayedList gameLastPlayedList = null;
            // Only the choice of folder and the load are locked. The returned object is used after
            // the lock is released.
            lock (storageLock)
            {
                // Uses the same per-user folder repointing as the setter, done under the lock
                // because the shared spec could otherwise be repointed for another user between
                // this line and the load.
                gameHistoryListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);

                StorageSpecification spec = GetPerUserSpec(userID);
                if (spec == null)
                {
                    spec = gameHistoryListSpec; // default
                }

                gameLastPlayedList = GameLastPlayedList.Load(fileName, spec);
            }

            if (gameLastPlayedList != null && gameLastPlayedList.LastPlayedList != null)
            {
                if (gameLastPlayedList.LastPlayedList.Count > 0)
                {
                    GS_LogMessage(funcName, String.Format("- (return [{0}])", gameLastPlayedList.LastPlayedList[0].ToString()), LogLevel.LOG_INFO);
                    return gameLastPlayedList.LastPlayedList[0];
                }
            }
            GS_LogMessage(funcName, "- (return [null])", LogLevel.LOG_INFO);
            return null;
        }

        /// <summary>
        /// Looks up the interact time of the first signature in the caller-supplied gameList that
        /// matches gameInfo, without reading any file or taking any lock.
        /// </summary>
        private static DateTime GS_GET_InteractTimeEx(List<GameSignature> gameList, GameInfo gameInfo)
        {
            DateTime localInteractTime = new DateTime();
            Guid emptyGuid = Guid.Empty;

            // Rejects a GameInfo only when all four identifiers are empty; the GUID counts as
            // empty when it equals Guid.Empty. Any one usable field lets the lookup continue.
            if (gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == String.Empty)
            {
                if (gameInfo.INFO_EntryGUID == emptyGuid)
                {
                    if (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == String.Empty)
                    {
                        if (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == String.Empty)
                        {
                            // Logs under the name GS_GET_InteractTime, so log lines from both
                            // lookup variants carry the same label.
                            GS_LogMessage("GS_GET_InteractTime", GameScannerErrorCode.GS_BAD_INFO.ToString(), LogLevel.LOG_INFO);
                            return localInteractTime;
                        }
                    }
                }
            }

            if (gameList != null)
            {
                if (gameList.Count > 0)
                {
                    foreach (GameSignature sig in gameList)
                    {
                        // A signature matches on an equal non-empty display name, an equal entry
                        // GUID, or an equal non-empty launch exe. GameID is checked above but
                        // plays no part in matching, and the first match ends the loop.
                        if ((gameInfo.INFO_DisplayName == sig.DisplayName && gameInfo.INFO_DisplayName != String.Empty) ||
                            (gameInfo.INFO_EntryGUID == sig.EntryGUID || (gameInfo.INFO_LaunchExe == sig.LaunchExe && gameInfo.INFO_LaunchExe != String.Empty)))
                        {
                            localInteractTime = sig.LastInteractTime;
                            break;
                        }
                    }
                }
            }
            // A null list, an empty list or no match all return DateTime.MinValue.
            return localInteractTime;
        }

        public static DateTime GS_GET_InteractTime(GameInfo gameInfo)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            DateTime ret = GS_GET_InteractTime(gameInfo, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ret;
        }

        /// <summary>
        /// Searches the local game list first and the per-user list only if nothing matched there.
        /// It returns the first matching signature's LastInteractTime, or DateTime.MinValue when
        /// neither list has a match or no identifier is set.
        /// </summary>
        public static DateTime GS_GET_InteractTime(GameInfo gameInfo, String userID)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, String.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);

            DateTime localInteractTime = new DateTime();

            string mId = GSUtilsObj.CreateMID();
            // Uses the same name scheme GS_SET_InteractTime uses when it loads and saves, so
            // reader and writer work on one local list file.
            string fileName = "LocalGameList_" + mId;
            bool bFound = false;

            Guid emptyGuid = Guid.Empty;

            if (gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == String.Empty)
            {
                if (gameInfo.INFO_EntryGUID == emptyGuid)
                {
                    if (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == String.Empty)
                    {
                        if (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == String.Empty)
                        {
                            GS_LogMessage("GS_GET_InteractTime", GameScannerErrorCode.GS_BAD_INFO.ToString(), LogLevel.LOG_INFO);
                            GS_LogMessage(funcName, "- return: [bad info]", LogLevel.LOG_INFO);
                            return localInteractTime;
                        }
                    }
                }
            }

            // Fetched outside storageLock here, whereas the setter fetches it inside the lock.
            GameSignatureList perUserList = GetPerUserGameList(userID);

            GameSignatureList signatureList = null;
            lock (storageLock)
            {
                signatureList = GameSignatureList.Load(fileName, localGameListSpec);
            }

            // The local search runs only when the file load returned a list; a failed load goes
            // straight to the per-user list.
            if (signatureList != null)
            {
                foreach (GameSignature sig in _LocalGameList)
                {
                    if ((gameInfo.INFO_DisplayName == sig.DisplayName && gameInfo.INFO_DisplayName != String.Empty) ||
                        (gameInfo.INFO_EntryGUID == sig.EntryGUID || (gameInfo.INFO_LaunchExe == sig.LaunchExe && gameInfo.INFO_LaunchExe != String.Empty)))
                    {
                        localInteractTime = sig.LastInteractTime;
                        bFound = true;
                        break;
                    }
                }
            }

            // Reached only when the local search found nothing, so a game present in both lists
            // reports its local time.
            if (perUserList != null && !bFound)
            {
                foreach (GameSignature sig in perUserList.SignatureList)
                {
                    if ((gameInfo.INFO_DisplayName == sig.DisplayName && gameInfo.INFO_DisplayName != String.Empty) ||
                        (gameInfo.INFO_EntryGUID == sig.EntryGUID || (gameInfo.INFO_LaunchExe == sig.LaunchExe && gameInfo.INFO_LaunchExe != String.Empty)))
                    {
                        localInteractTime = sig.LastInteractTime;
                        bFound = true;
                        break;
                    }
                }
            }

            GS_LogMessage("GS_GET_InteractTime", localInteractTime.ToString(), LogLevel.LOG_INFO);
            // ToBinary packs the tick count together with the DateTime Kind, so the exact value,
            // Kind included, can be rebuilt from the log with DateTime.FromBinary.
            GS_LogMessage(funcName, String.Format("- return: [{0}]", localInteractTime.ToBinary()), LogLevel.LOG_INFO);

            return localInteractTime;
        }

        public static GameScannerErrorCode GS_SET_InteractTime(GameInfo gameInfo, DateTime dateTime)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_InteractTime(gameInfo, dateTime, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        /// <summary>
        /// Sets LastInteractTime on the first matching signature, preferring the local list over
        /// the per-user list, and persists only the list that changed. It returns GS_BAD_INFO when
        /// no identifier is set and GS_GAME_NOT_FOUND when neither list has a match.
        /// </summary>
        public static GameScannerErrorCode GS_SET_InteractTime(GameInfo gameInfo, DateTime dateTime, String userID)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, String.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);

            string mId = GSUtilsObj.CreateMID();
            string fileName = "LocalGameList_" + mId;
            bool bFound = false;

            Guid emptyGuid = Guid.Empty;

            // Passing this check needs only one non-empty field, so a GameInfo that carries only a
            // GameID gets past it and then matches nothing below.
            if (gameInfo.INFO_DisplayName == null || gameInfo.INFO_DisplayName == String.Empty)
            {
                if (gameInfo.INFO_EntryGUID == emptyGuid)
                {
                    if (gameInfo.INFO_GameID == null || gameInfo.INFO_GameID == String.Empty)
                    {
                        if (gameInfo.INFO_LaunchExe == null || gameInfo.INFO_LaunchExe == String.Empty)
                        {
                            GS_LogMessage("GS_SET_InteractTime", GameScannerErrorCode.GS_BAD_INFO.ToString(), LogLevel.LOG_INFO);
                            GS_LogMessage(funcName, "- return: [bad info]", LogLevel.LOG_INFO);
                            return GameScannerErrorCode.GS_BAD_INFO;
                        }
                    }
                }
            }

            // The per-user list is loaded, changed and stored inside the lock.
            GameSignatureList perUserList = null;
            GameSignatureList signatureList = null;

            lock (storageLock)
            {
                perUserList = GetPerUserGameList(userID);
                signatureList = GameSignatureList.Load(fileName, localGameListSpec);
                if (signatureList != null)
                {
                    if (signatureList.SignatureList != null)
                    {
                        foreach (GameSignature sig in signatureList.SignatureList)
                        {
                            // Unlike the getter, matching here uses only a non-empty entry GUID
                            // or a non-empty launch exe. A game known only by its display name is
                            // therefore reported as not found.
                            if ((gameInfo.INFO_EntryGUID != emptyGuid && gameInfo.INFO_EntryGUID == sig.EntryGUID) || (gameInfo.INFO_LaunchExe == sig.LaunchExe && !String.IsNullOrEmpty(gameInfo.INFO_LaunchExe)))
                            {
                                // The signature is changed in place. Then the whole list is
                                // installed as the _LocalGameList cache and saved, so the file and
                                // the in-memory list hold the same update.
                                sig.LastInteractTime = dateTime;
                                _LocalGameList = signatureList.SignatureList;
                                signatureList.Save(fileName, localGameListSpec);
                                bFound = true;
                                break;
                            }
                        }
                    }
                }

                // Searched only when the local list had no match, so a game listed in both has
                // only its local entry updated.
                if (perUserList != null && !bFound)
                {
                    foreach (GameSignature sig in perUserList.SignatureList)
                    {
                        if ((gameInfo.INFO_EntryGUID != emptyGuid && gameInfo.INFO_EntryGUID == sig.EntryGUID) || (gameInfo.INFO_LaunchExe == sig.LaunchExe && !String.IsNullOrEmpty(gameInfo.INFO_LaunchExe)))
                        {
                            sig.LastInteractTime = dateTime;
                            SetPerUserGameList(userID, perUserList);
                            bFound = true;
                            break;
                        }
                    }
                }

            }
            if (bFound)
            {
                GS_LogMessage("GS_SET_InteractTime", "Interact Time updated " + dateTime.ToString(), LogLevel.LOG_INFO);
                GS_LogMessage(funcName, "- return: [success]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
            else
            {
                GS_LogMessage("GS_SET_InteractTime", "Game not found", LogLevel.LOG_INFO);
                GS_LogMessage(funcName, "- return: [game not found]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_GAME_NOT_FOUND;
            }
        }

        /// <summary>
        /// Queues an executable for addition by writing an ImportGameInfo request with action ADD
        /// into IGL_DEFAULT_PATH; no game list is changed here. It returns GS_BAD_INFO when the
        /// file does not exist, GS_FAILED when serialization throws, and GS_SUCCESS otherwise.
        /// </summary>
        private static GameScannerErrorCode GS_AddGame2UserGameListEx(String ExePath)
        {
            GS_LogMessage("GS_AddGame2UserGameListEx", "Game to add = " + ExePath, LogLevel.LOG_INFO);
            // File.Exists returns false for null, empty, a directory or an inaccessible path. Each
            // of these returns GS_BAD_INFO with no log line beyond the one above.
            if (File.Exists(ExePath))
            {
                DateTime LocalNow = DateTime.Now.ToLocalTime();
                // The file name is the local time in month, day, year, then a 12-hour clock down
                // to milliseconds, and a new GUID, so two writes with the same clock reading still
                // get their own files.
                string fileName = string.Format("{0:MMddyyyy_hhmmssfff}_{1:N}", LocalNow, Guid.NewGuid());
                String fullPathFileName = Path.Combine(IGL_DEFAULT_PATH, fileName + ".xml");

                ImportGameInfo ig = new ImportGameInfo();
                ig.Action = ImportGameInfo.ActionType.ADD;

                // The path is stored in absolute form, with a relative path resolved against the
                // current directory. The request then does not depend on the working directory of
                // whatever later reads it.
                ig.GameInfo.INFO_LaunchExe = Path.GetFullPath(ExePath);

                try
                {
                    GSUtilsObj.SerializeObject(fullPathFileName, typeof(ImportGameInfo), ig);
                }
                catch
                {
                    GS_LogMessage("GS_AddGame2UserGameListEx", "Failed to write to " + fullPathFileName, LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_FAILED;
                }
                GS_LogMessage("GS_AddGame2UserGameListEx", "Succeeded writing to " + fullPathFileName, LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
            return GameScannerErrorCode.GS_BAD_INFO;
        }
    }
}
