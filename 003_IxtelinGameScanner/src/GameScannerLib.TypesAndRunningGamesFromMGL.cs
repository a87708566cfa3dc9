/*
 * Holds the scanner's shared static state, native callback signatures and public types, and
 * matches one running executable path against a game list. GetCurrentRunningGamesFromMGL walks
 * each signature in turn. It builds candidate install paths from the signature's default folders,
 * alternative executables, 32/64-bit executables and running-exe components, and tests them
 * against the upper-cased running path. On the first usable match it fills in folders, helpers,
 * launch URL and an icon, makes sure per-user settings exist, appends the game to the user's game
 * list, saves it, and raises the detected and list-updated notifications. The per-user
 * dictionaries declared here sit beside plain object fields used as locks.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Management;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;
using Ixtelin.Emily.Common;


using Newtonsoft.Json;
using Ixtelin.Storage;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        /// <summary>
        /// MethodBase.GetCurrentMethod() in a static initializer returns the type's static
        /// constructor, so DeclaringType resolves to GameScannerLib and log entries are tagged with
        /// it.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static String _GS_SID = String.Empty;
        private static String _GS_MasterGameListVersion = String.Empty;
        /// <summary>
        /// Default master list location sits under the machine-wide CommonApplicationData folder,
        /// so all users share it rather than each having a profile copy.
        /// </summary>
        private static string MGL_DEFAULT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) , @"Ixtelin\GameScanner\MasterGameList.xml");
        /// <summary>
        /// volatile makes a change made on one thread visible to readers on other threads without a
        /// lock; it does not make a check-then-set sequence atomic.
        /// </summary>
        static volatile bool _Scanning_In_Progress = false;
        /// <summary>
        /// Storage mode per list kind: local, user and extended-info lists use PER_BOOT while
        /// settings and history use STANDARD; what each mode does is decided by the storage
        /// library.
        /// </summary>
        private static Storage_UserPreference localGameListPreference = Storage_UserPreference.PER_BOOT;
        private static Storage_UserPreference userGameListPreference = Storage_UserPreference.PER_BOOT;
        private static Storage_UserPreference gameSettingsListPreference = Storage_UserPreference.STANDARD;
        private static Storage_UserPreference gameHistoryListPreference = Storage_UserPreference.STANDARD;
        private static Storage_UserPreference gameExtInfoListPreference = Storage_UserPreference.PER_BOOT;
        /// <summary>
        /// Starts as true; the found-game path below copies the detected folders into their 32-bit
        /// fields only when this is false.
        /// </summary>
        private static Boolean Is64BitOperatingSystem = true;
        private static AppManager _AppManager = new AppManager();
        private static GameScannerUtils GSUtilsObj = new GameScannerUtils();
        /// <summary>
        /// Both signal flags are volatile so a flag raised on a callback thread is seen by other
        /// threads without locking.
        /// </summary>
        private static volatile Boolean SignalGameDetectedON = false;
        private static volatile Boolean SignalSettingsUpdateON = false;
        /// <summary>
        /// Per-user caches are keyed by user ID string, except perClientUserID, which maps an int
        /// to a user ID; plain Dictionary is not safe for concurrent writes, so the object fields
        /// declared among them serve as locks.
        /// </summary>
        private static Dictionary<string, Ixtelin.Storage.StorageSpecification> perUserSpecs = new Dictionary<string, Ixtelin.Storage.StorageSpecification>();
        private static object storageLock = new object();
        private static Dictionary<int, string> perClientUserID = new Dictionary<int, string>();
        private static Dictionary<string, GameSettingsList> perUserSettings = new Dictionary<string, GameSettingsList>();
        private static object perUserSettingObj = new object();
        private static object settingGetSetObj = new object();
        private static Dictionary<string, GameSignatureList> perUserUGLs = new Dictionary<string, GameSignatureList>();
        private static object perUserUGLObj = new object();
        private static string userRoamingFolder = string.Empty;

        private static List<GameSignature> _LocalGameList = new List<GameSignature>();
        /// <summary>
        /// Describes one game entry with its GUID, executable path, binary path and title; the
        /// valid flag tells whether the other fields were filled.
        /// </summary>
        public struct GameUX_Info
        {
            public Guid gameGUID { get; set; }
            public string appExePath { get; set; }
            public string configGDFBinaryPath { get; set; }
            public string title { get; set; }
            public Boolean valid { get; set; }
        }

        /// <summary>
        /// Steam library details for one installed title, keyed by its Steam ID string.
        /// </summary>
        private struct SteamGame_Info
        {
            public string steamID { get; set; }
            public string displayName { get; set; }
            public string iconPath { get; set; }
            public string publisher { get; set; }
            public string urlInfo { get; set; }
            public string installLocation { get; set; }
        }

        /// <summary>
        /// Values follow the Windows GetBinaryType SCS_* constants, so a result from that API can
        /// be cast straight to this enum; 64-bit is 6, so the order is not by bitness.
        /// </summary>
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY    = 0,
            SCS_64BIT_BINARY    = 6,
            SCS_DOS_BINARY      = 1,
            SCS_OS216_BINARY    = 5,
            SCS_PIF_BINARY      = 3,
            SCS_POSIX_BINARY    = 4,
            SCS_WOW_BINARY      = 2
        }

        /// <summary>
        /// Every value is explicit; renumbering or inserting changes the integer seen by anything
        /// that stores or passes these codes, so new codes belong at the end.
        /// </summary>
        public enum GameScannerErrorCode
        {
            GS_SUCCESS                      = 0,
            GS_NOT_CONFIGURED               = 1,
            GS_MASTER_LIST_NOT_FOUND        = 2,
            GS_MASTER_LIST_EXT_NOT_FOUND    = 3,
            GS_MASTER_LIST_EMPTY            = 4,
            GS_MASTER_LIST_EXT_EMPTY        = 5,
            GS_LOCAL_LIST_NOT_FOUND         = 6,
            GS_LOCAL_LIST_EMPTY             = 7,
            GS_LOCAL_LIST_ITEM_FOUND        = 8,
            GS_LOCAL_LIST_ITEM_NOT_FOUND    = 9,
            GS_LOCAL_LIST_ITEM_ADDED        = 10,
            GS_USER_LIST_NOT_FOUND          = 11,
            GS_USER_LIST_ITEM_FOUND         = 12,
            GS_USER_LIST_ITEM_NOT_FOUND     = 13,
            GS_FAV_LIST_ITEM_NOT_FOUND      = 14,
            GS_FAV_LIST_ITEM_FOUND          = 15,
            GS_SCAN_IN_PROGRESS             = 16,
            GS_SCAN_IDLE                    = 17,
            GS_GAME_NOT_FOUND               = 18,
            GS_UPDATE_ENABLED               = 19,
            GS_UPDATE_DISABLED              = 20,
            GS_ATT_LIST_NOT_ENOUGH_INFO     = 21,
            GS_BAD_INFO                     = 22,
            GS_FAILED                       = 23,
            GS_UNKNOWN                      = 24,
            GSC_IPC_SERVICE_NOT_AVAILABLE   = 25,
            GSC_IPC_IO_ERROR = 26,
            GS_GETGAME_IN_PROGRESS          = 27
        }

        /// <summary>
        /// Three-state answer: NOT_FOUND is separate from FALSE so "attribute absent" can be told
        /// apart from "attribute off".
        /// </summary>
        public enum GameAttributeOption
        {
            FALSE           = 0,
            TRUE            = 1,
            NOT_FOUND       = 2
        }

        public enum GameAttributeState
        {
            FALSE           = 0,
            TRUE            = 1,
            NOT_FOUND       = 2
        }

        /// <summary>
        /// Selects which list a load or save works on; the method below loads USER_LIST for the
        /// detecting user.
        /// </summary>
        public enum GameListType
        {
            MASTER_LIST     = 0,
            LOCAL_LIST      = 1,
            USER_LIST       = 2,
            SETTINGS_LIST   = 3,
            HISTORY_LIST    = 4
        }
        #region IPC bindings
        /// <summary>
        /// Cdecl signature for native callbacks that pass the game GUID plus a raw pointer and
        /// length for the executable path; the receiver must marshal the path itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LauncherStartStopDelegate(Guid gameGuid,
                                                       IntPtr exePathPtr,
                                                       Int32 exePathLength);

        /// <summary>
        /// Delegate instances are held in static fields so they stay reachable for the life of the
        /// type; a delegate handed to native code as a function pointer must not be garbage
        /// collected while that code may still call it.
        /// </summary>
        private static LauncherStartStopDelegate launcherStartDelegate  = new LauncherStartStopDelegate(LauncherStartedNotify);
        private static LauncherStartStopDelegate launcherStopDelegate   = new LauncherStartStopDelegate(LauncherStoppedNotify);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GameStartDelegate(Guid gameGuid,
                                               IntPtr exePathPtr,
                                               Int32 exePathLength);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GameStopDelegate(Guid gameGuid,
                                              IntPtr exePathPtr,
                                              Int32 exePathLength);

        /// <summary>
        /// Receives one native pointer instead of separate GUID and path arguments, so the receiver
        /// reads the callback data from that pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GameStartStopWithPIDDelegate(IntPtr StartStopWithPID_CB);

        /// <summary>
        /// Carries both the child process (pid and path) and the game process it belongs to (pid
        /// and path), each path as pointer plus length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ChildStartDelegate(uint pid,
                                                IntPtr exePathPtr,
                                                Int32 exePathLength,
                                                uint gamePid,
                                                IntPtr gamePathPtr,
                                                Int32 gamePathLength);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PatcherUxFinishDelegate();

        /// <summary>
        /// Same reason as the launcher delegates above: static fields keep these callbacks alive
        /// for native callers.
        /// </summary>
        private static GameStartDelegate startDelegate = new GameStartDelegate(GameStartedNotify);
        private static GameStopDelegate stopDelegate = new GameStopDelegate(GameStoppedNotify);
        private static GameStartStopWithPIDDelegate startWithPIDDelegate = new GameStartStopWithPIDDelegate(GameStartedWithPIDNotify);
        private static GameStartStopWithPIDDelegate stopWithPIDDelegate = new GameStartStopWithPIDDelegate(GameStoppedWithPIDNotify);
        private static ChildStartDelegate childStartDelegate = new ChildStartDelegate(ChildStartNotify);
        private static PatcherUxFinishDelegate patcherUxFinishDelegate = new PatcherUxFinishDelegate(PatcherUxFinishNotify);

        public enum PM_Callback_T
        {
            GameStart_CB,
            GameStop_CB
        }

        public enum PM_GameListChanged_T
        {
            LocalGameListChanged,
            UserGameListChanged
        }

        /// <summary>
        /// Sequential layout keeps the field order as the memory order that native code expects;
        /// the path is a raw pointer with a length, not a marshalled string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PM_Callback_Data_T
        {
            public Guid gameGuid;
            public IntPtr gamePathPtr;
            public Int32 gamePathLength;
            public uint gamePID;
        }
        #endregion

        public delegate void GetCurrentRunningGameCompleteDelegate(List<GameSignature> results);

        /// <summary>
        /// Base event data carrying the user ID so handlers know whose list or settings changed.
        /// </summary>
        public class GSEventArgs : EventArgs
        {
            public GSEventArgs(string uid) : base()
            {
                UserID = uid;
            }
            public string UserID { get; set; }
        }
        public class GSGameSignatureListEventArgs : GSEventArgs
        {
            public GSGameSignatureListEventArgs(string uid, GameSignatureList gsl) : base(uid)
            {
                GameList = gsl;
            }

            public GameSignatureList GameList { get; set; }
        }

        public class GSGameSettingsItemEventArgs : GSEventArgs
        {
            public GSGameSettingsItemEventArgs(string uid, GameSettings gsi) : base(uid)
            {
                GameSettingsItem = gsi;
            }
            public GameSettings GameSettingsItem { get; set; }
        }

        /// <summary>
        /// Returns true and adds one game to result when a signature in gameList matches path; it
        /// stops at the first recorded match, so later signatures are not checked. Returns false
        /// for an empty or missing path, a null list or no usable match. On a match it may create
        /// settings, and it loads, extends and saves the user's game list, then fires the detection
        /// signal and the list-updated notification.
        /// </summary>
        private static bool GetCurrentRunningGamesFromMGL(string path, ref List<GameSignature> result, string userID, GameSignatureList gameList)
        {
            // The running executable must exist on disk; after this point paths are compared only
            // as text.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            // Comparisons use upper-cased copies so matching ignores case, while path keeps its
            // own casing for LaunchExe.
            string upperPath = path.ToUpper();
            string upperFileName = Path.GetFileName(upperPath);
            // One timestamp per call, stamped as LastInteractTime on the recorded game.
            DateTime now = DateTime.Now;

            if (gameList == null || gameList.SignatureList == null)
            {
                return false;
            }

            foreach (GameSignature signature in gameList.SignatureList)
            {
                string defaultFolder = GetDefaultFolder6432(signature);
                string defaultFolderExe = GetDefaultFolderExe6432(signature);
                string exePath = string.Empty;
                bool altExe32Verified = false;
                bool altExe64Verified = false;
                string[] alternativeExes = null;

                // AlternativeExe is a '|'-separated list, e.g. "game.exe|game_dx11.exe" gives two
                // names; empty entries from doubled separators are skipped in both loops that use
                // it.
                if (!string.IsNullOrEmpty(signature.AlternativeExe))
                {
                    alternativeExes = signature.AlternativeExe.Split('|');
                }

                string[] components = GetComponents(defaultFolderExe);
                string exeName = signature.DefaultExe;
                // exeName starts as DefaultExe and is replaced by the first alternative whose name
                // equals the running file name; if none matches, it stays DefaultExe, even when
                // that is empty.
                if (string.IsNullOrEmpty(exeName) || string.Compare(exeName.ToUpper(), upperFileName, true) != 0)
                {
                    if (alternativeExes != null)
                    {
                        foreach (string altExe in alternativeExes)
                        {
                            if (!string.IsNullOrEmpty(altExe) && upperFileName == altExe.ToUpper())
                            {
                                exeName = altExe;
                                break;
                            }
                        }
                    }
                }

                // candidatePath lives outside the loop, so an empty component retries the previous
                // candidate; an exception while adjusting a folder clears it and that component is
                // skipped.
                string candidatePath = null;
                foreach (string component in components)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(component))
                        {
                            string componentFolder = GetAdjustedFolderName(component);
                            candidatePath = Path.Combine(componentFolder, exeName);
                        }
                    }
                    catch (Exception)
                    {
                        candidatePath = null;
                    }
                    if (!string.IsNullOrEmpty(candidatePath))
                    {
                        // exePath ends as the last expanded candidate tried; the loop breaks early
                        // only when the running path contains it, and exePath stays empty if no
                        // component gives a candidate.
                        exePath = GSUtilsObj.ExpandPath(candidatePath);
                        if (AdjustedPathContains(upperPath, exePath.ToUpper()))
                        {
                            break;
                        }
                    }
                }

                // Drops everything before the first backslash, usually the drive, so
                // "C:\Games\Foo\foo.exe" becomes "\Games\Foo\foo.exe" and can match the same
                // folder on any drive; a path with no backslash is kept whole.
                int separatorIndex = exePath.IndexOf("\\");
                if (separatorIndex != -1)
                {
                    exePath = exePath.Remove(0, separatorIndex);
                }

                // If the folder-based path is still not found, each alternative is tried in
                // exePath's folder; exePath keeps the last one tried, matched or not, and a
                // parsing exception leaves it as it was at that point.
                if (!AdjustedPathContains(upperPath, exePath.ToUpper()) && alternativeExes != null)
                {
                    try
                    {
                        string exeFolder = GetAdjustedFolderName(exePath);
                        foreach (string altExe in alternativeExes)
                        {
                            if (!string.IsNullOrEmpty(altExe))
                            {
                                exePath = Path.Combine(exeFolder, altExe);
                                if (AdjustedPathContains(upperPath, exePath.ToUpper()))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // DefaultExe32 and DefaultExe64 name bitness-specific executables in exePath's
                // folder; a hit on either is enough for found by itself, without the file-name and
                // info checks.
                if (!string.IsNullOrEmpty(signature.DefaultExe32))
                {
                    string exe32Path = Path.Combine(GetAdjustedFolderName(exePath), signature.DefaultExe32);
                    if (AdjustedPathContains(upperPath, exe32Path.ToUpper()))
                    {
                        altExe32Verified = true;
                    }
                }

                if (!string.IsNullOrEmpty(signature.DefaultExe64))
                {
                    string exe64Path = Path.Combine(GetAdjustedFolderName(exePath), signature.DefaultExe64);
                    if (AdjustedPathContains(upperPath, exe64Path.ToUpper()))
                    {
                        GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "altExe64Verified = " + path, LogLevel.LOG_INFO);
                        altExe64Verified = true;
                    }
                }

                // Primary test: the folder path is contained, the running file name equals
                // exeName, and both DefaultInfo01 and DefaultInfo02 are empty, so a signature with
                // either set is not accepted by this clause. For running "D:\Games\Foo\foo.exe"
                // with exeName "foo.exe", the name part passes; the folder part depends on
                // AdjustedPathContains.
                bool found = (AdjustedPathContains(upperPath, exePath.ToUpper())
                              && Path.GetFileName(path).ToUpper() == exeName.ToUpper()
                              && string.IsNullOrEmpty(signature.DefaultInfo01)
                              && string.IsNullOrEmpty(signature.DefaultInfo02))
                             || altExe32Verified
                             || altExe64Verified;

                // First fallback joins DefaultFolder and exeName with no separator, so the folder
                // is expected to end in a backslash; a leading %ProgramFiles% is removed, e.g.
                // "%ProgramFiles%\Foo\" plus "foo.exe" gives "\Foo\foo.exe", then a plain Contains
                // is used. It requires DefaultExe to be set even when exeName is an alternative.
                if (!found && !string.IsNullOrEmpty(defaultFolder) && !string.IsNullOrEmpty(signature.DefaultExe))
                {
                    string folderExePath;
                    if (defaultFolder.StartsWith("%ProgramFiles%"))
                    {
                        folderExePath = string.Format("{0}{1}", defaultFolder.Remove(0, "%ProgramFiles%".Length), exeName);
                    }
                    else
                    {
                        folderExePath = string.Format("{0}{1}", defaultFolder, exeName);
                    }
                    folderExePath = GetAdjustedVariablePath(folderExePath);
                    found = upperPath.Contains(folderExePath.ToUpper());
                }

                // Second fallback accepts the derived exePath on containment alone, without the
                // file-name equality or DefaultInfo checks of the primary test.
                if (!found && !string.IsNullOrEmpty(exePath))
                {
                    found = AdjustedPathContains(upperPath, exePath.ToUpper());
                }

                // Last fallback: the components parsed from RunningExe are checked against the
                // running path by IsPathContainsComponents.
                if (!found && !string.IsNullOrEmpty(signature.RunningExe))
                {
                    string[] runningComponents = GetComponents(signature.RunningExe);
                    if (runningComponents != null && IsPathContainsComponents(path, runningComponents))
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    continue;
                }

                // The found entry starts from the signature and is then rewritten from the real
                // running path, beginning with LaunchExe.
                GameSignature foundGame = signature;
                foundGame.LaunchExe = path;
                GS_LogMessage("GetCurrentRunningGamesFromMGL: ", " found game LaunchExe = " + foundGame.LaunchExe, LogLevel.LOG_INFO);

                // Only matches whose file exists and that are not blacklisted as IGNORED are
                // recorded; others fall through to the logging at the end of the loop and the scan
                // moves on.
                if (File.Exists(foundGame.LaunchExe) && foundGame.BlackListOption != GameSignature.BlacklistOptions.IGNORED)
                {
                    foundGame.DetectingMethod = GameSignature.DetectMethod.EXE_PATH_AUTODETECT;
                    GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "Add and Save " + foundGame.LaunchExe, LogLevel.LOG_INFO);
                    GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "LGL Path =  " + localGameListSpec.FolderName, LogLevel.LOG_INFO);
                    GS_LogMessage("GS_AddDetectGetCurrentRunningGamesFromMGLedGameEx: ", "UGL Path =  " + userGameListSpec.FolderName, LogLevel.LOG_INFO);

                    if (!string.IsNullOrEmpty(foundGame.LaunchExe))
                    {
                        // DefaultFolderExe keeps the last folder plus file name, cut at the
                        // second-to-last backslash: "C:\Games\Foo\foo.exe" gives "\Foo\foo.exe",
                        // and "C:\foo.exe" gives "\foo.exe". The lastSeparator > 0 test avoids a
                        // backward search from a negative start index.
                        string launchExe = foundGame.LaunchExe;
                        int lastSeparator = launchExe.LastIndexOf("\\");
                        int previousSeparator = lastSeparator > 0 ? launchExe.LastIndexOf("\\", lastSeparator - 1) : -1;
                        if (previousSeparator != -1)
                        {
                            foundGame.DefaultFolderExe = foundGame.LaunchExe.Remove(0, previousSeparator);
                        }
                        else if (lastSeparator != -1)
                        {
                            foundGame.DefaultFolderExe = foundGame.LaunchExe.Remove(0, lastSeparator);
                        }
                        // On a 32-bit OS the 32-bit fields mirror the detected values.
                        if (!Is64BitOperatingSystem)
                        {
                            foundGame.DefaultFolderExe32 = foundGame.DefaultFolderExe;
                        }
                        // GetDirectoryName can throw on a malformed path; then both folder fields
                        // are cleared instead of keeping master-list values.
                        try
                        {
                            foundGame.DefaultFolder = Path.GetDirectoryName(foundGame.LaunchExe);
                            if (!Is64BitOperatingSystem)
                            {
                                foundGame.DefaultFolder32 = foundGame.DefaultFolder;
                            }
                        }
                        catch (Exception)
                        {
                            foundGame.DefaultFolder = string.Empty;
                            foundGame.DefaultFolder32 = string.Empty;
                            GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "Path.GetDirectoryName threw an exception: LaunchExe = " + foundGame.LaunchExe, LogLevel.LOG_INFO);
                        }
                    }

                    // Each '|'-separated helper that exists as written is kept; otherwise
                    // AdjustLaunchHelper may rewrite it relative to the running path, and the
                    // rewritten form is kept. Entries that fail both are dropped, so "a.exe|b.exe"
                    // with only b resolving gives "b.exe", and none resolving gives an empty
                    // string.
                    if (!string.IsNullOrEmpty(signature.LaunchHelper))
                    {
                        string[] helpers = signature.LaunchHelper.Split('|');
                        string launchHelper = string.Empty;
                        foreach (string helper in helpers)
                        {
                            if (File.Exists(helper))
                            {
                                if (launchHelper != string.Empty)
                                {
                                    launchHelper += "|";
                                }
                                launchHelper += helper;
                            }
                            else
                            {
                                string adjustedHelper = helper;
                                if (AdjustLaunchHelper(ref adjustedHelper, path, false))
                                {
                                    if (launchHelper != string.Empty)
                                    {
                                        launchHelper += "|";
                                    }
                                    launchHelper += adjustedHelper;
                                }
                            }
                        }
                        foundGame.LaunchHelper = launchHelper;
                    }

                    if (!string.IsNullOrEmpty(signature.DefaultSteamID) && signature.SourceEx == GameSignature.GameSourceEx.STEAM)
                    {
                        foundGame.LaunchUrl = "steam://rungameid/" + signature.DefaultSteamID;
                    }
                    else
                    {
                        foundGame.LaunchUrl = signature.LaunchUrl;
                    }
                    foundGame.LastInteractTime = now;
                    foundGame.LaunchHelperExcludables = signature.LaunchHelperExcludables;

                    // Icon work never stops detection: any failure is logged and the game is still
                    // recorded, just without a new DisplayIconPath.
                    try
                    {
                        // Path.Combine with one element returns it unchanged, so the trailing
                        // backslash added here is what lets iconFolder plus "<EntryGUID>.ico" form
                        // a valid file path.
                        string iconFolder = Path.Combine(new string[] { localGameListSpec.FolderName + "\\GameIcons\\" });
                        string iconPath = iconFolder + foundGame.EntryGUID + ".ico";
                        Icon icon = null;
                        if (!Directory.Exists(iconFolder))
                        {
                            Directory.CreateDirectory(iconFolder);
                        }
                        // Extraction is tried three ways in order: the first icon resource via
                        // IconExtractor, then ExtractIconFromExe, then ExtractIconFromImage on
                        // path. Each later attempt runs only if the earlier ones gave no icon, and
                        // path and LaunchExe are still the same string here.
                        try
                        {
                            using (IconExtractor extractor = new IconExtractor(foundGame.LaunchExe))
                            {
                                icon = extractor.GetIcon(0);
                            }
                        }
                        catch (Exception extractException)
                        {
                            GS_LogMessage("GetCurrentRunningGamesFromMGL", "Exception = " + extractException.ToString(), LogLevel.LOG_INFO);
                            icon = null;
                        }
                        if (icon == null)
                        {
                            ExtractIconFromFile exeIconExtractor = new ExtractIconFromFile();
                            icon = exeIconExtractor.ExtractIconFromExe(foundGame.LaunchExe);
                        }
                        if (icon == null)
                        {
                            ExtractIconFromFile imageIconExtractor = new ExtractIconFromFile();
                            icon = imageIconExtractor.ExtractIconFromImage(path);
                        }
                        if (icon != null)
                        {
                            // FileMode.Create overwrites any icon saved earlier for the same
                            // EntryGUID.
                            using (FileStream iconStream = new FileStream(iconPath, FileMode.Create))
                            {
                                icon.Save(iconStream);
                            }
                            // The native icon handle is released once the icon has been written to
                            // disk.
                            if (icon.Handle != IntPtr.Zero)
                            {
                                ExtractIconFromFile.DestroyIcon(icon.Handle);
                            }
                        }
                        // The check is on the file, so an icon left from an earlier detection is
                        // still used when extraction gives nothing this time.
                        if (File.Exists(iconPath))
                        {
                            foundGame.DisplayIconPath = iconPath;
                        }
                        else
                        {
                            GS_LogMessage("GetCurrentRunningGamesFromMGL", "No Icon is created", LogLevel.LOG_INFO);
                        }
                    }
                    catch (Exception iconException)
                    {
                        GS_LogMessage("GetCurrentRunningGamesFromMGL", "Icon extract failed: [" + iconException.ToString() + "]", LogLevel.LOG_INFO);
                    }

                    // GS_GetCorrectExe may name a different executable for the game; it replaces
                    // LaunchExe only after the folders and icon were taken from the running path,
                    // so those still describe the detected file.
                    string correctExe = GS_GetCorrectExe(foundGame);
                    if (!string.IsNullOrEmpty(correctExe) && !string.IsNullOrEmpty(foundGame.LaunchExe) && foundGame.LaunchExe != correctExe)
                    {
                        GS_LogMessage("GetCurrentRunningGamesFromMGL", "Current exe: " + foundGame.LaunchExe + " | Suggested exe: " + correctExe, LogLevel.LOG_INFO);
                        foundGame.LaunchExe = correctExe;
                    }

                    // GameInfo carries the identifying fields used to look up this user's stored
                    // settings.
                    GameInfo gameInfo = new GameInfo();
                    gameInfo.INFO_DisplayName = foundGame.DisplayName;
                    gameInfo.INFO_EntryGUID = foundGame.EntryGUID;
                    gameInfo.INFO_GameID = foundGame.GameID;
                    gameInfo.INFO_LaunchExe = foundGame.LaunchExe;

                    // When settings already exist, their EntryGUID replaces the signature's, so
                    // the user-list entry matches the stored settings; the icon file above was
                    // named with the GUID held before this swap.
                    GameSettings existingSettings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
                    if (existingSettings != null)
                    {
                        foundGame.EntryGUID = existingSettings.INFO_EntryGUID;
                    }
                    else
                    {
                        // New settings copy HWBoost and overlay from the signature, but overlay
                        // stays off when OverlayDefault is FALSE: OverlayEnabled true with
                        // OverlayDefault FALSE stores ATT_IsOverlayON false. All attributes are
                        // then written at once.
                        GameSettings newSettings = new GameSettings();
                        newSettings.ATT_IsHWBoostON = foundGame.HWBoostEnabled;
                        newSettings.ATT_IsOverlayON = foundGame.OverlayEnabled;
                        if (foundGame.OverlayEnabled && foundGame.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                        {
                            newSettings.ATT_IsOverlayON = false;
                        }
                        newSettings.INFO_DisplayName = foundGame.DisplayName;
                        newSettings.INFO_EntryGUID = foundGame.EntryGUID;
                        newSettings.INFO_GameID = foundGame.GameID;
                        newSettings.INFO_LaunchExe = foundGame.LaunchExe;
                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newSettings, true, userID);
                    }

                    GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "Adding game to UGL " + foundGame.LaunchExe, LogLevel.LOG_INFO);
                    // A missing user list starts a new one; the game is appended without looking
                    // for an existing entry for it.
                    GameSignatureList userGameList = LoadGameList(GameListType.USER_LIST, userID);
                    if (userGameList == null)
                    {
                        userGameList = new GameSignatureList();
                    }
                    userGameList.SignatureList.Add(foundGame);

                    // The shared userGameListSpec is first pointed at this user's project folder,
                    // and a user with no per-user spec saves through it; afterwards the folder of
                    // the spec actually used is copied back into userGameListSpec.
                    userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
                    StorageSpecification userSpec = GetPerUserSpec(userID);
                    if (userSpec == null)
                    {
                        userSpec = userGameListSpec;
                    }
                    // The list name includes the ID from CreateMID, so each machine saves under
                    // its own "UserGameList_<id>" name.
                    string machineID = GSUtilsObj.CreateMID();
                    string userGameListName = "UserGameList_" + machineID;
                    userGameList.Save(userGameListName, userSpec);
                    userGameListSpec.ProjectFolder = userSpec.ProjectFolder;

                    // Notifications run only after the save; returning here means result grows by
                    // one at most per call and no later signature is examined.
                    SignalGameDetected();
                    Handle_UserGameListXMLUpdatedNotify(userGameList, userID);
                    result.Add(foundGame);
                    return true;
                }

                // Reached only for a rejected match: blacklisted IGNORED entries and files that no
                // longer exist are logged, and the loop continues with the next signature.
                if (signature.BlackListOption == GameSignature.BlacklistOptions.IGNORED)
                {
                    GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "<Blacklisted> " + foundGame.LaunchExe, LogLevel.LOG_INFO);
                }
                else if (!File.Exists(foundGame.LaunchExe))
                {
                    GS_LogMessage("GetCurrentRunningGamesFromMGL: ", "Game Found but path is invalid " + foundGame.LaunchExe, LogLevel.LOG_INFO);
                }
            }

            // No signature led to a recorded game; result is left unchanged.
            return false;
        }
    }
}
