/*
 * Loads the master game list, starts and stops the background scan and update threads, and
 * upgrades a user's saved game list against the master list. GS_Config deserializes the master
 * list file into _MasterGameList and sets up file watchers; GS_StartScan refuses to run until that
 * list is set and non-empty, then runs GS_Scanner on a background thread guarded by
 * _Scanning_In_Progress. UpgradeGameListData takes storageLock, loads the per-user list, and
 * matches each entry to a master signature through FindMatchInMasterGameList.
 * CopyGameSignatureSettings then copies the changed fields, the launch helpers are rebuilt, the
 * stored game settings are brought in line, and whatever changed is saved.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Ixtelin.Storage;
using Ixtelin.Emily.Common;

namespace Ixtelin.GameScanner
{
    /** \class GameScannerLib
     *  \brief This is the main GameScanner Library class.
     *
     *  To use GameScannerLib, it is required to create an instance
     *  and invoke the following methods in order
     *  - GS_Config()
     *  - GS_StartScan()
     */
    public partial class GameScannerLib
    {
        /// <summary>
        /// Brings the user's saved game list up to date with the master list, then does the same
        /// for the per-user game settings. Only entries that match a master signature are touched.
        /// Only files whose contents changed are saved. A missing or unreadable list file, or any
        /// exception on the way, is logged and the method returns without rethrowing.
        /// </summary>
        private void UpgradeGameListData(string userId)
        {
            bool shouldSaveGameSettingsList = false;
            bool shouldSaveUserGameList = false;
            // The list file is named per GS_MID. For example, a GS_MID of "7" gives
            // "UserGameList_7".
            string fileName = "UserGameList_" + GS_MID;

            userGameListSpec.ProjectFolder = GS_GetCurrentProjectFolderPerUser(userId);
            StorageSpecification perUserSpec = GetPerUserSpec(userId);
            // When there is no per-user spec, the shared spec just pointed at this user's folder
            // is used instead.
            if (perUserSpec == null)
                perUserSpec = userGameListSpec;


            // Loading, editing and saving both files happen under storageLock, so other code that
            // takes this lock never sees a half-updated list.
            lock (storageLock)
            {
                try
                {
                    // If the file or its SignatureList is null, nothing is changed and nothing is
                    // saved.
                    GameSignatureList list = GameSignatureList.Load(fileName, perUserSpec);
                    if (list != null && list.SignatureList != null)
                    {
                        // fast lookup by GUID
                        var masterListDict = new Dictionary<Guid, GameSignature>();
                        foreach (GameSignature sig in MasterGameList)
                        {
                            masterListDict[sig.EntryGUID] = sig;
                        }

                        // look up every game in the MasterGameList
                        // if it exists, copy any information that is different between the MGL and the UGL
                        foreach (GameSignature info in list.SignatureList)
                        {
                            // The GameInfo is built from the stored values before the master data
                            // overwrites them. That way the settings lookup below finds the entry
                            // under its old identity.
                            GameInfo gi = new GameInfo()
                            {
                                INFO_DisplayName = info.DisplayName,
                                INFO_EntryGUID = info.EntryGUID,
                                INFO_GameID = info.GameID,
                                INFO_LaunchExe = info.LaunchExe,
                            };
                            // The settings are fetched before CopyGameSignatureSettings runs. The
                            // comparisons further down then pick up any identity fields the copy
                            // changed, such as GameID or EntryGUID.
                            GameSettings gsSettings = GS_SETTINGS_GetGameSettings(gi, userId);
                            // FindMatchInMasterGameList returns null when the stored LaunchExe no
                            // longer exists on disk. In that case the entry and its settings are
                            // left untouched.
                            GameSignature masterListMatch = FindMatchInMasterGameList(info);
                            if (masterListMatch != null)
                            {
                                // The return value is true only when at least one field actually
                                // differed. The launch helper rebuild and the list save depend on
                                // it.
                                bool copiedSuccesssfully = CopyGameSignatureSettings(masterListMatch, info);
                                if (copiedSuccesssfully)
                                {
                                    GS_LogMessage("UpgradeGameListData", string.Format("UGL signature updated with data from MGL: {0}", info.DisplayName), LogLevel.LOG_INFO);

                                    // check to see if we need to upgrade launchhelper from first release UGL files
                                    if (!string.IsNullOrEmpty(masterListMatch.LaunchHelper))
                                    {
                                        // The master LaunchHelper is split into components and
                                        // rebuilt as a '|'-joined string of helpers that can be
                                        // found on disk.
                                        string[] comps = GetComponents(masterListMatch.LaunchHelper);
                                        string helperString = string.Empty;
                                        foreach (string comp in comps)
                                        {
                                            // A component that already names an existing file is
                                            // kept as is. For example, "a.exe|b.exe" where only
                                            // a.exe exists starts the string as "a.exe".
                                            if (File.Exists(comp))
                                            {
                                                if (helperString != string.Empty)
                                                    helperString += "|";
                                                helperString += comp;
                                            }
                                            else
                                            {
                                                // maybe the LaunchHelper was not left adjusted (e.g.C:\blah instead of blah)
                                                string helper = comp;
                                                // A component that is not found is retried through
                                                // AdjustLaunchHelper against the game's LaunchExe.
                                                // First it is tried in non-full form and then in
                                                // full form, and each successful adjustment is
                                                // appended.
                                                if (AdjustLaunchHelper(ref helper, info.LaunchExe, false))
                                                {
                                                    if (helperString != string.Empty)
                                                        helperString += "|";
                                                    helperString += helper;
                                                }
                                                // maybe the LaunchHelper was full and not left adjusted (e.g.C:\blah instead of blah)
                                                if (AdjustLaunchHelper(ref helper, info.LaunchExe, true))
                                                {
                                                    if (helperString != string.Empty)
                                                        helperString += "|";
                                                    helperString += helper;
                                                }
                                            }
                                        }
                                        // This replaces the stored helpers outright, so if no
                                        // component resolved the result is an empty string.
                                        info.LaunchHelper = helperString;
                                    }

                                    // Any copied field marks the list for saving, even if the
                                    // rebuilt helper string came out the same.
                                    shouldSaveUserGameList = true;
                                }

                                // adjust fields in GameSettings list, if necessary, to bring data up to speed
                                if (gsSettings != null)
                                {
                                    // Each identity field in the settings is overwritten from the
                                    // upgraded signature and logged when it differs. Any
                                    // difference marks the settings list for saving.
                                    if (gsSettings.INFO_EntryGUID != info.EntryGUID)
                                    {
                                        GS_LogMessage("UpgradeGameListData", string.Format("GameSettings EntryGUID for {0} changed: from {1} to {2}", info.DisplayName, gsSettings.INFO_EntryGUID, info.EntryGUID), LogLevel.LOG_INFO);
                                        shouldSaveGameSettingsList = true;
                                        gsSettings.INFO_EntryGUID = info.EntryGUID;
                                    }
                                    if (gsSettings.INFO_DisplayName != info.DisplayName)
                                    {
                                        GS_LogMessage("UpgradeGameListData", string.Format("GameSettings DisplayName for {0} changed: from {1} to {2}", info.DisplayName, gsSettings.INFO_DisplayName, info.DisplayName), LogLevel.LOG_INFO);
                                        shouldSaveGameSettingsList = true;
                                        gsSettings.INFO_DisplayName = info.DisplayName;
                                    }
                                    if (gsSettings.INFO_GameID != info.GameID)
                                    {
                                        GS_LogMessage("UpgradeGameListData", string.Format("GameSettings GameID for {0} changed: from {1} to {2}", info.DisplayName, gsSettings.INFO_GameID, info.GameID), LogLevel.LOG_INFO);
                                        shouldSaveGameSettingsList = true;
                                        gsSettings.INFO_GameID = info.GameID;
                                    }
                                    if (gsSettings.INFO_LaunchExe != info.LaunchExe)
                                    {
                                        GS_LogMessage("UpgradeGameListData", string.Format("GameSettings LaunchExe for {0} changed: from {1} to {2}", info.DisplayName, gsSettings.INFO_LaunchExe, info.LaunchExe), LogLevel.LOG_INFO);
                                        shouldSaveGameSettingsList = true;
                                        gsSettings.INFO_LaunchExe = info.LaunchExe;
                                    }
                                }
                            }

                        }

                        // there was data to update, so update UGL file
                        if (shouldSaveUserGameList)
                        {
                            GS_LogMessage("UpgradeGameListData", "Saving UGL", LogLevel.LOG_INFO);
                            // The list is written back to the same file name and spec it was
                            // loaded from. This happens before the settings save, so an exception
                            // there still leaves the list file upgraded.
                            list.Save(fileName, perUserSpec);
                        }

                        // there was data to update, so update GameSettingsList file
                        if (shouldSaveGameSettingsList)
                        {
                            // The gsSettings edits are not passed on here. What gets written is
                            // the list GetPerUserGameSettingList returns for this user.
                            GS_LogMessage("UpgradeGameListData", "Saving GameSettingsList", LogLevel.LOG_INFO);
                            // load the settings list
                            GameSettingsList settingsList = GetPerUserGameSettingList(userId);
                            // save the upgraded list
                            SavePerUserGameSettingListToSettingFile(userId, settingsList);
                        }
                    }
                } catch (Exception e) {
                    // The exception is only logged, so callers cannot tell a failed upgrade from
                    // one with nothing to change.
                    GS_LogMessage("UpgradeGameListData", string.Format("UpgradeGameListData threw an exception: {0}", e.Message), LogLevel.LOG_INFO);
                    // catch any problems.
                }
            }
        }

        /// <summary>
        /// Finds the master signature that the given stored signature's LaunchExe belongs to, or
        /// returns null. Master entries are tried in order and the first one that satisfies any of
        /// several path tests wins. All comparisons use upper-cased strings, so case does not
        /// matter.
        /// </summary>
        private GameSignature FindMatchInMasterGameList(GameSignature signature)
        {
            GameSignature masterListMatch = null;

            string exeName = string.Empty;

            // first get LaunchExe name
            string launchExeName = Path.GetFileName(signature.LaunchExe).ToUpper();

            // This is the full path in upper case, used for every Contains and equality test
            // below. launchExeName holds just its file name.
            string launchExe = signature.LaunchExe.ToUpper();

            // An executable that is no longer on disk never matches, so uninstalled games are left
            // as they are.
            if (!File.Exists(launchExe))
                return null;

            // go through game list to find a match
            foreach (GameSignature masterListSignature in MasterGameList)
            {
                // check the following
                // DefaultFolder
                string defaultFolder = GetDefaultFolder6432(masterListSignature);
                // Both default-folder values come from GetDefaultFolder6432 and
                // GetDefaultFolderExe6432. The exe form may hold several '|'-separated components,
                // which are split further down.
                string defaultFolderExe = GetDefaultFolderExe6432(masterListSignature);

                string defaultFolderExePath = string.Empty;

                // AlternativeExe
                string[] alternativeExes = null;
                if (!String.IsNullOrEmpty(masterListSignature.AlternativeExe))
                {
                    char[] componentDelimiters1 = { '|' };
                    // The alternative executable names are a '|'-separated list. They are used
                    // only when DefaultExe is empty or names a different file.
                    alternativeExes = masterListSignature.AlternativeExe.Split(componentDelimiters1);
                }

                // LaunchHelper
                string[] launchHelpers = null;
                if (!String.IsNullOrEmpty(masterListSignature.LaunchHelper))
                {
                    char[] chars = { '|' };
                    string[] helpers = masterListSignature.LaunchHelper.Split(chars);

                    // if there are no excludables, just copy the helpers.
                    // otherwise, remove helpers.
                    if (string.IsNullOrEmpty(masterListSignature.LaunchHelperExcludables))
                    {
                        launchHelpers = helpers;
                    }
                    else
                    {
                        // Except removes every helper that also appears in the excludables and
                        // drops duplicates. For example, "a.exe|b.exe|a.exe" minus "b.exe" leaves
                        // just a.exe.
                        string[] l_excludables = masterListSignature.LaunchHelperExcludables.Split(chars);

                        // remove excludables from helpers
                        if (helpers != null && l_excludables != null)
                            launchHelpers = helpers.Except(l_excludables).ToArray();
                    }
                }

                // left adjust each LaunchHelper (which you can do as long as helper and launchExe are in the same dir)
                string adjustedLeftLaunchHelper = null;
                // Each remaining helper is adjusted and tested as a substring of the launch path.
                // If none matches, adjustedLeftLaunchHelper keeps the last value tried, which a
                // later fallback still checks.
                if (launchHelpers != null)
                {
                    foreach (string comp in launchHelpers)
                    {
                        adjustedLeftLaunchHelper = comp;
                        if (AdjustLaunchHelper(ref adjustedLeftLaunchHelper, signature.LaunchExe, true))
                        {
                            if (launchExe.Contains(adjustedLeftLaunchHelper.ToUpper()))
                            {
                                // found the game!
                                break;
                            }
                        }
                    }
                }

                // check the following against LaunchExe
                // DefaultFolder
                string[] components = GetComponents(defaultFolderExe);

                // if DefaultExe is empty, check for alternative exes
                exeName = masterListSignature.DefaultExe;

                // OR:
                // if DefaultExe is not null AND
                // doesn't match LaunchExe
                if (String.IsNullOrEmpty(exeName) ||
                    !String.IsNullOrEmpty(exeName) && (String.Compare(exeName.ToUpper(), launchExeName, true) != 0))
                {
                    // look for an alternative exe
                    if (alternativeExes != null)
                    {
                        // exeName starts as DefaultExe. It switches to an alternative name only
                        // when that name equals the launch file name, ignoring case. Otherwise it
                        // stays as DefaultExe, even when that is empty or a different file.
                        foreach (string str in alternativeExes)
                        {
                            if (!string.IsNullOrEmpty(str))
                            {
                                if (launchExeName == str.ToUpper())
                                {
                                    exeName = str;

                                    GS_LogMessage("FindMatchInMasterGameList", "exeName = " + exeName, LogLevel.LOG_INFO);

                                    break;
                                }
                            }
                        }
                    }
                }

                string path = null;

                // Each default-folder component is combined with exeName and expanded, and the
                // loop stops at the first one that AdjustedPathContains accepts.
                // defaultFolderExePath ends up holding the matching path, or the last one built.
                foreach (string component in components)
                {
                    if (!string.IsNullOrEmpty(component))
                    {
                        try
                        {
                            string component1 = GetAdjustedFolderName(component);
                            // Path.Combine can throw on characters that are not allowed in a path.
                            // The catch turns such a component into null so it is skipped rather
                            // than ending the search.
                            path = Path.Combine(component1, exeName);
                        }
                        catch (Exception)
                        {
                            path = null;
                        }
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        defaultFolderExePath = GSUtilsObj.ExpandPath(path);
                        if (AdjustedPathContains(launchExe, defaultFolderExePath.ToUpper()))
                        {
                            // found the game!
                            break;
                        }
                        else
                        {
                            // no match
                            continue;
                        }
                    }
                }

                // check the following against LaunchExe
                bool launchExeWasMatched = false;

                // DefaultFolder (no filename) + DefaultExe
                string tmpPath = string.Empty;

                // The default folder is expanded and adjusted once here. It is then reused for the
                // three exact DefaultExe, DefaultExe32 and DefaultExe64 comparisons.
                if (!string.IsNullOrEmpty(defaultFolder))
                {
                    tmpPath = GSUtilsObj.ExpandPath(defaultFolder);
                    tmpPath = GetAdjustedVariablePath(tmpPath);
                }

                string defaultFolderAndDefaultExe = null;
                // These three tests require the whole launch path to equal folder plus exe. Each
                // one runs only if no earlier one matched.
                if (!string.IsNullOrEmpty(masterListSignature.DefaultExe) && !string.IsNullOrEmpty(tmpPath))
                {
                    defaultFolderAndDefaultExe = Path.Combine(tmpPath, masterListSignature.DefaultExe);
                    if (launchExe == defaultFolderAndDefaultExe.ToUpper())
                    {
                        launchExeWasMatched = true;
                    }
                }

                // DefaultFolder (no filename) + DefaultExe32
                if (!launchExeWasMatched && !string.IsNullOrEmpty(masterListSignature.DefaultExe32) && !string.IsNullOrEmpty(tmpPath))
                {
                    defaultFolderAndDefaultExe = Path.Combine(tmpPath, masterListSignature.DefaultExe32);
                    if (launchExe == defaultFolderAndDefaultExe.ToUpper())
                    {
                        launchExeWasMatched = true;
                    }
                }

                // DefaultFolder (no filename) + DefaultExe64
                if (!launchExeWasMatched && !string.IsNullOrEmpty(masterListSignature.DefaultExe64) && !string.IsNullOrEmpty(tmpPath))
                {
                    defaultFolderAndDefaultExe = Path.Combine(tmpPath, masterListSignature.DefaultExe64);
                    if (launchExe == defaultFolderAndDefaultExe.ToUpper())
                    {
                        launchExeWasMatched = true;
                    }
                }

                string defaultFolderAndDefaultRegExePath = string.Empty;
                // The registry fallback runs only when both a key and a value name are given. Any
                // failure, including a value that is not a string, leaves the marker text, which
                // then matches neither a file nor a folder.
                if (!string.IsNullOrEmpty(masterListSignature.RegistryKey) && !string.IsNullOrEmpty(masterListSignature.RegistryPathKeyName))
                {
                    string regValue = "Value_Not_Found";
                    try
                    {
                        // Registry.GetValue returns the given default when the value is missing
                        // and null when the key is missing. Neither case passes the file or
                        // directory checks below.
                        regValue = (string)Microsoft.Win32.Registry.GetValue(masterListSignature.RegistryKey, masterListSignature.RegistryPathKeyName, "Value_Not_Found");
                    }
                    catch
                    {
                        regValue = "Value_Not_Found";
                    }

                    // Some registry entries (e.g., x64 versions of installers)
                    // only return the folder into which Path is installed
                    // ex: C:\Program Files (x86)\blah
                    // vs.
                    // ex: C:\Program Files (x86)\blah\program.exe
                    // So we have to account for this case by Path.Combining the two.
                    if (File.Exists(regValue))
                    {
                        defaultFolderAndDefaultRegExePath = regValue;
                    }
                    else if (Directory.Exists(regValue))
                    {
                        // A registry value that names a folder is completed with the launch file
                        // name, so it can be compared as a full executable path.
                        defaultFolderAndDefaultRegExePath = Path.Combine(regValue, launchExeName);
                    }
                }
                // Everything before the first backslash is cut off, usually a drive prefix. For
                // example, "C:\Games\x.exe" becomes "\Games\x.exe", so the same install on another
                // drive can still match.
                int startIndex = defaultFolderExePath.IndexOf("\\");
                if (startIndex != -1)
                {
                    defaultFolderExePath = defaultFolderExePath.Remove(0, startIndex);
                }

                // A master entry can be accepted only inside this block. So an entry with no exe
                // name or default folder is never returned, even after an exact DefaultExe match
                // above.
                if (exeName != null && defaultFolder != null && exeName != string.Empty && defaultFolder != string.Empty)
                {
                    string defaultFolder1 = GSUtilsObj.ExpandPath(defaultFolder);
                    defaultFolder1 = GetAdjustedVariablePath(defaultFolder1);

                    // The tests run in a fixed order, and the first that succeeds wins. First an
                    // exact default-exe match, then same file name plus folder containment plus
                    // AdjustedPathContains, then the Program Files-relative path, the
                    // drive-stripped path, the helper, and finally the registry path.
                    bool gameIsFound = launchExeWasMatched;
                    if (!gameIsFound)
                        gameIsFound = (Path.GetFileName(signature.LaunchExe).ToUpper() == exeName.ToUpper()) &&
                            launchExe.Contains(defaultFolder1.ToUpper()) &&
                            AdjustedPathContains(launchExe, defaultFolderExePath.ToUpper());

                    if (!gameIsFound)
                    {
                        // The 14 characters removed are exactly "%ProgramFiles%". Removing them
                        // makes the test relative to any Program Files root.
                        if (defaultFolder.StartsWith("%ProgramFiles%"))
                        {
                            // The folder and exe name are joined with no separator. For example,
                            // "%ProgramFiles%\Game\" and "game.exe" give "\Game\game.exe", which
                            // is then tested as a substring of the launch path.
                            defaultFolderAndDefaultExe = string.Format("{0}{1}", defaultFolder.Remove(0, 14), exeName);
                        }
                        else
                        {
                            defaultFolderAndDefaultExe = string.Format("{0}{1}", defaultFolder, exeName);
                        }
                        defaultFolderAndDefaultExe = GetAdjustedVariablePath(defaultFolderAndDefaultExe);
                        gameIsFound = launchExe.Contains(defaultFolderAndDefaultExe.ToUpper());
                    }
                    // This reuses the drive-stripped path from the component loop, even if that
                    // loop ended without a match.
                    if (!gameIsFound && !string.IsNullOrEmpty(defaultFolderExePath))
                    {
                        gameIsFound = AdjustedPathContains(launchExe, defaultFolderExePath.ToUpper());
                    }
                    if (!gameIsFound && !string.IsNullOrEmpty(adjustedLeftLaunchHelper))
                    {
                        gameIsFound = launchExe.Contains(adjustedLeftLaunchHelper.ToUpper());
                    }
                    if (!gameIsFound && !string.IsNullOrEmpty(defaultFolderAndDefaultRegExePath))
                    {
                        gameIsFound = launchExe.Contains(defaultFolderAndDefaultRegExePath.ToUpper());
                    }
                    if (gameIsFound)
                    {
                        // The first master entry that passes any test is returned, so when several
                        // could match, their order in MasterGameList decides.
                        masterListMatch = masterListSignature;
                        break;
                    }
                }

            }

            return masterListMatch;
        }

        /// <summary>
        /// Copies master-list fields onto a stored signature one at a time and logs each old and
        /// new value. It returns true if any field changed. LaunchHelper is not copied here,
        /// because the caller rebuilds it from the master value.
        /// </summary>
        private bool CopyGameSignatureSettings(GameSignature source, GameSignature target)
        {
            bool wasUpdated = false;
            if (target.RenderOptionDx9 != source.RenderOptionDx9)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings RenderOptionDx9 for {0} changed: from {1} to {2}", target.DisplayName, target.RenderOptionDx9, source.RenderOptionDx9), LogLevel.LOG_INFO);
                target.RenderOptionDx9 = source.RenderOptionDx9;
                wasUpdated = true;
            }
            if (target.LaunchParams != source.LaunchParams)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings LaunchParams for {0} changed: from {1} to {2}", target.DisplayName, target.LaunchParams, source.LaunchParams), LogLevel.LOG_INFO);
                target.LaunchParams = source.LaunchParams;
                wasUpdated = true;
            }
            if (target.OverlayEnabled != source.OverlayEnabled)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings OverlayEnabled for {0} changed: from {1} to {2}", target.DisplayName, target.OverlayEnabled, source.OverlayEnabled), LogLevel.LOG_INFO);
                target.OverlayEnabled = source.OverlayEnabled;
                wasUpdated = true;
            }
            if (target.OverlayDefault != source.OverlayDefault)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings OverlayDefault for {0} changed: from {1} to {2}", target.DisplayName, target.OverlayDefault, source.OverlayDefault), LogLevel.LOG_INFO);
                target.OverlayDefault = source.OverlayDefault;
                wasUpdated = true;
            }
            if (target.OverlayTrackingOption01 != source.OverlayTrackingOption01)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings OverlayTrackingOption01 for {0} changed: from {1} to {2}", target.DisplayName, target.OverlayTrackingOption01, source.OverlayTrackingOption01), LogLevel.LOG_INFO);
                target.OverlayTrackingOption01 = source.OverlayTrackingOption01;
                wasUpdated = true;
            }
            if (target.HWBoostEnabled != source.HWBoostEnabled)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings HWBoostEnabled for {0} changed: from {1} to {2}", target.DisplayName, target.HWBoostEnabled, source.HWBoostEnabled), LogLevel.LOG_INFO);
                target.HWBoostEnabled = source.HWBoostEnabled;
                wasUpdated = true;
            }
            if (target.GameID != source.GameID)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings GameID for {0} changed: from {1} to {2}", target.DisplayName, target.GameID, source.GameID), LogLevel.LOG_INFO);
                target.GameID = source.GameID;
                wasUpdated = true;
            }
            if (target.EntryGUID != source.EntryGUID)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings EntryGUID for {0} changed: from {1} to {2}", target.DisplayName, target.EntryGUID, source.EntryGUID), LogLevel.LOG_INFO);
                target.EntryGUID = source.EntryGUID;
                wasUpdated = true;
            }
            if (target.GameGUID != source.GameGUID)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings GameGUID for {0} changed: from {1} to {2}", target.DisplayName, target.GameGUID, source.GameGUID), LogLevel.LOG_INFO);
                target.GameGUID = source.GameGUID;
                wasUpdated = true;
            }
            if (target.DisplayName != source.DisplayName)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings DisplayName for {0} changed: from {1} to {2}", target.DisplayName, target.DisplayName, source.DisplayName), LogLevel.LOG_INFO);
                target.DisplayName = source.DisplayName;
                wasUpdated = true;
            }
            if (target.GameInfo != source.GameInfo)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings GameInfo for {0} changed: from {1} to {2}", target.DisplayName, target.GameInfo, source.GameInfo), LogLevel.LOG_INFO);
                target.GameInfo = source.GameInfo;
                wasUpdated = true;
            }
            if (target.GameInfoRIG != source.GameInfoRIG)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings GameInfoRIG for {0} changed: from {1} to {2}", target.DisplayName, target.GameInfoRIG, source.GameInfoRIG), LogLevel.LOG_INFO);
                target.GameInfoRIG = source.GameInfoRIG;
                wasUpdated = true;
            }

            // handle LaunchUrl steam special case
            if (source.SourceEx == GameSignature.GameSourceEx.STEAM && source.DefaultSteamID != null)
            {
                // For entries whose master SourceEx is STEAM and that have a DefaultSteamID, the
                // launch URL is built from that ID rather than copied. Every other entry copies
                // LaunchUrl directly.
                string launchUrl = "steam://rungameid/" + source.DefaultSteamID;
                if (target.LaunchUrl != launchUrl)
                {
                    GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings launchUrl for {0} changed: from {1} to {2}", target.DisplayName, target.LaunchUrl, launchUrl), LogLevel.LOG_INFO);
                    target.LaunchUrl = launchUrl;
                    wasUpdated = true;
                }
            }
            else if (target.LaunchUrl != source.LaunchUrl)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings LaunchUrl for {0} changed: from {1} to {2}", target.DisplayName, target.LaunchUrl, source.LaunchUrl), LogLevel.LOG_INFO);
                target.LaunchUrl = source.LaunchUrl;
                wasUpdated = true;
            }

            // the following are fields that could have changed in the MGL
            if (target.DefaultExe != source.DefaultExe)
            {
                // From here on, the fields that decide how a game is found and started are copied:
                // executables, excludables, registry location and source. This lets
                // FindMatchInMasterGameList use the updated values on the next upgrade.
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings DefaultExe for {0} changed: from {1} to {2}", target.DisplayName, target.DefaultExe, source.DefaultExe), LogLevel.LOG_INFO);
                target.DefaultExe = source.DefaultExe;
                wasUpdated = true;
            }
            if (target.DefaultExe32 != source.DefaultExe32)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings DefaultExe32 for {0} changed: from {1} to {2}", target.DisplayName, target.DefaultExe32, source.DefaultExe32), LogLevel.LOG_INFO);
                target.DefaultExe32 = source.DefaultExe32;
                wasUpdated = true;
            }
            if (target.DefaultExe64 != source.DefaultExe64)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings DefaultExe64 for {0} changed: from {1} to {2}", target.DisplayName, target.DefaultExe64, source.DefaultExe64), LogLevel.LOG_INFO);
                target.DefaultExe64 = source.DefaultExe64;
                wasUpdated = true;
            }
            if (target.LaunchHelperExcludables != source.LaunchHelperExcludables)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings LaunchHelperExcludables for {0} changed: from {1} to {2}", target.DisplayName, target.LaunchHelperExcludables, source.LaunchHelperExcludables), LogLevel.LOG_INFO);
                target.LaunchHelperExcludables = source.LaunchHelperExcludables;
                wasUpdated = true;
            }
            if (target.RunningExe != source.RunningExe)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings RunningExe for {0} changed: from {1} to {2}", target.DisplayName, target.RunningExe, source.RunningExe), LogLevel.LOG_INFO);
                target.RunningExe = source.RunningExe;
                wasUpdated = true;
            }
            if (target.Manufacturer != source.Manufacturer)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings Manufacturer for {0} changed: from {1} to {2}", target.DisplayName, target.Manufacturer, source.Manufacturer), LogLevel.LOG_INFO);
                target.Manufacturer = source.Manufacturer;
                wasUpdated = true;
            }
            if (target.Source != source.Source)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings Source for {0} changed: from {1} to {2}", target.DisplayName, target.Source, source.Source), LogLevel.LOG_INFO);
                target.Source = source.Source;
                wasUpdated = true;
            }
            if (target.SourceEx != source.SourceEx)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings SourceEx for {0} changed: from {1} to {2}", target.DisplayName, target.SourceEx, source.SourceEx), LogLevel.LOG_INFO);
                target.SourceEx = source.SourceEx;
                wasUpdated = true;
            }
            if (target.RegistryKey != source.RegistryKey)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings RegistryKey for {0} changed: from {1} to {2}", target.DisplayName, target.RegistryKey, source.RegistryKey), LogLevel.LOG_INFO);
                target.RegistryKey = source.RegistryKey;
                wasUpdated = true;
            }
            if (target.RegistryPathKeyName != source.RegistryPathKeyName)
            {
                GS_LogMessage("CopyGameSignatureSettings", string.Format("GameSettings RegistryPathKeyName for {0} changed: from {1} to {2}", target.DisplayName, target.RegistryPathKeyName, source.RegistryPathKeyName), LogLevel.LOG_INFO);
                target.RegistryPathKeyName = source.RegistryPathKeyName;
                wasUpdated = true;
            }

            // False means the target already matched the source in every compared field.
            return wasUpdated;
        }

        #region STORAGE_PATH

        private static string GS_GetCurrentProjectFolderPerUser(string userID)
        {
            string GS_CurrentProjFolder = string.Empty;
            if (!string.IsNullOrEmpty(userID))
            {
                GS_CurrentProjFolder = "Data\\" + userID;
            }
            else if (!String.IsNullOrEmpty(_AppManager.uniqueIDLast))
            {
                GS_CurrentProjFolder = "Data\\" + _AppManager.uniqueIDLast;
            }
            else
            {
                GS_CurrentProjFolder = "Data";
            }

            return GS_CurrentProjFolder;
        }

        /// <summary>
        /// The shared folder for all users is always "Data", with no per-user suffix.
        /// </summary>
        private static string GS_GetCurrentProjectFolderAllUser()
        {
            string GS_CurrentProjFolder = string.Empty;
            GS_CurrentProjFolder = "Data";
            return GS_CurrentProjFolder;
        }


        #endregion

        #region GAME_SCANNER_LIBRARY_INTERFACE

        /// <summary>
        /// Accepts a SID only if a subkey of that name can be opened under the users registry hive.
        /// A null, empty or unknown SID, or one whose opening throws, returns GS_BAD_INFO and
        /// leaves _GS_SID unchanged.
        /// </summary>
        public GameScannerErrorCode GS_ConfigSetSID(string sid)
        {
            if (!string.IsNullOrEmpty(sid))
            {
                try
                {
                    // The key is opened only to prove that it exists, and the using block closes
                    // it straight away.
                    using (RegistryKey key = Registry.Users.OpenSubKey(sid))
                    {
                        if (key != null)
                        {
                            _GS_SID = sid;
                            GS_LogMessage("GS_ConfigSetSID", "sid (valid): " + sid, LogLevel.LOG_INFO);
                        }
                        else
                        {
                            GS_LogMessage("GS_ConfigSetSID", "sid (not valid): " + sid, LogLevel.LOG_INFO);
                            return GameScannerErrorCode.GS_BAD_INFO;
                        }
                    }
                }
                catch (Exception e)
                {
                    GS_LogMessage("GS_ConfigSetSID", "Exception: " + e.ToString(), LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_BAD_INFO;
                }
            }
            else
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }
            return GameScannerErrorCode.GS_SUCCESS;
        }

        //--------
        // method to configure GameScannerLib
        //--------
        public GameScannerErrorCode GS_Config(List<GameSignature> GameMasterList, string masterGameListPath)
        {
            // This overload passes a null user ID to the three-argument overload.
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);
            GameScannerErrorCode retval = GS_Config(GameMasterList, masterGameListPath, null);
            GS_LogMessage(methodName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return retval;
        }

        public GameScannerErrorCode GS_Config(List<GameSignature> GameMasterList, string masterGameListPath, string userID)
        {
            // This forwards to the userID overload, which reads the master list from disk itself.
            return GS_Config(userID);
        }

        /// <summary>
        /// Finds the master game list file, loads it into _MasterGameList and starts watching it
        /// for changes. It returns GS_SUCCESS only after a non-empty list has been loaded. Failures
        /// to set up the import watcher are logged but do not change the result. userID is only
        /// written to the log here.
        /// </summary>
        public GameScannerErrorCode GS_Config(string userID)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, string.Format("+ (userID = [{0}])", userID == null ? "<none provided>" : userID), LogLevel.LOG_INFO);
            // The path from the config object is preferred when that file exists. Otherwise
            // MGL_DEFAULT_PATH is used. If neither exists, GS_MASTER_LIST_NOT_FOUND is returned.
            if ((gsconfigObj != null && File.Exists(gsconfigObj.MasterGameListPath)) || File.Exists(MGL_DEFAULT_PATH))
            {
                if (gsconfigObj != null && File.Exists(gsconfigObj.MasterGameListPath))
                {
                    GS_MasterGameListPath = gsconfigObj.MasterGameListPath;
                    GS_LogMessage("GS_Config", "Use MasterGameListPath from the config file!", LogLevel.LOG_INFO);
                }
                else if (File.Exists(MGL_DEFAULT_PATH))
                {
                    GS_MasterGameListPath = MGL_DEFAULT_PATH;
                    GS_LogMessage("GS_Config", "Use hardcoded MasterGameListPath", LogLevel.LOG_INFO);
                }
                else
                {
                    GS_LogMessage("GS_Config", "Master List not found", LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
                }
                GS_LogMessage("GS_Config", "MasterGameList Path = " + GSUtilsObj.ExpandPath(GS_MasterGameListPath), LogLevel.LOG_INFO);
                GS_LogMessage("GS_Config", "LocalGameList Path = " + GSUtilsObj.ExpandPath(localGameListSpec.FolderName), LogLevel.LOG_INFO);
                GS_LogMessage("GS_Config", "UserGameList Path = " + GSUtilsObj.ExpandPath(userGameListSpec.FolderName), LogLevel.LOG_INFO);
                GS_LogMessage("GS_Config", "GameSettingsList Path = " + GSUtilsObj.ExpandPath(gameSettingsListSpec.FolderName), LogLevel.LOG_INFO);
                GS_LogMessage("GS_Config", "GameHistoryList Path = " + GSUtilsObj.ExpandPath(gameHistoryListSpec.FolderName), LogLevel.LOG_INFO);

                // A null result from deserialization is treated as the list not being found.
                GameSignatureList gameMasterList = (GameSignatureList)GSUtilsObj.DeserializeObject(GS_MasterGameListPath, typeof(GameSignatureList));
                if (gameMasterList != null)
                {
                    if (gameMasterList.Info != null)
                    {
                        // The version is taken from the list's Info block. It is empty when that
                        // block is missing.
                        _GS_MasterGameListVersion = gameMasterList.Info.Version;
                    }
                    else
                    {
                        _GS_MasterGameListVersion = string.Empty;
                    }
                    GS_LogMessage("GS_Config", "MGL version = " + _GS_MasterGameListVersion, LogLevel.LOG_INFO);

                    // An empty list returns GS_MASTER_LIST_EMPTY and leaves any earlier
                    // _MasterGameList in place.
                    if (gameMasterList.SignatureList.Count != 0)
                    {
                        _MasterGameList = gameMasterList.SignatureList;
                    }
                    else
                    {
                        GS_LogMessage("GS_Config", "No game found in the local MasterGameList!!", LogLevel.LOG_INFO);

                        GS_LogMessage(methodName, "- (return: [empty mastergamelist found]", LogLevel.LOG_INFO);
                        return GameScannerErrorCode.GS_MASTER_LIST_EMPTY;
                    }
                }
                else
                {
                    GS_LogMessage("GS_Config", "No MasterGameList found locally!! ", LogLevel.LOG_INFO);
                    GS_LogMessage(methodName, "- (return: [no mastergamelist found locally]", LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
                }

                string filePath;
                try
                {
                    // The watcher needs the list's folder. If the path cannot be split,
                    // GS_MASTER_LIST_NOT_FOUND is returned even though the list was already
                    // loaded.
                    filePath = Path.GetDirectoryName(GS_MasterGameListPath);
                }
                catch (Exception)
                {
                    GS_LogMessage("GS_Config", "Path.GetDirectoryName threw an exception - GS_MasterGameListPath = " + GS_MasterGameListPath, LogLevel.LOG_INFO);
                    GS_LogMessage(methodName, "- (return: [no mastergamelist found locally]", LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
                }

                // The watcher is set up on the list's folder for a file named MasterGameList.xml,
                // whatever name the chosen path actually has.
                FileWatcherInit(filePath, "MasterGameList.xml");
                // The list file's write time is recorded in _MasterGameListWriteTime once the
                // watcher has been set up.
                _MasterGameListWriteTime = File.GetLastWriteTime(GS_MasterGameListPath);

                // the import watcher should only be enabled for NLX
                if (Singleton<MainStorage>.Instance.Project == Storage_Project.NAGA_LEVIATHAN)
                {
                    // The import folder is watched only for one Storage_Project value, and only
                    // after the master list has loaded.
                    string importDir = string.Empty;
                    try
                    {
                        importDir = Path.GetDirectoryName(IGL_DEFAULT_PATH);
                        if (importDir != null)
                        {
                            if (!Directory.Exists(importDir))
                            {
                                // A missing import folder is created. The existence check that
                                // follows confirms this before the watcher is pointed at it.
                                Directory.CreateDirectory(importDir);
                            }
                            if (Directory.Exists(importDir))
                            {
                                // The watcher takes every file name in IGL_DEFAULT_PATH and starts
                                // raising events as soon as EnableRaisingEvents is set.
                                _ImportFSW.Path = IGL_DEFAULT_PATH;
                                _ImportFSW.Filter = "*.*";
                                _ImportFSW.EnableRaisingEvents = true;
                            }
                            else
                            {
                                GS_LogMessage("GS_Config", "Failed to create C:\\ProgramData\\Ixtelin\\GameScanner\\Import\\", LogLevel.LOG_INFO);
                            }
                        }
                        else
                        {
                            GS_LogMessage("GS_Config", "importDir was null - Failed to create C:\\ProgramData\\Ixtelin\\GameScanner\\Import\\", LogLevel.LOG_INFO);
                        }
                    }
                    catch (Exception)
                    {
                        GS_LogMessage("GS_Config", "Path.GetDirectoryName threw an exception - Failed to create C:\\ProgramData\\Ixtelin\\GameScanner\\Import\\", LogLevel.LOG_INFO);
                    }
                }

                GS_LogMessage(methodName, "- (return: [success]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
            else
            {
                GS_LogMessage("GS_Config", "Master List not found", LogLevel.LOG_INFO);
                GS_LogMessage(methodName, "- (return: [mastergamelist not found]", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
            }
        }

        //--------
        // method to tell GameScannerLib to start scanning for games
        //--------
        public GameScannerErrorCode GS_StartScan()
        {
            // This overload passes a null user ID to GS_StartScan(string).
            string methodName = MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, "+ [DEPRECATED (no user id provided)]", LogLevel.LOG_INFO);
            GameScannerErrorCode retval = GS_StartScan(null);
            GS_LogMessage(methodName, "- [DEPRECATED]", LogLevel.LOG_INFO);
            return retval;
        }

        /// <summary>
        /// The return code and the callbacks tell the caller what happened. With no MGL, or an
        /// empty one, any registered GS_ScanFinishNotifyEx and GS_ScanFinishNotify handlers are
        /// called at once with the current _LocalGameList and ScanCompleted set to false, so
        /// listeners still get a result.
        /// </summary>
        public GameScannerErrorCode GS_StartScan(string userID)
        {
            if (_MasterGameList == null)
            {
                GS_LogMessage("GS_StartScan", "GS_MASTER_LIST_NOT_FOUND", LogLevel.LOG_INFO);

                if (GS_ScanFinishNotifyEx != null)
                {
                    ScannedGameSignatureList args = new ScannedGameSignatureList();
                    args.ScanCompleted = false;
                    args.GameSignatureList = _LocalGameList;
                    GS_ScanFinishNotifyEx(args, EventArgs.Empty);
                }
                if (GS_ScanFinishNotify != null)
                {
                    GS_ScanFinishNotify(_LocalGameList, EventArgs.Empty);
                }

                return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
            }
            else if (_MasterGameList.Count == 0)
            {
                GS_LogMessage("GS_StartScan", "GS_MASTER_LIST_EMPTY", LogLevel.LOG_INFO);

                if (GS_ScanFinishNotifyEx != null)
                {
                    ScannedGameSignatureList args = new ScannedGameSignatureList();
                    args.ScanCompleted = false;
                    args.GameSignatureList = _LocalGameList;
                    GS_ScanFinishNotifyEx(args, EventArgs.Empty);
                }

                if (GS_ScanFinishNotify != null)
                {
                    GS_ScanFinishNotify(_LocalGameList, EventArgs.Empty);
                }

                return GameScannerErrorCode.GS_MASTER_LIST_EMPTY;
            }
            else
            {
                // A second call while a scan runs returns GS_SCAN_IN_PROGRESS and starts no new
                // thread.
                if (!_Scanning_In_Progress)
                {
                    _ScanningThread = new Thread(GS_Scanner);
                    // Because it is a background thread, a running scan does not keep the process
                    // alive at exit.
                    _ScanningThread.IsBackground = true;
                    // Set here as well as by the scanner thread, so a second request made before
                    // that thread runs is refused too.
                    _Scanning_In_Progress = true;
                    // The user ID is handed to GS_Scanner as its thread start argument.
                    _ScanningThread.Start(userID);
                    // The calling thread spins until the scanner thread reports that it is alive.
                    // So on return, the scan has actually begun running.
                    do
                    {
                        // Block until thread is alive
                    } while (!_ScanningThread.IsAlive);
                }
                else
                {
                    GS_LogMessage("GS_StartScan", "GS_SCAN_IN_PROGRESS", LogLevel.LOG_INFO);
                    return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
                }

                GS_LogMessage("GS_StartScan", "GS_SUCCESS", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
        }

        //--------
        // method to tell GameScannerLib to stop scanning for games
        //--------
        public GameScannerErrorCode GS_StopScan()
        {
            // Stops the scanner thread, clears the in-progress flag and notifies listeners with
            // ScanCompleted false. Those listeners get the current _LocalGameList, which may hold
            // partial results. With no scan running, it returns GS_SCAN_IDLE and notifies no one.
            if (_Scanning_In_Progress)
            {
                if (_ScanningThread.IsAlive)
                {
                    // Join waits for the aborted thread to end, so the flag is cleared and
                    // listeners are called only once it has stopped.
                    _ScanningThread.Abort();
                    _ScanningThread.Join();
                }
                // Clearing the flag here lets a later GS_StartScan start a new thread.
                _Scanning_In_Progress = false;

                // The two notifications carry the same list. The Ex form also says the scan did
                // not complete.
                if (GS_ScanFinishNotifyEx != null)
                {
                    ScannedGameSignatureList args = new ScannedGameSignatureList();
                    args.ScanCompleted = false;
                    args.GameSignatureList = _LocalGameList;
                    GS_ScanFinishNotifyEx(args, EventArgs.Empty);
                }
                if (GS_ScanFinishNotify != null)
                {
                    GS_ScanFinishNotify(_LocalGameList, EventArgs.Empty);
                }

                GS_LogMessage("GS_StopScan", "GS_StopScan - GS_SUCCESS", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SUCCESS;
            }
            else
            {
                GS_LogMessage("GS_StopScan", "GS_StopScan - GS_SCAN_IDLE", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_SCAN_IDLE;
            }
        }

        //--------
        // method to tell GSL to look for new master game lists
        //--------
        public GameScannerErrorCode GS_EnableUpdate(int updateFrequency)
        {
            // Starts the master list update thread once per instance. A second call returns
            // GS_FAILED and keeps the first frequency.
            if (!_UpdateChecking_Is_Enabled)
            {
                //Initiate update checking thread
                _UpdateChecking_Is_Enabled = true;
                // The frequency is stored before the thread starts, so MasterGameListUpdater sees
                // it from its first run.
                _UpdateFrequency = updateFrequency;
                _UpdateCheckingThread = new Thread(MasterGameListUpdater);
                _UpdateCheckingThread.IsBackground = true;
                _UpdateCheckingThread.Start();
                // As in GS_StartScan, this spins until the update thread is alive before returning
                // GS_UPDATE_ENABLED.
                do
                {
                    //Block until thread is alive
                } while (!_UpdateCheckingThread.IsAlive);

                return GameScannerErrorCode.GS_UPDATE_ENABLED;
            }
            else
            {
                GS_LogMessage("GS_UpdateEnable", "UpdateChecking is already enabled", LogLevel.LOG_INFO);
                // Repeat calls only log a message. Neither the thread nor _UpdateFrequency
                // changes.
                return GameScannerErrorCode.GS_FAILED;
            }
        }
        #endregion
    }
}
