namespace Ixtelin.GameScanner
{
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Globalization;                                    // For CultureInfo.
using System.Management;                                       // For WMI classes like, ManagementEventWatcher, ManagementQuery
using Microsoft.Win32;                                         // For RegistryKey
using System.Windows.Forms;
using Newtonsoft;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;

public partial class GameScannerLib
{
        void GS_ImportHandler()
        {
            // The short pause gives the writer time to finish the dropped file before it is read.
            Thread.Sleep(100);
            try
            {
                string[] filenames = Directory.GetFiles(IGL_DEFAULT_PATH, "*.xml", SearchOption.TopDirectoryOnly);
                if (filenames.Count() > 0)
                {
                    foreach (string xmlFile in filenames)
                    {
                        // A file listed a moment ago may already be gone, for example removed by
                        // an overlapping run, so each one is checked again before it is read.
                        if (File.Exists(xmlFile))
                        {
                            try
                            {
                                GameScannerErrorCode errCode = GameScannerErrorCode.GS_FAILED;
                                ImportGameInfo info = (ImportGameInfo)GSUtilsObj.DeserializeObject(xmlFile, typeof(ImportGameInfo));
                                string path = info.GameInfo.INFO_LaunchExe;
                                GameSignature gSig = new GameSignature();
                                GameInfo gInfo = new GameInfo();

                                // CLEAR_ALL carries no executable, so the parent-folder lookup is
                                // skipped for it; every other action needs a launch path.
                                if (info.Action != ImportGameInfo.ActionType.CLEAR_ALL)
                                {
                                    string parentFolderName = Directory.GetParent(path).Name;
                                    // The display name is the executable's folder plus its file name,
                                    // so C:\Games\Foo\foo.exe becomes "Foo\foo.exe".
                                    gSig.DisplayName = parentFolderName + @"\" + Path.GetFileName(path);
                                    try
                                    {
                                        // GetFullPath normalises the path so matching against stored
                                        // entries is consistent; if it throws, the raw path is kept
                                        // rather than dropping the command.
                                        gSig.LaunchExe = Path.GetFullPath(path);
                                    }
                                    catch (Exception)
                                    {
                                        GS_LogMessage("Import", string.Format("Exception in GetFullPath for {0}", path));
                                        gSig.LaunchExe = path;
                                    }
                                    gSig.Source = GameSignature.GameSource.DIRECT;
                                    gSig.SourceEx = GameSignature.GameSourceEx.DIRECT;
                                    gSig.DetectingMethod = GameSignature.DetectMethod.MANUAL;
                                    // Games added through import start with the overlay enabled unless
                                    // a later OVL_OFF command turns it off.
                                    gSig.OverlayEnabled = true;                             // Default to true to be compatible with the original API
                                    gSig.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE; //  Default to true to be compatible with the original API
                                }


                                switch (info.Action)
                                {
                                    case ImportGameInfo.ActionType.ADD:
                                        // Add to User Game List
                                        errCode = this.GS_AddGame2UserGameList(gSig);
                                        GS_LogMessage("Import", "ADD - " + info.GameInfo.INFO_LaunchExe + " -> " + errCode);
                                        break;

                                    case ImportGameInfo.ActionType.REMOVE:
                                        // Remove from User Game List
                                        errCode = this.GS_RemoveGameInUserGameList(gSig);
                                        GS_LogMessage("Import", "REMOVE - " + info.GameInfo.INFO_LaunchExe + " -> " + errCode);
                                        break;

                                    case ImportGameInfo.ActionType.CLEAR_ALL:
                                        // Clear User Game List
                                        errCode = this.GS_ClearUserGameList();
                                        GS_LogMessage("Import", "CLEAR_ALL -> " + errCode);
                                        break;

                                    case ImportGameInfo.ActionType.OVL_ON:
                                        // Set Overlay Enable
                                        try
                                        {
                                            gInfo.INFO_LaunchExe = Path.GetFullPath(path);
                                        }
                                        catch (Exception)
                                        {
                                            gInfo.INFO_LaunchExe = path;
                                            GS_LogMessage("Import", string.Format("Exception in GetFullPath for {0}", path));
                                        }
                                        errCode = this.GS_SET_OverlayState(gInfo, true);
                                        GS_LogMessage("Import", "OVL STATE ON " + errCode);
                                        break;

                                    case ImportGameInfo.ActionType.OVL_OFF:
                                        // Set Overlay Disable
                                        try
                                        {
                                            gInfo.INFO_LaunchExe = Path.GetFullPath(path);
                                        }
                                        catch (Exception)
                                        {
                                            gInfo.INFO_LaunchExe = path;
                                            GS_LogMessage("Import", string.Format("Exception in GetFullPath for {0}", path));
                                        }
                                        errCode = this.GS_SET_OverlayState(gInfo, false);
                                        GS_LogMessage("Import", "OVL STATE OFF " + errCode);
                                        break;

                                    default:
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A command that cannot be read or carried out is logged and
                                // dropped, so the files after it are still handled.
                                _logger.Error(ex, "Exception in OnImportChanged_Notification");
                            }
                            // The command file is deleted whatever the returned error code, and
                            // also when the command threw, so a failed command is not retried.
                            File.Delete(xmlFile);

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in OnImportChanged_Notification");
            }

        }

        /// <summary>
        /// Moves the shared GameSettingsList into the per-user location. Old and new use the same
        /// id and project folder and differ only in all-user versus per-user scope.
        /// </summary>
        void GS_MergeGameSettingsList() {
            try
            {
                string oldGSLID = "GameSettingsList_" + GS_MID;
                string newGSLID = "GameSettingsList_" + GS_MID;

                StorageSpecification oldGSLSpec = new StorageSpecification
                {
                    UserPreference = Storage_UserPreference.All_User,
                    Project = Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                    ProjectFolder = "GameScanner",
                    LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                    SavePreference = Storage_SavePreference.AlwaysToFile
                };

                StorageSpecification newGSLSpec = new StorageSpecification
                {
                    UserPreference = Storage_UserPreference.Per_User,
                    Project = Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                    ProjectFolder = "GameScanner",
                    LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                    SavePreference = Storage_SavePreference.AlwaysToFile
                };


                GameSettingsList newGSL = GameSettingsList.Load(newGSLID, newGSLSpec);
                GameSettingsList oldGSL = GameSettingsList.Load(oldGSLID, oldGSLSpec);

                // When both scopes resolve to the same folder, merging would read and write one
                // file and the delete below would remove live data, so nothing is done.
                if (oldGSLSpec.FolderName != newGSLSpec.FolderName)
                {
                    // If there is no per-user list yet, the old list is copied over as a whole;
                    // nothing is merged.
                    if (newGSL == null && oldGSL != null)
                    {
                        GS_LogMessage("GS_MergeGameSettingsList", "Merge Settings");

                        oldGSL.Save(newGSLID, newGSLSpec);
                        Thread.Sleep(50);
                    }
                    else if(newGSL != null && oldGSL != null)
                    {
                        // Entries already present in the new list, matched by GUID or by launch
                        // path ignoring case, are left as they are; only missing entries are
                        // appended.
                        foreach (GameSettings oldGS in oldGSL.SettingsList)
                        {
                            bool isFound = false;
                            foreach (GameSettings newGS in newGSL.SettingsList)
                            {
                                if (newGS.INFO_EntryGUID == oldGS.INFO_EntryGUID)
                                {
                                    isFound = true;
                                    break;
                                }
                                // if GUID is not found, there might be changes in Data Base, we use full path as alternative
                                if (string.IsNullOrEmpty(newGS.INFO_LaunchExe) == false && string.IsNullOrEmpty(oldGS.INFO_LaunchExe) == false
                                    && newGS.INFO_LaunchExe.ToUpper() == oldGS.INFO_LaunchExe.ToUpper())
                                {
                                    isFound = true;
                                    break;
                                }
                            }
                            if (!isFound)
                            {
                                newGSL.SettingsList.Add(oldGS);
                            }
                        }
                        newGSL.Save(newGSLID, newGSLSpec);
                    }

                    // The old file is deleted whenever the folders differ, even if neither list
                    // loaded. If the save above throws, the outer catch runs first and the old
                    // file is kept.
                    string oldGSLPath = GSUtilsObj.ExpandPath(oldGSLSpec.FolderName) + @"\" + oldGSLID + ".xml";
                    if (File.Exists(oldGSLPath))
                    {
                        GS_LogMessage("GS_MergeGameSettingsList", "Deleted old GSL: " + oldGSLPath);
                        File.Delete(oldGSLPath);
                    }
                }
                else
                {
                    GS_LogMessage("GS_MergeGameSettingsList", "Same place | "+GSUtilsObj.ExpandPath(newGSLSpec.FolderName));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GS_MergeGameSettingsList");
            }
        }

        #region GameScannerLib :: Merging Utilities
        /// <summary>
        /// <para>This function will merge the UGL that provided in the oldPath with the new location. After the merging,
        /// the new location will becming the latest UGL.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatablity. While GS is utilizing the data injection, user
        /// might want for get the last UGL created in by the old GS. They can use this function to merge their 
        /// UserGameList from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old UserGameList.xml is located.</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <returns>An error code.</returns>
        public GameScannerErrorCode GS_UtilMergeUGL(string oldPath, bool deleteWhenDone)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]");
            // Passing a null user id leaves the choice of folder to
            // GS_GetCurrentProjectFolderPerUser.
            GameScannerErrorCode retErrCode = GS_UtilMergeUGL(oldPath, deleteWhenDone, null);
            GS_LogMessage(methodName, "- [DEPRECATED]");
            return retErrCode;
        }

        /// <summary>
        /// <para>This function will merge the UGL that provided in the oldPath with the new location. After the merging,
        /// the new location will becming the latest UGL.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatablity. While GS is utilizing the data injection, user
        /// might want for get the last UGL created in by the old GS. They can use this function to merge their 
        /// UserGameList from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old UserGameList.xml is located.</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <param name="userID">User ID from OS.</param>
        /// <returns>An error code.</returns>
        public GameScannerErrorCode GS_UtilMergeUGL(string oldPath, bool deleteWhenDone, string userID)
        {
            // The same generic merge handles any prefixed game list; the "UserGameList_" prefix
            // gives the file name UserGameList_ followed by the machine id.
            return GS_MergeFilePerUser(oldPath, "UserGameList_", deleteWhenDone, userID);
        }

        /// <summary>
        /// <para>This function will merge the GSL that provided in the oldPath with the new location. After the merging,
        /// the new location will becming the latest GSL.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatablity. While GS is utilizing the data injection, user
        /// might want for get the last GSL created in by the old GS. They can use this function to merge their 
        /// GameSettingsList from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old GameSettingsList_XXXX.xml is located.</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <returns>An error code.</returns>
        public GameScannerErrorCode GS_UtilMergeGSL(string oldPath, bool deleteWhenDone)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]");
            GameScannerErrorCode retErrCode = GS_UtilMergeGSL(oldPath, deleteWhenDone, null);
            GS_LogMessage(methodName, "- [DEPRECATED]");
            return retErrCode;
        }

        /// <summary>
        /// <para>This function will merge the GSL that provided in the oldPath with the new location. After the merging,
        /// the new location will becoming the latest GSL.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatablity. While GS is utilizing the data injection, user
        /// might want for get the last GSL created in by the old GS. They can use this function to merge their 
        /// GameSettingsList from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old GameSettingsList_XXXX.xml is located.</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <param name="userID">User ID from OS.</param>
        /// <returns>An error code.</returns>
        public GameScannerErrorCode GS_UtilMergeGSL(string oldPath, bool deleteWhenDone, string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, string.Format("+ (userID = [{0}])", (userID == null ? "<none provided>" : userID)));
            string newGSLID = "GameSettingsList_" + GS_MID;
            string currentGSLID = "GameSettingsList_" + GS_MID;
            // The old file must carry the same machine id as this machine, so a list copied from
            // another machine with a different id is not found here.
            string oldGSLPath = Path.Combine(oldPath, newGSLID + ".xml");
            string oldGSLFolder = string.Empty;

            if (!File.Exists(oldGSLPath))
            {
                GS_LogMessage(methodName, "- return: [bad info]");
                return GameScannerErrorCode.GS_BAD_INFO;
            }
            oldGSLFolder = Path.GetDirectoryName(oldGSLPath);
            StorageSpecification currentGSLSpec = new StorageSpecification
            {
                UserPreference = Storage_UserPreference.All_User,
                Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID),
                LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                SavePreference = Storage_SavePreference.AlwaysToFile
            };

