using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Management;
using System.IO;
using Ixtelin.Storage;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin;
using Ixtelin.GameScanner;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {

        /// <summary>
        /// Returns null when the base folder is null or empty, does not exist, or has no
        /// subfolders. Otherwise it compares the creation times of the subfolders, and on equal
        /// times the earlier entry in the array is kept.
        /// </summary>
        private static string GetLatestFolder(string baseFolder)
        {
            if (string.IsNullOrEmpty(baseFolder))
            {
                return null;
            }

            if (!Directory.Exists(baseFolder))
            {
                return null;
            }

            string[] foldersInPath = Directory.GetDirectories(baseFolder);

            if (foldersInPath.Length == 0)
            {
                return null;
            }

            DateTime creationTime = Directory.GetCreationTime(foldersInPath[0]);
            string latestFolder = foldersInPath[0];

            if (foldersInPath.Length > 1)
            {
                for (int i = 1; i < foldersInPath.Length; ++i)
                {

                    DateTime folderTime = Directory.GetCreationTime(foldersInPath[i]);

                    if (folderTime > creationTime)
                    {
                        creationTime = folderTime;
                        latestFolder = foldersInPath[i];
                    }
                }
            }
            return latestFolder;
        }

        /// <summary>
        /// Returns a GameSignature for the specified unique ID value.
        /// </summary>
        /// <param name="entryGuid">Unique game ID value.</param>
        /// <returns>GameSignature inst on success, otherwise null.</returns>
        public static GameSignature GS_GetGameSignatureWithGuid(Guid entryGuid, String userID)
        {
            string functionName = MethodBase.GetCurrentMethod().Name;

            GS_LogMessage(functionName, string.Format("+ (userID = [{0}])",(userID == null ? "<none provided>" : userID)), LogLevel.LOG_INFO);
            GS_LogMessage("GS_GetGameSignatureWithGuid (GUID) ", "GUID = " + entryGuid, LogLevel.LOG_INFO);
            
            // Check for the game profile in the current local game list if it is loaded in memory (not from file)
            {
                // The local game list file is keyed by machine ID, for example "LocalGameList_"
                // followed by the value CreateMID returns, so each machine keeps its own file.
                string MID = GSUtilsObj.CreateMID();
                string storageDataFileName = "LocalGameList_" + MID;
                // The in-memory local list is searched first so that unsaved changes made in this
                // session win over the copy on disk. The file name is built before this check
                // because the file lookup that follows needs it.
                if (_LocalGameList.Count > 0)
                {
                    foreach (var game in _LocalGameList)
                    {
                        if (game.EntryGUID == entryGuid)
                        {
                            GS_LogMessage("GS_GetGameSignatureWithGuid (GUID) ", "Game Found in LGL = " + game.DisplayName, LogLevel.LOG_INFO);
                            return game;
                        }
                    }
                }

                GameSignatureList lgl = null;
                // The file load is serialized with storageLock so it cannot read a list that
                // another thread is in the middle of saving.
                lock (storageLock)
                {
                    lgl = GameSignatureList.Load(storageDataFileName, localGameListSpec);
                }

                // Check for the specified game profile from the per-session local game list
                if (lgl != null)
                {
                    foreach (var game in lgl.SignatureList)
                    {
                        if (game.EntryGUID == entryGuid)
                        {
                            GS_LogMessage("GS_GetGameSignatureWithGuid (GUID) ", "Game Found LGL= " + game.DisplayName, LogLevel.LOG_INFO);
                            return game;
                        }
                    }
                }

                // Check for the game profile in the user's game list
                GameSignatureList ugl = GetPerUserGameList(userID);
                if (ugl != null)
                {
                    foreach (var game in ugl.SignatureList)
                    {
                        if (game.EntryGUID == entryGuid)
                        {
                            GS_LogMessage("GS_GetGameSignatureWithGuid (GUID)", "UGL Game Found by GUID= " + game.DisplayName, LogLevel.LOG_INFO);
                            return game;
                        }
                    }
                }

                GS_LogMessage("GS_GetGameSignatureWithGuid (GUID) ", "Game Not Found! (" + entryGuid + ")", LogLevel.LOG_INFO);
            }

            return null;    // not found
        }

        #region Notification Events

        /// <summary>
        /// Implement to perform custom processing when a scan is completed through the interface, GS_Scan.
        /// After returning from GS_Scan, the scanner will invoke this event handler.
        /// </summary>
        public event EventHandler GS_ScanFinishNotify;

        /// <summary>
        /// Implement to perform custom processing when a scan is completed through GameScannerLib.GS_Scan.
        /// After returning from GS_Scan, the scanner will invoke this notification delegate.
        /// </summary>
        public event EventHandler GS_ScanFinishNotifyEx;

        /// <summary>
        /// Implement to perform custom processing after a game is found via <see cref="Ixtelin.GameScanner.GameScannerLib.GS_Scan(GSGameSession)"/>.
        /// This is invoked at the time a single game is found and before the session has completed.  
        /// </summary>
        /// <remarks>
        /// This function could be invoked multiple times if <see cref="Ixtelin.GameScanner.GameScannerLib.GS_Scan(GSGameSession)"/>.GSGameSession.Scan_GetAllInstances is true.
        /// Implement <see cref="Ixtelin.GameScanner.GameScannerLib.GS_ScanFinishNotifyEx"/> to be informed about session completion and to receive completion status.
        /// </remarks>
        public event EventHandler GS_GameFoundNotify;

        /// <summary>
        /// Called when the local game list has been updated by the list manager.
        /// </summary>
        public event EventHandler GS_LocalGameListUpdatedNotify;

        /// <summary>
        /// Called when the local game list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler GS_LocalGameListXMLUpdatedNotify;

        /// <summary>
        /// Called when the user profile game list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler GS_UserGameListXMLUpdatedNotify;

        /// <summary>
        /// Called when the user profile game list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler<GSGameSignatureListEventArgs> GS_UserGameListXMLUpdatedNotifyEx;

        /// <summary>
        /// Called when the master game list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler GS_MasterGameListXMLUpdatedNotify;

        /// <summary>
        /// Called when an interface function initiates a file download and the download completes.
        /// </summary>
        public event EventHandler GS_FileDownloadCompletedNotify;

        /// <summary>
        /// Called when an interface function initiates a check for the latest version of RGC and completes.
        /// </summary>
        public event EventHandler GS_UpdateCheckingCompletedNotify;

        /// <summary>
        /// Called when the game settings list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler GS_SettingsListUpdateNotify;

        /// <summary>
        /// Called when a game starts.
        /// </summary>
        public static event EventHandler GS_GameStartNotify;

        /// <summary>
        /// Called when a game stops.
        /// </summary>
        public static event EventHandler GS_GameStopNotify;

        /// <summary>
        /// Called when a game starts, with its process ID.
        /// </summary>
        public static event EventHandler GS_GameStartWithPIDNotify;

        /// <summary>
        /// Called when a game stops, with its process ID.
        /// </summary>
        public static event EventHandler GS_GameStopWithPIDNotify;

        /// <summary>
        /// Called when a child process of a game starts.
        /// </summary>
        public static event EventHandler GS_ChildStartNotify;

        /// <summary>
        /// Called when the LoL launcher starts.
        /// </summary>
        public static event EventHandler GS_LOLStartNotify;

        /// <summary>
        /// Called when the LoL launcher stops.
        /// </summary>
        public static event EventHandler GS_LOLStopNotify;

        /// <summary>
        /// Called when the game settings list specification (and xml file) changes.
        /// </summary>
        public static event EventHandler<GSGameSettingsItemEventArgs> GS_SettingsListUpdateNotifyEx;

        #endregion

        private int _UpdateFrequency { get; set; }

        /// <value>
        /// The list of game signatures from the master game list.
        /// </value>
        private List<GameSignature> _MasterGameList = new List<GameSignature>();

        /// <value>
        /// The list of game signatures from the master game list.
        /// </value>
        public List<GameSignature> MasterGameList
        {
            get
            {
                return _MasterGameList;
            }
        }

        /// <value>
        /// The local game list for this tool session.
        /// </value>
        public List<GameSignature> LocalGameList
        {
            get
            {
                return _LocalGameList;
            }
        }

        /// <value>
        /// The Unique Machine ID (MID) to use
        /// </value>
        public static string GS_MID { get; private set; }

        /// <value>
        /// The current value of the master game list version
        /// </value>
        private static string GS_MasterGameListVersion
        {
            get
            {
                return _GS_MasterGameListVersion;
            }
        }

        /// <value>
        /// Configuration file for the scanner library.
        /// </value>
        private GameScannerConfig gsconfigObj = new GameScannerConfig();

        /// <summary>
        /// GameScanner library constructor.
        /// </summary>
        /// <param name="project">Project the game scanner is running under.</param>
        public GameScannerLib(Storage_Project project)
        {
            // The config is deserialized before anything else is set up. Any later code that reads
            // gsconfigObj sees the file's values, not the field's default instance.
            gsconfigObj = (GameScannerConfig)GSUtilsObj.DeserializeObject("GameScanner.cfg", typeof(GameScannerConfig));

            {
                _StorageProject = project;
            }

            GS_LogMessage("GS", "GameScanner version = " + GS_UtilGetVersion(), LogLevel.LOG_INFO);            
            if (GSUtilsObj.Is64BitMachine())
            {
                GS_LogMessage("GS", "64bit machine", LogLevel.LOG_INFO);
            }
            else
            {
                GS_LogMessage("GS", "32bit machine", LogLevel.LOG_INFO);
            }

            // The MID is computed once here and stored statically. Other code reads GS_MID without
            // recomputing it.
            GS_MID = GSUtilsObj.CreateMID();
            GS_LogMessage("GS", "MID = " + GS_MID, LogLevel.LOG_INFO);

#region Initialize Storage USER and PROJECT preferences

            // Specifications for storage objects
            localGameListSpec = new StorageSpecification()
            {
                UserPreference = localGameListPreference,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

            userGameListSpec = new StorageSpecification()
            {
                UserPreference = userGameListPreference,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

            gameSettingsListSpec = new StorageSpecification()
            {
                UserPreference = gameSettingsListPreference,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

            gameHistoryListSpec = new StorageSpecification()
            {
                UserPreference = gameHistoryListPreference,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

            // The master list is always stored for all users, regardless of the per-user
            // preferences used for the other lists.
            masterGameListSpec = new StorageSpecification()
            {
                UserPreference = Storage_UserPreference.ALL_USERS,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

            gameExtInfoListSpec = new StorageSpecification()
            {
                UserPreference = gameExtInfoListPreference,
                Project = project,
                ProjectFolder = "Data",
                LoadPreference = Storage_LoadPreference.PROJECT_LOAD_IF,
                SavePreference = Storage_SavePreference.NORMAL
            };

#endregion

#region restore game list from registry

            string lastUserID = string.Empty;
            try
            {
                // The roaming folder is derived as a sibling of LocalApplicationData. For example,
                // C:\Users\x\AppData\Local becomes C:\Users\x\AppData\Roaming. If this fails, it
                // is set to an empty string rather than left null.
                userRoamingFolder = Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), "Roaming");
            }
            catch (Exception)
            {
                userRoamingFolder = string.Empty;
            }

            try
            {
                // Registry.GetValue returns the default "" when the value is missing, but returns
                // null when the key itself is missing. Both cases are covered by the IsNullOrEmpty
                // check below, so no user ID is configured.
                lastUserID = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Services\GSS", "LastUserID", "");
            } catch (Exception e)
            {
                _logger.Warn("Exception retrieving last user ID", e);
            }

            if (!string.IsNullOrEmpty(lastUserID))
            {
                // The unique user ID is restored only after the storage specs exist, since
                // configuring the user may depend on them.
                GS_ConfigSetUniqueUserID(AppManager.AppName.GameScanner, lastUserID);
            }

            // Create MasterGameList file watcher
            _MasterGameListFSW = new FileSystemWatcher();

            // Add event handlers.  
            _MasterGameListFSW.Created += new FileSystemEventHandler(OnFileChanged_Notification);
            // Both Created and Changed go to one handler, so a single save can raise the handler
            // more than once.
            _MasterGameListFSW.Changed += new FileSystemEventHandler(OnFileChanged_Notification);

            // Set the type of change to watch for 
            _MasterGameListFSW.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

            // set ignoreSubDirectories == true
            _MasterGameListFSW.IncludeSubdirectories = false;

            // Create import file watcher
            _ImportFSW = new FileSystemWatcher();

            // Add event handlers.  
            _ImportFSW.Created += new FileSystemEventHandler(OnImportChanged_Notification);

            // Set the type of change to watch for 
            _ImportFSW.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

            // set ignoreSubDirectories == true
            _ImportFSW.IncludeSubdirectories = false;

#endregion

#region PM_Init
            try
            {
                // This is recorded before PM_Init, so anything that depends on the OS bitness
                // already sees the correct value during init.
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
                // The master list path under CommonApplicationData is passed to the process
                // monitor so that it watches the same machine-wide file in both the first attempt
                // and the retry.
                string mglFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ixtelin\GameScanner\MasterGameList.xml");

                GS_LogMessage("GS_Config", "Configuring PM with MGL at " + mglFile, LogLevel.LOG_INFO);

                // The per-PID, child-start and launcher callbacks are registered only after
                // PM_Init reports success, because PM_Init is where the start and stop delegates
                // are handed over. If init fails, none of these registrations are tried here; the
                // retry timer repeats the same sequence.
                if (PM_Init(mglFile, startDelegate, stopDelegate))
                {
                    GS_LogMessage("GS_Config", "PM initialized", LogLevel.LOG_INFO);

                    // Each registration is tried even when an earlier one has failed. A failure is
                    // only logged, so the monitor can end up with a partial set of callbacks.
                    if (!PM_RegisterCallback(PM_Callback_T.GameStart_CB, startWithPIDDelegate))
                    {
                        GS_LogMessage("GS_Config", "PM_RegisterCallback (start) - Failed", LogLevel.LOG_INFO);
                    }

                    if (!PM_RegisterCallback(PM_Callback_T.GameStop_CB, stopWithPIDDelegate))
                    {
                        GS_LogMessage("GS_Config", "PM_RegisterCallback (stop) - Failed", LogLevel.LOG_INFO);
                    }

                    if (!PM_RegisterChildStart(childStartDelegate))
                    {
                        GS_LogMessage("GS_Config", "PM_RegisterChildStart - Failed", LogLevel.LOG_INFO);
                    }

                    if (!PM_RegisterLoLPatcherUxFinish(patcherUxFinishDelegate))
                    {
                        GS_LogMessage("GS_Config", "PM_RegisterLoLPatcherUxFinish - Failed", LogLevel.LOG_INFO);
                    }

                    if (!PM_RegisterLoLLauncher(launcherStartDelegate, launcherStopDelegate))
                    {
                        GS_LogMessage("GS_Config", "PM_RegisterLoLLauncher - Failed", LogLevel.LOG_INFO);
                    }
                }
                else
                {
                    GS_LogMessage("GS_Config", "PM failed to initialize...try again after " + RetryPMInitDelay + "sec", LogLevel.LOG_INFO);

                    if (RetryPMInitTimer == null)
                    {
                        // The timer is created only once and AutoReset is off, so it fires a
                        // single time after 10000 ms; the elapsed handler restarts it after each
                        // failed attempt, so retries keep going until PM_Init succeeds.
                        RetryPMInitTimer = new System.Timers.Timer(10000);
                        RetryPMInitTimer.AutoReset = false;
                        RetryPMInitTimer.Elapsed += RetryPMInitTimer_Elapsed;
                        RetryPMInitTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged. The constructor still completes, but no retry
                // is scheduled in that case.
                _logger.Error(ex, "PM threw exception");
            }
#endregion
        }

        private void RetryPMInitTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                GS_LogMessage("RetryPMInitTimer_Elapsed", "Re-try PM init...", LogLevel.LOG_INFO);
                string mglFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ixtelin\GameScanner\MasterGameList.xml");
                // PM_Init is called before the null check on the timer, so one init attempt always
                // runs when the timer fires. The callbacks are registered and a retry is scheduled
                // only while the timer field is still set.
                bool pmInit = PM_Init(mglFile, startDelegate, stopDelegate);

                // Clearing RetryPMInitTimer elsewhere stops both the callback registration and any
                // further retries after this attempt.
                if (RetryPMInitTimer != null)
                {
                    if (pmInit)
                    {
                        GS_LogMessage("RetryPMInitTimer_Elapsed", "PM initialized", LogLevel.LOG_INFO);

                        if (!PM_RegisterCallback(PM_Callback_T.GameStart_CB, startWithPIDDelegate))
                        {
                            GS_LogMessage("GS_Config", "PM_RegisterCallback (start) - Failed", LogLevel.LOG_INFO);
                        }

                        if (!PM_RegisterCallback(PM_Callback_T.GameStop_CB, stopWithPIDDelegate))
                        {
                            GS_LogMessage("GS_Config", "PM_RegisterCallback (stop) - Failed", LogLevel.LOG_INFO);
                        }

                        if (!PM_RegisterChildStart(childStartDelegate))
                        {
                            GS_LogMessage("GS_Config", "PM_RegisterChildStart - Failed", LogLevel.LOG_INFO);
                        }

                        if (!PM_RegisterLoLPatcherUxFinish(patcherUxFinishDelegate))
                        {
                            GS_LogMessage("GS_Config", "PM_RegisterLoLPatcherUxFinish - Failed", LogLevel.LOG_INFO);
                        }

                        if (!PM_RegisterLoLLauncher(launcherStartDelegate, launcherStopDelegate))
                        {
                            GS_LogMessage("GS_Config", "PM_RegisterLoLLauncher - Failed", LogLevel.LOG_INFO);
                        }
                    }
                    else
                    {
                        GS_LogMessage("RetryPMInitTimer_Elapsed", "PM failed initialize...retry after " + RetryPMInitDelay + "sec", LogLevel.LOG_INFO);
                        // Restarting the same non-repeating timer schedules exactly one more
                        // attempt. The timer is not disposed on success; it simply stops firing.
                        RetryPMInitTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception re-initializing PM");
            }
        }

        /// <summary>
        /// Tear down the game scanner library
        /// </summary>
        ~GameScannerLib()
        {
            try
            {
                PM_Term();
            }
            catch (Exception ex)
            {
                _logger.Warn("Exception terminating PM", ex);
            }
        }

        private void OnImportChanged_Notification(object source, FileSystemEventArgs e)
        {
            try
            {
                {
                    GS_LogMessage("OnImportChanged_Notification", "File: " + e.FullPath + " " + e.ChangeType, LogLevel.LOG_INFO);

                    // Imports are processed only when the storage project is BACK. Under any other
                    // project, the event is logged and then ignored.
                    if (Singleton<MainStorage>.Instance.Project == Storage_Project.BACK)
                    {
                        GS_ImportHandler();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in OnImportChanged_Notification");
            }
        }
    }
}
