using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ixtelin.Storage;


namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        // Detections closer together than this (milliseconds) are signalled once.
        private const int SignalGameDetectedDelay = 1000;

        #region STORAGE_PATH

        /// <summary>
        /// The spec of one of the scanner's list files, in the scanner's own folder.
        /// </summary>
        private static StorageSpecification CreateGameListSpec(string fileName)
        {
            return new StorageSpecification("Ixtelin", "GameScanner", fileName, "1.0.0.0");
        }

        /// <summary>
        /// Name of the XML file that holds the given list, with its folder when fullPath is set.
        /// Lists other than the master, local and user lists give null.
        /// </summary>
        public static string GS_UtilGetXMLFilename(GameListType listType, bool fullPath, string userID)
        {
            string mid = GSUtilsObj.CreateMID();
            string fileName;
            StorageSpecification spec;
            switch (listType)
            {
                case GameListType.MASTER_LIST:
                    return fullPath ? GS_MasterGameListPath : Path.GetFileName(GS_MasterGameListPath);

                case GameListType.LOCAL_LIST:
                    fileName = "LocalGameList_" + mid + ".xml";
                    spec = localGameListSpec;
                    break;

                case GameListType.USER_LIST:
                    fileName = "UserGameList_" + mid + ".xml";
                    userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
                    spec = GetPerUserSpec(userID) ?? userGameListSpec;
                    break;

                default:
                    return null;
            }
            return fullPath ? Path.Combine(spec.FolderName, fileName) : fileName;
        }

        public string GS_UtilGetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion

        #region User game list

        /// <summary>
        /// Removes the entries with the signature's GUID or launch exe from the last user's game list.
        /// </summary>
        public GameScannerErrorCode GS_RemoveGameInUserGameList(GameSignature signature)
        {
            string userID = _AppManager.uniqueIDLast;
            GameSignatureList userGameList = GetPerUserGameList(userID);
            if (userGameList == null)
            {
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }
            int removed = userGameList.SignatureList.RemoveAll(g => g.EntryGUID == signature.EntryGUID ||
                (!string.IsNullOrEmpty(g.LaunchExe) && string.Equals(g.LaunchExe, signature.LaunchExe, StringComparison.OrdinalIgnoreCase)));
            if (removed == 0)
            {
                return GameScannerErrorCode.GS_USER_LIST_ITEM_NOT_FOUND;
            }
            SetPerUserGameList(userID, userGameList);
            Handle_UserGameListXMLUpdatedNotify(userGameList, userID);
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// Empties the last user's game list.
        /// </summary>
        public GameScannerErrorCode GS_ClearUserGameList()
        {
            string userID = _AppManager.uniqueIDLast;
            if (string.IsNullOrEmpty(userID))
            {
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }
            GameSignatureList userGameList = new GameSignatureList();
            SetPerUserGameList(userID, userGameList);
            Handle_UserGameListXMLUpdatedNotify(userGameList, userID);
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// The user's game list entry with this GUID, else the one that launches exePath. The list
        /// is read from its file, which games detected at their start are written to directly.
        /// </summary>
        public static GameSignature GS_GetGameSignature(Guid entryGuid, string userID, string exePath)
        {
            GameSignatureList userGameList = LoadGameList(GameListType.USER_LIST, userID);
            if (userGameList == null)
            {
                return null;
            }
            string launchExe = exePath == null ? null : exePath.TrimStart('\\', '?');
            return userGameList.SignatureList.FirstOrDefault(g => entryGuid != Guid.Empty && g.EntryGUID == entryGuid)
                ?? userGameList.SignatureList.FirstOrDefault(g => !string.IsNullOrEmpty(launchExe) &&
                    string.Equals(g.LaunchExe, launchExe, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds the master list's game that exePath runs to the user's game list; null when the
        /// master list has no such game.
        /// </summary>
        public static GameSignature GS_AddDetectedGameEx(string exePath, string userID)
        {
            GS_LogMessage("GS_AddDetectedGameEx", "Passed in exePath = |" + exePath + "|", LogLevel.LOG_INFO);
            GameSignatureList masterGameList = LoadMasterGameListFile();
            List<GameSignature> result = new List<GameSignature>();
            return GetCurrentRunningGamesFromMGL(exePath, ref result, userID, masterGameList) ? result[0] : null;
        }

        /// <summary>
        /// The master game list as its file holds it now; null when there is none.
        /// </summary>
        private static GameSignatureList LoadMasterGameListFile()
        {
            lock (storageLock)
            {
                return (GameSignatureList)GSUtilsObj.DeserializeObject(GS_MasterGameListPath, typeof(GameSignatureList));
            }
        }

        /// <summary>
        /// Gives an auto-detected game in the user's list the blacklist option of its master list entry.
        /// </summary>
        public static void GS_UpdateBlacklist(GameSignature signature, string userID)
        {
            GameSignatureList masterGameList = LoadMasterGameListFile();
            GameSignature master = masterGameList?.SignatureList?.FirstOrDefault(g => g.EntryGUID == signature.EntryGUID);
            GameSignatureList userGameList = GetPerUserGameList(userID);
            if (master == null || userGameList == null || master.BlackListOption == signature.BlackListOption)
            {
                return;
            }
            signature.BlackListOption = master.BlackListOption;
            foreach (GameSignature game in userGameList.SignatureList.Where(g => g.EntryGUID == signature.EntryGUID))
            {
                game.BlackListOption = master.BlackListOption;
            }
            GS_LogMessage("GS_UpdateBlacklist", signature.DisplayName + " -> " + master.BlackListOption, LogLevel.LOG_INFO);
            SetPerUserGameList(userID, userGameList);
            Handle_UserGameListXMLUpdatedNotify(userGameList, userID);
        }

        #endregion

        #region Game settings

        public GameScannerErrorCode GS_SET_OverlayState(GameInfo gameInfo, bool newState)
        {
            String funcName = MethodInfo.GetCurrentMethod().Name;
            GS_LogMessage(funcName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);

            GameScannerErrorCode ec = GS_SET_OverlayState(gameInfo, newState, null);

            GS_LogMessage(funcName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return ec;
        }

        public static GameScannerErrorCode GS_SET_OverlayState(GameInfo gameInfo, bool newState, String userID)
        {
            GameSettings settings = new GameSettings();
            settings.ATT_IsOverlayON = newState;
            settings.INFO_DisplayName = gameInfo.INFO_DisplayName;
            settings.INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            settings.INFO_GameID = gameInfo.INFO_GameID;
            settings.INFO_LaunchExe = gameInfo.INFO_LaunchExe;
            return GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, settings, true, userID);
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Restarts the timer on every call, so a burst of detections sends the list and settings
        /// updated events once.
        /// </summary>
        private static void SignalGameDetected()
        {
            lock (storageLock)
            {
                if (SignalGameDetectedTimer == null)
                {
                    SignalGameDetectedTimer = new System.Timers.Timer(SignalGameDetectedDelay);
                    SignalGameDetectedTimer.AutoReset = false;
                    SignalGameDetectedTimer.Elapsed += (sender, e) =>
                    {
                        GS_UserGameListXMLUpdatedNotify?.Invoke(null, EventArgs.Empty);
                        GS_SettingsListUpdateNotify?.Invoke(null, EventArgs.Empty);
                    };
                }
                SignalGameDetectedTimer.Stop();
                SignalGameDetectedTimer.Start();
            }
        }

        private static void GS_SignalLoLStarted(string gamePath, string userID, uint pid)
        {
            GS_LOLStartNotify?.Invoke(new GameSignatureWithPid { signature = GS_GetGameSignature(Guid.Empty, userID, gamePath), pid = pid }, EventArgs.Empty);
        }

        private static void GS_SignalLoLStopped(string gamePath, string userID, uint pid)
        {
            GS_LOLStopNotify?.Invoke(new GameSignatureWithPid { signature = GS_GetGameSignature(Guid.Empty, userID, gamePath), pid = pid }, EventArgs.Empty);
        }

        #endregion

        #region Master game list updates

        private void FileWatcherInit(string folder, string fileName)
        {
            _MasterGameListFSW.Path = folder;
            _MasterGameListFSW.Filter = fileName;
            _MasterGameListFSW.EnableRaisingEvents = true;
        }

        private void OnFileChanged_Notification(object source, FileSystemEventArgs e)
        {
            GS_LogMessage("OnFileChanged_Notification", "File: " + e.FullPath + " " + e.ChangeType, LogLevel.LOG_INFO);
            ReloadMasterGameListIfChanged();
        }

        /// <summary>
        /// Runs on the update thread until GS_DisableUpdate clears the flag, checking the master
        /// list every _UpdateFrequency seconds.
        /// </summary>
        private void MasterGameListUpdater()
        {
            while (_UpdateChecking_Is_Enabled)
            {
                ReloadMasterGameListIfChanged();
                GS_UpdateCheckingCompletedNotify?.Invoke(this, EventArgs.Empty);
                DateTime next = DateTime.Now.AddSeconds(_UpdateFrequency);
                while (_UpdateChecking_Is_Enabled && DateTime.Now < next)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A write time other than the one recorded means a new master list: it is loaded and
        /// GS_MasterGameListXMLUpdatedNotify is raised.
        /// </summary>
        private void ReloadMasterGameListIfChanged()
        {
            try
            {
                if (!File.Exists(GS_MasterGameListPath) || File.GetLastWriteTime(GS_MasterGameListPath) == _MasterGameListWriteTime)
                {
                    return;
                }
                GameSignatureList masterGameList = LoadMasterGameListFile();
                if (masterGameList == null || masterGameList.SignatureList == null)
                {
                    return;
                }
                _MasterGameListWriteTime = File.GetLastWriteTime(GS_MasterGameListPath);
                _MasterGameList = masterGameList.SignatureList;
                _GS_MasterGameListVersion = masterGameList.Info != null ? masterGameList.Info.Version : string.Empty;
                GS_LogMessage("MasterGameListUpdater", "MGL version = " + _GS_MasterGameListVersion, LogLevel.LOG_INFO);
                GS_MasterGameListXMLUpdatedNotify?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in MasterGameListUpdater");
            }
        }

        #endregion
    }
}