            GameSettingsList currentGSL = GameSettingsList.Load(currentGSLID, currentGSLSpec);
            // A missing or empty current list starts as an empty list, so the merge can still add
            // every old entry.
            if ((currentGSL == null) || (currentGSL.SettingsList == null))
            {
                currentGSL = new GameSettingsList();
            }
            GameSettingsList oldGSL = (GameSettingsList)GSUtilsObj.DeserializeObject(oldGSLPath, typeof(GameSettingsList));

            if ((oldGSL == null) || (oldGSL.SettingsList == null))
            {
                GS_LogMessage(methodName, "- return: [not enough info]");
                return GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO;
            }

            // An empty old list returns the same code as a missing one, and the old file is left
            // untouched.
            if (oldGSL.SettingsList.Count == 0)
            {
                GS_LogMessage(methodName, "- return: [not enough info]");
                return GameScannerErrorCode.GS_ATT_LIST_NOT_ENOUGH_INFO;
            }

            // When the old file already sits in the current folder, the call succeeds without
            // merging and without deleting anything.
            if (!string.IsNullOrEmpty(oldGSLFolder) && (oldGSLFolder.ToUpper() != GSUtilsObj.ExpandPath(currentGSLSpec.FolderName).ToUpper()))
            {
                if ((currentGSL != null) && (oldGSL != null))
                {
                    foreach (GameSettings oldGS in oldGSL.SettingsList)
                    {
                        bool unUsed_isFound = false;
                        bool isGSListChanged = false;
                        GameSettings newGS = new GameSettings();
                        foreach (GameSettings currentGS in currentGSL.SettingsList)
                        {
                            // Search for the old game setting from the new GS list
                            if (currentGS.INFO_EntryGUID == oldGS.INFO_EntryGUID)
                            {
                                unUsed_isFound = true;
                            }
                            // if GUID is not found, there might be changes in Data Base, we use full path as alternative
                            else if (string.IsNullOrEmpty(currentGS.INFO_LaunchExe) == false &&
                                string.IsNullOrEmpty(oldGS.INFO_LaunchExe) == false &&
                                currentGS.INFO_LaunchExe.ToUpper() == oldGS.INFO_LaunchExe.ToUpper())
                            {
                                unUsed_isFound = true;
                            }

                            // Matches are by GUID first, then by launch path ignoring case. The
                            // first match wins.
                            if (unUsed_isFound)
                            {
                                newGS = currentGS;
                                // For last-interaction time the later value wins. For example,
                                // current 200 and old 150 keeps 200, while current 100 and old 150
                                // takes 150.
                                if (currentGS.ATT_UserLastInteractTime >= oldGS.ATT_UserLastInteractTime)
                                {
                                    GS_LogMessage("GS_UtilMergeGSL", "New ULIT > Old ULIT (" + currentGS.INFO_DisplayName + ") keep new ULIT");
                                }
                                else
                                {
                                    GS_LogMessage("GS_UtilMergeGSL", "New ULIT < Old ULIT (" + currentGS.INFO_DisplayName + ") keep old ULIT");
                                    newGS.ATT_UserLastInteractTime = oldGS.ATT_UserLastInteractTime;
                                    isGSListChanged = true;
                                }
                                if (oldGS.ATT_UserTotalPlayedTime != 0)
                                {
                                    GS_LogMessage("GS_UtilMergeGSL", "Update the played time (" + currentGS.INFO_DisplayName + ")");
                                    // Played time is added, not replaced. For example, current 30
                                    // plus old 45 stores 75, so running the same merge twice
                                    // counts the old time twice.
                                    newGS.ATT_UserTotalPlayedTime += oldGS.ATT_UserTotalPlayedTime;
                                    isGSListChanged = true;
                                }

                                // If nothing changed, don't write the new GS to list, skip that
                                if (isGSListChanged == false)
                                    break;

                                // if have a change, remove the old Game Setting from the list
                                currentGSL.SettingsList.Remove(currentGS);
                                break;
                            }
                        }

                        // Add old Game Setting to new list if not found
                        if (unUsed_isFound == false)
                        {
                            GS_LogMessage("GS_UtilMergeGSL", "Not found in new record, adding to new record (" + oldGS.INFO_DisplayName + ")");
                            currentGSL.SettingsList.Add(oldGS);
                        }
                        // if found and changed, write the new GS to list
                        else if ((unUsed_isFound == true) && (isGSListChanged != false))
                        {
                            GS_LogMessage("GS_UtilMergeGSL", "Found in new record but updated (" + newGS.INFO_DisplayName + ")");
                            currentGSL.SettingsList.Add(newGS);
                        }
                        // if found and not changed, do nothing
                        else
                        {
                            GS_LogMessage("GS_UtilMergeGSL", "Found in new record but nothing is changed (" + newGS.INFO_DisplayName + ")");
                        }
                    }
                    // Saved once after all entries are processed. The old file is deleted only
                    // when the caller asked for it.
                    currentGSL.Save(currentGSLID, currentGSLSpec);
                }
                if (File.Exists(oldGSLPath))
                {
                    // Delete the file after merging
                    if (deleteWhenDone)
                    {
                        GS_LogMessage("GS_UtilMergeGSL", "Deleted old File: " + oldGSLPath);
                        File.Delete(oldGSLPath);
                    }
                }
            }
            GS_LogMessage(methodName, "- return: [success]");
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// <para>This function will merge the prefix file"filename_XXX.xml" that provided in the oldPath with the new location. 
        /// After the merging, the new location will becoming the latest file.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatibility. While GS is utilizing the data injection, user
        /// might want for get the last UGL created in by the old GS. They can use this function to merge their 
        /// filename.xml from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old filename_XXX.xml is located.</param>
        /// <param name="fileName">FileName want to merge</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <returns>An error code.</returns>
        GameScannerErrorCode GS_MergeFilePerUser(string oldPath, string fileName, bool deleteWhenDone)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]");
            GameScannerErrorCode retErrCode = GS_MergeFilePerUser(oldPath, fileName, deleteWhenDone, null);
            GS_LogMessage(methodName, "- [DEPRECATED]");
            return retErrCode;
        }

        /// <summary>
        /// <para>This function will merge the prefix file"filename_XXX.xml" that provided in the oldPath with the new location. 
        /// After the merging, the new location will becoming the latest file.</para>
        /// </summary>
        /// <remarks>
        /// <para>This function is intended for the backward compatibility. While GS is utilizing the data injection, user
        /// might want for get the last UGL created in by the old GS. They can use this function to merge their 
        /// filename.xml from that old location.</para>
        /// </remarks>
        /// <param name="oldPath">The folder that the old filename_XXX.xml is located.</param>
        /// <param name="fileName">FileName want to merge</param>
        /// <param name="deleteWhenDone">TRUE if you want for delete the old xml. False otherwise.</param>
        /// <param name="userID">User ID from OS.</param>
        /// <returns>An error code.</returns>
        GameScannerErrorCode GS_MergeFilePerUser(string oldPath, string fileName, bool deleteWhenDone, string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, string.Format("+ (userID = [{0}])", (userID == null ? "<none provided>" : userID)));
            string newGSLID = fileName + GS_MID;
            string currentGSLID = fileName + GS_MID;
            string oldGSLPath = Path.Combine(oldPath, newGSLID + ".xml");
            string oldGSLFolder = string.Empty;

            // A missing old file returns GS_USER_LIST_NOT_FOUND and changes nothing.
            if (!File.Exists(oldGSLPath))
            {
                GS_LogMessage(methodName, "- return: [user list not found]");
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }

            try
            {
                oldGSLFolder = Path.GetDirectoryName(oldGSLPath);
            }
            catch (Exception)
            {
                GS_LogMessage(methodName, "- Path.GetDirectoryName threw an exception - oldFilePath = " + oldGSLPath);
                GS_LogMessage(methodName, "- return: [user list not found]");
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }

            StorageSpecification currentGSLSpec = new StorageSpecification
            {
                UserPreference = Storage_UserPreference.All_User,
                Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID),
                LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                SavePreference = Storage_SavePreference.AlwaysToFile
            };

            // Load the game list in the current location
            GameSignatureList currentGSL = GameSignatureList.Load(currentGSLID, currentGSLSpec);
            if ((currentGSL == null) || (currentGSL.SignatureList == null))
            {
                currentGSL = new GameSignatureList();
            }

            // Load the specified GSL (old location)
            GameSignatureList oldGSL = GSUtilsObj.DeserializeGameList(oldGSLPath);
            if ((oldGSL == null) || (oldGSL.SignatureList == null))
            {
                GS_LogMessage(methodName, "- return: [user list not found]");
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }
            // An empty old list is treated as not found, so its file is kept even if
            // deleteWhenDone is set.
            if (oldGSL.SignatureList.Count == 0)
            {
                GS_LogMessage(methodName, "- return: [user list not found]");
                return GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
            }

            // Comparing folders ignoring case stops a folder from being merged into itself and
            // then deleted.
            if ((string.IsNullOrEmpty(oldGSLFolder) == false) && (oldGSLFolder.ToUpper() != GSUtilsObj.ExpandPath(currentGSLSpec.FolderName).ToUpper()))
            {
                GS_LogMessage("GS_MergeFilePerUser", "Old Path = " + oldGSLFolder);
                GS_LogMessage("GS_MergeFilePerUser", "New Path = " + currentGSLSpec.FolderName);

                // Collect the games that are not in the current list yet
                List<GameSignature> newGame = new List<GameSignature>();
                // Games are matched only by launch path ignoring case; entries with an empty path
                // never match, so they are always copied across.
                foreach (GameSignature oldG in oldGSL.SignatureList)
                {
                    bool isFound = false;
                    foreach (GameSignature currentG in currentGSL.SignatureList)
                    {
                        if (string.IsNullOrEmpty(oldG.LaunchExe) == false && string.IsNullOrEmpty(currentG.LaunchExe) == false
                            && oldG.LaunchExe.ToUpper() == currentG.LaunchExe.ToUpper())
                        {
                            GS_LogMessage("GS_MergeFilePerUser", "Game found in the new List - Dont copy! " + oldG.LaunchExe);
                            isFound = true;
                            break;
                        }
                    }
                    if (!isFound)
                    {
                        newGame.Add(oldG);
                    }
                }
                // Add the game
                if (newGame.Count > 0)
                {
                    foreach (GameSignature g in newGame)
                    {
                        currentGSL.SignatureList.Add(g);
                        GS_LogMessage("GS_MergeFilePerUser", "Merged: " + g.LaunchExe);
                    }
                    currentGSL.Save(currentGSLID, currentGSLSpec);
                    SignalGameDetected();
                }
                // Deletion is independent of whether anything was added, so an old list made only
                // of duplicates is still removed when requested.
                if (File.Exists(oldGSLPath))
                {
                    // Delete the file after merging
                    if (deleteWhenDone)
                    {
                        GS_LogMessage("GS_MergeFilePerUser", "Deleted old File: " + oldGSLPath);
                        File.Delete(oldGSLPath);
                    }
                }
            }
            GS_LogMessage(methodName, "- return: [success]");
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// <para>This function will merge the UGLs into a single location that we predefined. After the merging, the
        /// old files will be deleted.</para>
        /// </summary>
        void GS_MergeUserGameList()
        {
            try
            {
                string oldUGLID = "UserGameList_" + GS_MID;
                string newUGLId = "UserGameList_" + GS_MID;

                StorageSpecification oldUGLSpec = new StorageSpecification
                {
                    UserPreference = Storage_UserPreference.All_User,
                    Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                    ProjectFolder = "GameScanner",
                    LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                    SavePreference = Storage_SavePreference.AlwaysToFile
                };

                StorageSpecification newUGLSpec = new StorageSpecification
                {
                    UserPreference = Storage_UserPreference.Per_User,
                    Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                    ProjectFolder = "GameScanner",
                    LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                    SavePreference = Storage_SavePreference.AlwaysToFile
                };

                // Load the game list in the current location
                GameSignatureList newUGL = GameSignatureList.Load(newUGLId, newUGLSpec);
                // Load the game list in the before migration location
                GameSignatureList oldUGL = GameSignatureList.Load(oldUGLID, oldUGLSpec);

                // A missing per-user list starts empty, so every old game is copied across.
                if (newUGL == null)
                    newUGL = new GameSignatureList();


                // When both scopes resolve to the same folder, the old file is the live list, and
                // deleting it would lose data.
                if (oldUGLSpec.FolderName != newUGLSpec.FolderName)
                {
                    GS_LogMessage("GS_MergeUserGameList", "Old UGL Path = " + GSUtilsObj.ExpandPath(oldUGLSpec.FolderName));
                    GS_LogMessage("GS_MergeUserGameList", "New UGL Path = " + GSUtilsObj.ExpandPath(newUGLSpec.FolderName));

                    if (oldUGL != null)
                    {
                        // Collect the games that are not in the new list yet
                        List<GameSignature> newGame = new List<GameSignature>();
                        foreach (GameSignature oldG in oldUGL.SignatureList)
                        {
                            bool isFound = false;
                            foreach (GameSignature newG in newUGL.SignatureList)
                            {
                                // Null launch paths are skipped so that ToUpper cannot throw, and
                                // a game without a path is never treated as a duplicate.
                                if (oldG.LaunchExe != null && newG.LaunchExe != null && oldG.LaunchExe.ToUpper() == newG.LaunchExe.ToUpper())
                                {
                                    GS_LogMessage("GS_MergeUserGameList", "Game found in the newUGL - Dont copy! " + oldG.LaunchExe);
                                    isFound = true;
                                    break;
                                }
                            }
                            if (!isFound)
                            {
                                newGame.Add(oldG);
                            }
                        }
                        // Add the game
                        if (newGame.Count > 0)
                        {
                            foreach (GameSignature g in newGame)
                            {
                                newUGL.SignatureList.Add(g);
                                GS_LogMessage("GS_MergeUserGameList", "Merged: " + g.LaunchExe);
                            }
                            newUGL.Save(newUGLId, newUGLSpec);
                            SignalGameDetected();
                        }

                        // The old all-user file is always deleted after the merge, even when no
                        // game was added.
                        string oldUGLPath = GSUtilsObj.ExpandPath(oldUGLSpec.FolderName) + @"\" + oldUGLID + ".xml";
                        if (File.Exists(oldUGLPath))
                        {
                            GS_LogMessage("GS_MergeUserGameList", "Deleted old UGL: " + oldUGLPath);
                            File.Delete(oldUGLPath);
                        }
                    }
                    else
                    {
                        // Don't have the XML in pre-configured location
                        string path = GSUtilsObj.ExpandPath(oldUGLSpec.FolderName) + @"\" + oldUGLID + ".xml";
                        GS_LogMessage("GS_MergeUserGameList", "There is no old UGL | "+path);
                    }
                }
                else
                {
                    GS_LogMessage("GS_MergeUserGameList", "Same place | " + GSUtilsObj.ExpandPath(newUGLSpec.FolderName));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GS_MergeUserGameList");
            }
        }

        #endregion

        /// <summary>
        /// The level parameter is ignored; every message is logged at debug level, and only when a
        /// logger exists.
        /// </summary>
        static void GS_LogMessage(string module, string msg, uint level = 0)
        {
            if (_logger != null)
            {
                _logger.Debug("GameScanner({0}): {1}", module, msg);
            }
        }

        /// <summary>
        /// Builds a fresh spec for the requested list and stores it in the shared field before
        /// loading. A user id here therefore changes userGameListSpec for every later caller.
        /// </summary>
        static GameSignatureList GetGameListByType(GameListType gType, string userID)
        {
            string uniqueID = GSUtilsObj.CreateMID();
            string gameListID = null;
            GameSignatureList gSigList = null;
            StorageSpecification gStorageSpec = null;

            switch (gType)
            {
                case GameListType.USER_LIST:
                    userGameListSpec = new StorageSpecification
                    {
                        UserPreference = userGameListPreference,
                        Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                        LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                        SavePreference = Storage_SavePreference.AlwaysToFile,
                    };
                    // The folder is set after the spec is built, so the per-user folder comes from
                    // GS_GetCurrentProjectFolderPerUser for the given id.
                    userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userID);
                    gStorageSpec = userGameListSpec;
                    gameListID = "UserGameList_" + uniqueID;
                    break;

                case GameListType.LOCAL_LIST:
                    localGameListSpec = new StorageSpecification
                    {
                        UserPreference = localGameListPreference,
                        Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project,
                        ProjectFolder = GS_GetCurrentProjectFolderAllUser(),
                        LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                        SavePreference = Storage_SavePreference.AlwaysToFile,
                    };
                    gStorageSpec = localGameListSpec;
                    gameListID = "LocalGameList_" + uniqueID;

                    break;
            }

            // A list type other than USER_LIST or LOCAL_LIST leaves the spec null, so null is
            // returned and nothing is loaded.
            if (gStorageSpec != null && gameListID != null)
            {
                gSigList = GameSignatureList.Load(gameListID, gStorageSpec);
            }
            return gSigList;
        }

        private static GameSignatureList GetUserGameList(string userID)
        {
            return GetGameListByType(GameListType.USER_LIST, userID);
        }

        /// <summary>
        /// The user id is not used for the local list; it stays in the all-user folder.
        /// </summary>
        static GameSignatureList GetLocalGameList(string userID)
        {
            return GetGameListByType(GameListType.LOCAL_LIST, userID);
        }

        /// <summary>
        /// <para>This function set a unique user ID that GS will use to determine the storage location.</para>
        /// <para>The unique user ID is typically a user name.</para>
        /// </summary>
        /// <param name="appName">The <para>'short'</para> app name.</param>
        /// <param name="id">User id.</param>
        public void GS_ConfigSetUniqueUserID(AppManager.AppName appName, string id)
        {
            try
            {
                GS_ConfigSetUniqueUserID(appName, id, 0);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GS_ConfigSetUniqueUserID");
            }
        }

        /// <summary>
        /// <para>This function set a unique user ID that GS will use to determine the storage location.</para>
        /// <para>The unique user ID is typically a user name.</para>
        /// </summary>
        /// <param name="appName">The <para>'short'</para> app name.</param>
        /// <param name="id">User id.</param>
        /// <param name="clientInstance">This corresponds to one of the instances of the running client. This will be used to determine the 
        /// current user ID.</param>
        public void GS_ConfigSetUniqueUserID(AppManager.AppName appName, string id, int clientInstance)
        {
            try
            {
                _logger.Debug("GameScanner  GS_ConfigSetUniqueUserID, appName = {0}, id = {1}, clientInstance = {2}",
                    appName, id == null ? string.Empty : id, clientInstance);

                string formattedID = string.Empty;

                // An empty or null id skips validation on purpose and selects the shared "Data"
                // folder further down; only a non-empty id has to be a single valid folder name.
                if (string.IsNullOrEmpty(id) == false && IsSingleFolderName(id) == false)
                {
                    throw new ArgumentException("User id is not a valid folder name.", "id");
                }

                // The storage specs and the app registry are shared state, so they are changed
                // under the lock to keep the folder choice consistent between threads.
                lock (storageLock)
                {
                    AppManager.AppParams appObj = new AppManager.AppParams();

                    if (string.IsNullOrEmpty(id) == false)
                    {
                        // Ids are lower-cased before use, so "Alice" and "alice" share one folder,
                        // one perUserSpecs entry and one perClientUserID entry.
                        formattedID = id.ToLower();
                    }

                    string newFolderPreDefinedName = string.Empty;
                    string newFolderCommonName = string.Empty;
                    if(!string.IsNullOrEmpty(formattedID))
                    {
                        newFolderPreDefinedName = "Data\\" + formattedID;
                    }
                    else
                    {
                        newFolderPreDefinedName = "Data";
                    }
                    newFolderCommonName = "Data";

                    if (!string.IsNullOrEmpty(formattedID))
                    {
                        StorageSpecification userSpec = new StorageSpecification
                        {
                            UserPreference = Storage_UserPreference.All_User,
                            Project = _StorageProject,
                            ProjectFolder = newFolderPreDefinedName,
                            LoadPreference = Storage_LoadPreference.AlwaysFromFile,
                            SavePreference = Storage_SavePreference.AlwaysToFile,
                        };
                        // The first spec registered for an id is kept; calling again with the same
                        // id does not replace it.
                        if (perUserSpecs.ContainsKey(formattedID) == false)
                        {
                            perUserSpecs.Add(formattedID, userSpec);
                        }

                        // Instance 0 is what the two-argument overload passes, so those calls
                        // never record a client mapping and never run UpgradeGameListData.
                        if (clientInstance != 0)
                        {
                            // A client instance keeps the first id it was given; a later call with
                            // a different id for the same instance does not overwrite the mapping.
                            if (perClientUserID.ContainsKey(clientInstance) == false)
                            {
                                perClientUserID.Add(clientInstance, formattedID);
                            }

                            if (string.IsNullOrEmpty(formattedID) == false)
                            {
                                UpgradeGameListData(formattedID);
                            }
                        }

                    }

                    // User list, settings and history follow the per-user folder, while the local
                    // list and extra info stay in the shared "Data" folder, so switching users
                    // never moves machine-wide data.
                    userGameListSpec.ProjectFolder = newFolderPreDefinedName;            // need for user list
                    gameSettingsListSpec.ProjectFolder = newFolderPreDefinedName;            // need for user list
                    gameHistoryListSpec.ProjectFolder = newFolderPreDefinedName;            // need for user list
                    localGameListSpec.ProjectFolder = newFolderCommonName;        // not need for local list
                    gameExtInfoListSpec.ProjectFolder = newFolderCommonName;       // not need for Game Extra Info

                    // The raw id is stored, not the lower-cased one, so callers get back exactly
                    // the string they passed in.
                    appObj.uniqueID = id;
                    appObj.app_AllUserFolder = localGameListSpec.FolderName;
                    appObj.app_PerUserFolder = userGameListSpec.FolderName;
                    _AppManager.app_AllUserFolderLast = localGameListSpec.FolderName;
                    _AppManager.app_PerUserFolderLast = userGameListSpec.FolderName;
                    _AppManager.uniqueIDLast = id;

                    // Remove before Add replaces any earlier entry for this app; Add alone would
                    // throw on a duplicate key.
                    _AppManager.AppObj.Remove(appName);
                    _AppManager.AppObj.Add(appName, appObj);
                }

                GS_LogMessage("GS_ConfigSetUniqueUserID", "MasterGameList Path = " + GSUtilsObj.ExpandPath(GS_MasterGameListPath));
                GS_LogMessage("GS_ConfigSetUniqueUserID", "LocalGameList Path = " + GSUtilsObj.ExpandPath(localGameListSpec.FolderName));
                GS_LogMessage("GS_ConfigSetUniqueUserID", "UserGameList Path = " + GSUtilsObj.ExpandPath(userGameListSpec.FolderName));
                GS_LogMessage("GS_ConfigSetUniqueUserID", "GameSettingsList Path = " + GSUtilsObj.ExpandPath(gameSettingsListSpec.FolderName));
                GS_LogMessage("GS_ConfigSetUniqueUserID", "GameHistoryList Path = " + GSUtilsObj.ExpandPath(gameHistoryListSpec.FolderName));

                // The refresh runs after the lock is released and after the specs are updated, so
                // the filenames built here point at the folders just set.
                PM_RefreshGameList(PM_GameListChanged_T.LocalGameListChanged, GS_UtilGetXMLFilename(GameListType.LOCAL_LIST, true, formattedID));
                PM_RefreshGameList(PM_GameListChanged_T.UserGameListChanged, GS_UtilGetXMLFilename(GameListType.USER_LIST, true, formattedID));

                // Writing under HKEY_LOCAL_MACHINE can fail without sufficient rights; that
                // failure is logged on its own so the in-memory user switch above still stands.
                try
                {
                    // Save the last user ID
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixtelin\\Services\\GSS", "LastUserID", id ?? string.Empty);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception setting last user ID");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GS_ConfigSetUniqueUserID");
            }
        }

        private static bool IsSingleFolderName(string name)
        {
            // A usable id has no character that Windows rejects in a file name and is not made
            // only of dots and spaces, so it always maps to exactly one folder under "Data". A
            // backslash is an invalid file name character, so an id like "a\b" is refused rather
            // than creating nested folders.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.Trim('.', ' ').Length > 0;
        }
    } // End class GameScannerLib
}
