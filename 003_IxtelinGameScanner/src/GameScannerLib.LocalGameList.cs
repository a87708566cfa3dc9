/*
 * Reads Steam's on-disk data, builds and stores the local game list, and matches found executables
 * against the master game list. GetLibraryFolders parses libraryfolders.vdf into a
 * SteamLibraryFolders object, and GetAppManifests takes that object and collects the .acf
 * manifests from its main and numbered folders. GetSteamShortcuts gathers user-added shortcuts
 * from the userdata tree. Signatures are added to the shared _LocalGameList under storageLock
 * after a duplicate check, and the list is saved to or loaded from a file whose name ends with the
 * machine ID. GS_GetCorrectExe and GS_GetCorrectDisplayName refine a signature's executable and
 * name from the file on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Ixtelin.Storage;
using log4net;
using Ixtelin.GameScanner;
using Microsoft.Win32;

using Ixtelin;

namespace Ixtelin.GameScanner
{
    // Game Scanner Library
    public partial class GameScannerLib
    {
        // retrieve app manifests from library folders
        private List<Tuple<string, List<SteamAppManifest>>> GetAppManifests(SteamLibraryFolders steamLibraryFolders)
        {
            // Holds the folders to search for .acf files. The main folder is added as it is,
            // because GetLibraryFolders already set it to the steamapps path, while numbered
            // folders need "SteamApps" appended below.
            var libraryFolders = new List<string>();
            if (!String.IsNullOrEmpty(steamLibraryFolders.MainLibraryFolder))
                libraryFolders.Add(steamLibraryFolders.MainLibraryFolder);
            //docs: the big 7 user selectable library folders "folder1" - "folder7"
            foreach (var libraryFolder in steamLibraryFolders.GetLibraryFolders1To7())
            {
                // A bad entry, for example a path that makes Path.Combine throw, skips only that
                // folder and not the rest.
                try
                {
                    string maybeSteamApps = Path.Combine(libraryFolder, "SteamApps");
                    if (!String.IsNullOrEmpty(maybeSteamApps) && Directory.Exists(maybeSteamApps))
                    {
                        libraryFolders.Add(maybeSteamApps);
                    }
                }
                catch (Exception) { continue; }
            }

            // Each result pairs a searched folder with its parsed manifests.
            var manifestsLibraryFolders = new List<Tuple<string, List<SteamAppManifest>>>();


            // One converter and one serializer are created and reused for every file in every
            // folder.
            ISteamDataToJsonConvertSerializer convert2Json = new SteamDataToJsonConvertSerializer();
            IJsonSerializer jsonSerializer = new JsonSerializer(null);
            foreach (var libraryFolder in libraryFolders)
            {
                var appManifests = new List<SteamAppManifest>();
                // Only the top level of each folder is searched for manifests.
                var oneLibrary = Directory.GetFiles(libraryFolder, "*.acf");

                GS_LogMessage("GS_Scanner", String.Format("Numer of .acf file in library {0} is {1}", libraryFolder, oneLibrary.Length), LogLevel.LOG_INFO);
                foreach (var file in oneLibrary)
                {
                    string convertedString;
                    // A read or conversion failure is logged and leaves convertedString null, so
                    // one bad file does not end the loop.
                    try
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                        {
                            using (TextReader tr = new StreamReader(fs))
                            {
                                string localJson = tr.ReadToEnd();
                                convertedString = convert2Json.Convert(localJson);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        GS_LogMessage("GS_Scanner", String.Format("Failed to read {0}: {1}", file, ex.Message), LogLevel.LOG_INFO);
                        convertedString = null;
                    }
                    // Whatever the serializer returns for a null or unparsable string, only a
                    // non-null manifest with a non-empty AppId passes the check below.
                    var appManifest = jsonSerializer.DeserializeString<SteamAppManifest>(convertedString);


                    // The AppId comparison is an exact string match, so only the value "250820"
                    // itself is excluded.
                    if (appManifest != null && !String.IsNullOrEmpty(appManifest.AppId) &&
                        !appManifest.AppId.Equals("250820"))    // Steam linux package
                        appManifests.Add(appManifest);
                }

                // A folder with no usable manifest is left out, so every returned pair has a
                // non-empty list.
                if (appManifests.Any())
                    manifestsLibraryFolders.Add(new Tuple<string, List<SteamAppManifest>>(libraryFolder, appManifests));
            }

            return manifestsLibraryFolders;
        }


        // get all steam library folders
        private SteamLibraryFolders GetLibraryFolders(string steamPath)
        {
            // Each of these three checks returns null rather than throwing, so callers must handle
            // null for a missing Steam folder, steamapps folder or libraryfolders.vdf.
            if (String.IsNullOrEmpty(steamPath) || !Directory.Exists(steamPath))
                return null;

            var steamAppsPath = Path.Combine(steamPath, "steamapps");
            if (!Directory.Exists(steamAppsPath))
                return null;

            var libraryFoldersFile = Path.Combine(steamAppsPath, "libraryfolders.vdf");
            if (!File.Exists(libraryFoldersFile))
                return null;

            // Convert .vdf to .json
            string json;
            // Any failure while reading or converting leaves json null, which is then handled by
            // the null check after deserializing.
            try
            {
                // This FileStream constructor asks for read-write access by default; if the file
                // cannot be opened that way, the catch below turns it into a null json.
                using (FileStream fs = new FileStream(libraryFoldersFile, FileMode.Open))
                using (TextReader tr = new StreamReader(fs))
                {
                    var localJson = tr.ReadToEnd();

                    ISteamDataToJsonConvertSerializer convert2Json = new SteamDataToJsonConvertSerializer();
                    json = convert2Json.Convert(localJson);
                }
            }
            catch (Exception) { json = null; }

            IJsonSerializer jsonSerializer = new JsonSerializer(null);
            var libraryFolders = jsonSerializer.DeserializeString<SteamLibraryFolders>(json);
            // One null check covers both a failed read and a failed parse.
            if (libraryFolders == null)
                return null;

            // Stored as the steamapps path so that GetAppManifests can search it directly without
            // appending "SteamApps".
            libraryFolders.MainLibraryFolder = steamAppsPath;
            return libraryFolders;
        }

        // get Steam shortcuts, so user's non-steam games thet have been added to steam
        // can still be detected
        private List<SteamShortcut> GetSteamShortcuts(string steamPath, ILog logger)
        {
            // the user data folder is steam_path/userdata/user_id/config/shortcuts.vdf
            var userDataPath = Path.Combine(steamPath, "userdata");
            // The method always returns this list, which is empty when there is no userdata folder
            // or when an error occurs.
            var steamShortcuts = new List<SteamShortcut>();
            try
            {
                if (Directory.Exists(userDataPath))
                {
                    //get all sub-files
                    var shortcutVdfFiles = Directory.GetFiles(userDataPath, "shortcuts.vdf", SearchOption.AllDirectories);

                    // One deserializer is reused for every shortcuts.vdf found, one per account
                    // folder under userdata.
                    var deserializer = new SteamShortcutsDeserializer(logger);
                    foreach (var shortcutFilePath in shortcutVdfFiles)
                    {
                        // The try wraps the whole loop, so an exception from one file stops the
                        // remaining files, but shortcuts already added are kept.
                        var gameList = deserializer.Deserialize(shortcutFilePath);
                        steamShortcuts.AddRange(gameList);
                    }
                }
                else
                    GS_LogMessage("GS_Scanner", "Error getting Steam Shortcuts: The user doesn't have a Steam user data folder - " + userDataPath, LogLevel.LOG_INFO);
            }
            catch (Exception ex)
            {
                GS_LogMessage("GS_Scanner", "Error getting Steam Shortcuts: " + ex.Message, LogLevel.LOG_INFO);
            }

            return steamShortcuts;
        }

        // Returns the launch executable that matches the machine's bitness
        private static string GS_GetCorrectExe(GameSignature gs)
        {
            BinaryType binType;
            // Stays empty when no executable applies, which is what callers get for a null
            // signature, an unsupported type or a failed lookup.
            string launchExe = String.Empty;
            if (gs == null || string.IsNullOrEmpty(gs.LaunchExe))
                return launchExe;
            // binType alone decides which branch below runs.
            GetBinaryType(gs.LaunchExe, out binType);

            // Note: Right now, GameSignature can only store one exe. If the GetBinaryType API
            // is correct (and it should be unless we find an edge case), this is very subject
            // to change.
            if (GSUtilsObj.Is64BitMachine())
            {
                // On a 64-bit machine, a 64-bit executable is used unchanged.
                if (binType == BinaryType.SCS_64BIT_BINARY)
                {
                    launchExe = gs.LaunchExe;
                }
                else if (binType == BinaryType.SCS_32BIT_BINARY)
                {
                    // For a 32-bit executable, a 64-bit sibling named by DefaultExe64 is
                    // preferred. Example: LaunchExe C:\Games\X\x.exe with DefaultExe64 "x64.exe"
                    // gives C:\Games\X\x64.exe if that file exists, otherwise x.exe.
                    try
                    {
                        string folderPath = Path.GetDirectoryName(gs.LaunchExe);
                        string defaultLaunchExe = gs.LaunchExe;
                        if (!string.IsNullOrEmpty(gs.DefaultExe64) && !string.IsNullOrEmpty(folderPath))
                        {
                            string exePath = Path.Combine(folderPath, gs.DefaultExe64);
                            if (File.Exists(exePath))
                                launchExe = exePath;
                            else
                                launchExe = defaultLaunchExe;
                        }
                        else
                            launchExe = defaultLaunchExe;
                    }
                    catch (Exception e)
                    {
                        // After an exception, launchExe keeps its empty value.
                        GS_LogMessage("GS_GetCorrectExe", "Exception thrown: " + e.Message, LogLevel.LOG_INFO);
                        GS_LogMessage("GS_GetCorrectExe", "LaunchExe: " + gs.LaunchExe, LogLevel.LOG_INFO);
                    }

                }
                else
                    GS_LogMessage("GS_GetCorrectExe", "Unsupported binary type: " + binType, LogLevel.LOG_INFO);
            }
            else
            {
                // On a 32-bit machine, a 32-bit executable is used unchanged.
                if (binType == BinaryType.SCS_32BIT_BINARY)
                {
                    launchExe = gs.LaunchExe;
                }
                else if (binType == BinaryType.SCS_64BIT_BINARY)
                {
                    // Unlike the 64-bit branch there is no fallback here: if DefaultExe32 is
                    // missing or its file does not exist, launchExe stays empty, so a 64-bit
                    // executable is never returned on this path.
                    try
                    {
                        string folderPath = Path.GetDirectoryName(gs.LaunchExe);
                        if (!string.IsNullOrEmpty(gs.DefaultExe32) && !string.IsNullOrEmpty(folderPath))
                        {
                            string exePath = Path.Combine(folderPath, gs.DefaultExe32);
                            if (File.Exists(exePath))
                                launchExe = exePath;
                        }
                    }
                    catch (Exception e)
                    {
                        GS_LogMessage("GS_GetCorrectExe", "Exception thrown: " + e.Message, LogLevel.LOG_INFO);
                        GS_LogMessage("GS_GetCorrectExe", "LaunchExe: " + gs.LaunchExe, LogLevel.LOG_INFO);
                    }
                }
                else
                    GS_LogMessage("GS_GetCorrectExe", "Unsupported binary type: " + binType, LogLevel.LOG_INFO);
            }

            return launchExe;
        }

        // Returns correct display name of game's DisplayName to the FileDescription attribute, not
        // the actual executable name
        private static string GS_GetCorrectDisplayName(GameSignature gs)
        {
            // Returned empty when the executable is missing. Otherwise the sources are tried in
            // order: FileDescription, ProductName, InternalName, then the file name.
            string displayName = String.Empty;
            if (!string.IsNullOrEmpty(gs.LaunchExe) && File.Exists(gs.LaunchExe))
            {
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(gs.LaunchExe);
                if (!string.IsNullOrEmpty(myFileVersionInfo.FileDescription))
                {
                    displayName = myFileVersionInfo.FileDescription;
                    // A description containing "SETUP" in any case, such as "Game Setup Utility",
                    // is replaced by the executable's name, so C:\Games\game.exe gives "game".
                    // InternalName is not checked this way.
                    if (displayName.ToUpper().IndexOf("SETUP") != -1)
                    {
                        displayName = Path.GetFileNameWithoutExtension(gs.LaunchExe);
                    }
                }
                else if (!string.IsNullOrEmpty(myFileVersionInfo.ProductName))
                {
                    displayName = myFileVersionInfo.ProductName;
                    if (displayName.ToUpper().IndexOf("SETUP") != -1)
                    {
                        displayName = Path.GetFileNameWithoutExtension(gs.LaunchExe);
                    }
                }
                else if (!string.IsNullOrEmpty(myFileVersionInfo.InternalName))
                    displayName = myFileVersionInfo.InternalName;
                else
                    displayName = Path.GetFileNameWithoutExtension(gs.LaunchExe);
            }
            return displayName;
        }

        //Save LocalGameList to xml
        public static GameScannerErrorCode GS_SaveLocalGameList(string filename)
        {
            GameSignatureList myGameList;
            string machFilename;
            // Building, saving, notifying and refreshing all run under storageLock, so
            // GS_AddGame2LocalGameList cannot change the list halfway through a save.
            lock (storageLock)
            {
                myGameList = new GameSignatureList();
                // The file is specific to each machine; for example "locallist" with machine ID
                // "ABC" becomes "locallist_ABC".
                machFilename = filename + "_" + GS_MID;

                myGameList.SignatureList = _LocalGameList;
                // Whatever Save reports, the method returns GS_SUCCESS unless an exception is
                // thrown.
                myGameList.Save(machFilename, localGameListSpec);
                if (GS_LocalGameListXMLUpdatedNotify != null)
                {
                    GS_LogMessage("GS_Scanner", "Update LocalGameList Storage", LogLevel.LOG_INFO);
                    // Handlers run while storageLock is held and receive the list itself as
                    // sender.
                    GS_LocalGameListXMLUpdatedNotify(_LocalGameList, EventArgs.Empty);
                }
                // The refresh runs whether or not any handler is registered.
                PM_RefreshGameList(PM_GameListChanged_T.LocalGameListChanged, GS_UtilGetXMLFilename(GameListType.LOCAL_LIST, true, null));
            }
            return GameScannerErrorCode.GS_SUCCESS;
        }
        // load localGameList from xml file
        public List<GameSignature> GS_LoadLocalGameList(string filename)
        {
            // Built with the same suffix as in GS_SaveLocalGameList, so a save and a later load
            // with the same name use the same file.
            var fullFilename = filename + "_" + GS_MID;
            GameSignatureList signatureList = null;
            lock (storageLock)
            {
                // Only the file read is under the lock; the assignment to _LocalGameList below
                // happens outside it.
                signatureList = GameSignatureList.Load(fullFilename, localGameListSpec);
            }
            if (signatureList != null)
            {
                if (signatureList.SignatureList != null)
                {
                    // Replaces the shared list with the loaded one, and the returned reference is
                    // that same object, so a caller's changes to it also change _LocalGameList.
                    _LocalGameList = signatureList.SignatureList;
                    GS_LogMessage("GS_LoadLocalGameList", "LocalGameList successfully loaded. Filename=" + filename, LogLevel.LOG_INFO);
                    return _LocalGameList;
                }
                else
                {
                    // Both an empty file and a failed load return null; only the log message tells
                    // them apart.
                    GS_LogMessage("GS_LoadLocalGameList", "LocalGameList is empty. Filename=" + filename, LogLevel.LOG_INFO);
                    return null;
                }
            }
            else
            {
                GS_LogMessage("GS_LoadLocalGameList", "LocalGameList failed to load. Filename=" + filename, LogLevel.LOG_INFO);
                return null;
            }
        }

        // Add a new game to local game list
        private GameScannerErrorCode GS_AddGame2LocalGameList(GameSignature signature)
        {
            // The timestamp is taken before waiting for the lock.
            DateTime dtHistory = DateTime.Now;
            lock (storageLock)
            {
                // Only "not found" and "empty" lead to an add. ITEM_FOUND, and LIST_NOT_FOUND for
                // a null list, are returned to the caller unchanged.
                GameScannerErrorCode errorCode = GameSignatureExists(_LocalGameList, signature);
                if (errorCode == GameScannerErrorCode.GS_LOCAL_LIST_ITEM_NOT_FOUND || errorCode == GameScannerErrorCode.GS_LOCAL_LIST_EMPTY)
                {
                    GS_LogMessage("GS_AddGame2LocalGameList", "Game signature added to LocalGameList", LogLevel.LOG_INFO);
                    // The caller's signature object is stamped with this machine's ID and the
                    // time. This happens after the duplicate check, so the check used whatever
                    // MachineID the signature already had.
                    signature.MachineID = GS_MID;
                    signature.LastInteractTime = dtHistory;
                    _LocalGameList.Add(signature);
                    if (GS_LocalGameListUpdatedNotify != null)
                    {
                        // Raised inside the lock, right after the add.
                        GS_LocalGameListUpdatedNotify(_LocalGameList, EventArgs.Empty);
                    }
                }
                else
                {
                    GS_LogMessage("GS_AddGame2LocalGameList", "Game signature failed to add to the LocalGameList - (" + errorCode + ")", LogLevel.LOG_INFO);
                    return errorCode;
                }
            }
            return GameScannerErrorCode.GS_SUCCESS;
        }

        // seek if a valid signature exists in game list
        private GameScannerErrorCode GameSignatureExists(List<GameSignature> gameList, GameSignature seekingSignature)
        {
            // A null list and an empty list give different codes, and GS_AddGame2LocalGameList
            // treats them differently.
            if (gameList == null)
            {
                return GameScannerErrorCode.GS_LOCAL_LIST_NOT_FOUND;
            }
            if (gameList.Count == 0)
            {
                return GameScannerErrorCode.GS_LOCAL_LIST_EMPTY;
            }

            foreach (GameSignature gs in gameList)
            {
                // A duplicate needs all four fields to be equal by exact, case-sensitive
                // comparison, so "Game" and "game" with the same version count as different games.
                if (seekingSignature.DisplayName == gs.DisplayName &&
                    seekingSignature.Manufacturer == gs.Manufacturer &&
                    seekingSignature.Version == gs.Version &&
                    seekingSignature.MachineID == gs.MachineID)
                {
                    return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                }
            }
            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_NOT_FOUND;
        }

        // get corresponding signature in MGL
        private GameSignature GS_GetSignatureInMGL(string path, string steamID)
        {
            // The first matching entry in list order wins. For each entry the Steam ID is checked
            // before the executable name, so an earlier entry that matches by exe beats a later
            // one that matches by Steam ID.
            if (_MasterGameList != null)
            {
                foreach (GameSignature gs in _MasterGameList)
                {
                    if (steamID != null && steamID != String.Empty && gs.DefaultSteamID == steamID)
                    {
                        GS_LogMessage("GS_GameIsInMGL", "Found - Game = " + gs.DisplayName + "SteamID = " + gs.DefaultSteamID, LogLevel.LOG_INFO);
                        return gs;
                    }
                    if (!String.IsNullOrEmpty(path))
                    {
                        // Only the file name is compared, with case ignored through ToUpper; for
                        // example C:\Games\Foo\FOO.EXE matches a DefaultExe of "foo.exe".
                        string _launchExeUpper = Path.GetFileName(path).ToUpper();
                        if (!string.IsNullOrEmpty(gs.DefaultExe))
                        {
                            if (_launchExeUpper == gs.DefaultExe.ToUpper())
                            {
                                return gs;
                            }
                        }
                        if (!string.IsNullOrEmpty(gs.AlternativeExe))
                        {
                            // AlternativeExe holds several names joined by '|', for example
                            // "a.exe|b.exe".
                            char[] delimiter = { '|' };
                            String[] altExeList = gs.AlternativeExe.Split(delimiter);
                            foreach (String altExe in altExeList)
                            {
                                if (_launchExeUpper == altExe.ToUpper())
                                {
                                    return gs;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        // determines whether name is blacklisted
        // this is relatively hacky as we're support two cases:
        // name + exe file name exists in the blacklist
        // name exists in the blacklist

        private bool GS_IsBlacklisted(String name, String exe = null)
        {
            // Only master entries marked IGNORED are considered. The name comparison sits inside
            // the exe check, so with a null or empty exe the method returns false.
            if (_MasterGameList != null)
            {
                foreach (GameSignature gs in _MasterGameList)
                {
                    if (!string.IsNullOrEmpty(exe) && gs.BlackListOption == GameSignature.BlacklistOptions.IGNORED)
                    {
                        string _launchExeUpper = Path.GetFileName(exe).ToUpper();
                        if (!string.IsNullOrEmpty(gs.DefaultExe))
                        {
                            if (_launchExeUpper == gs.DefaultExe.ToUpper())
                            {
                                return true;
                            }
                        }
                        if (!string.IsNullOrEmpty(gs.AlternativeExe))
                        {
                            char[] delimiter = { '|' };
                            String[] altExeList = gs.AlternativeExe.Split(delimiter);
                            foreach (String altExe in altExeList)
                            {
                                if (_launchExeUpper == altExe.ToUpper())
                                {
                                    return true;
                                }
                            }
                        }
                        // This is a case-insensitive name match, checked only after the executable
                        // names of the same entry failed to match.
                        if (!string.IsNullOrEmpty(gs.DisplayName) && name.ToUpper() == gs.DisplayName.ToUpper())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // This function is for backward compatibility ONLY, future calls to this API would not have the
        // userID, therefore, will get nothing. In order to have access to this information, use the new
        // GS_AddGame2UserGameList(tempSignature, userID) API
        public GameScannerErrorCode GS_AddGame2UserGameList(GameSignature signature)
        {
            // Uses reflection to get the method name for the log lines.
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);
            // Forwards to the two-argument overload with a null user ID.
            GameScannerErrorCode result = GS_AddGame2UserGameList(signature, null);
            GS_LogMessage(methodName, "- [DEPRECATED]", LogLevel.LOG_INFO);

            return result;
        }

    }
}
