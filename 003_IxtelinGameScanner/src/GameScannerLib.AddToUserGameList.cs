/*
 * Decides whether a manually chosen executable is already known and, if it is not, adds it to a
 * user's game list. The method first rejects a missing executable. It then scans the machine's
 * local list and the per-user list with the same path-matching rules, and any hit returns early
 * with a "found" code. Otherwise it searches a snapshot of the master list; the first matching
 * entry donates its attributes, launch helper and launch URL, while an unmatched signature gets a
 * fresh GUID and default overlay settings. The signature is then stamped, given an icon,
 * reconciled with stored game settings, appended to the per-user list, saved, and announced to
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Ixtelin.Storage;
using log4net;
using System.Management;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        /// <summary>
        /// Returns GS_BAD_INFO when LaunchExe is empty or no file exists there,
        /// GS_LOCAL_LIST_ITEM_FOUND or GS_USER_LIST_ITEM_FOUND when an existing entry already
        /// covers the path, and otherwise GS_SUCCESS after saving. On the success path the
        /// signature is changed in place: identity, options and launch data come from a master
        /// entry or from defaults. userID is passed through to every per-user lookup and save.
        /// </summary>
        public GameScannerErrorCode GS_AddGame2UserGameList(GameSignature signature, string userID)
        {
            // The reflected method name tags the entry and exit log lines so both carry the same
            // name; the other log lines in the body use the literal name instead.
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            GS_LogMessage(methodName, string.Format("+ (userID = [{0}])", (userID == null ? "<none provided>" : userID)));

            // Captured once at entry, so LastInteractTime records when the call started, not when
            // saving finished.
            DateTime now = DateTime.Now;
            // Generated up front but assigned to the signature only when no master entry matches;
            // a matched signature takes the master entry's EntryGUID instead.
            Guid newGuid = Guid.NewGuid();
            // Nothing below reassigns this, so every path that reaches the end returns GS_SUCCESS;
            // the early exits return their own codes directly.
            GameScannerErrorCode retVal = GameScannerErrorCode.GS_SUCCESS;

            // The machine list file name is the fixed prefix plus GS_MID, so each machine
            // identifier has its own local list.
            string filename_localGameList = "LocalGameList_" + GS_MID;
            // Loaded before the exe check; if this returns null the user scan is skipped, and an
            // empty list is created later to receive the new signature.
            GameSignatureList existingGameList_User = GetPerUserGameList(userID);
            GameSignatureList existingGameList_Local = null;

            lock (storageLock)
            {
                // Only this load runs under storageLock; a null result skips the local scan
                // entirely rather than failing.
                existingGameList_Local = GameSignatureList.Load(filename_localGameList, localGameListSpec);
            }

            #region invalid launchexe checks

            // File.Exists is also false for null, invalid paths and paths the caller cannot
            // access, so one test covers malformed strings too; every later check assumes
            // LaunchExe is a non-empty existing path.
            if (string.IsNullOrEmpty(signature.LaunchExe) || (!File.Exists(signature.LaunchExe)))
            {
                // The log shows either "Null or empty" or the rejected path, so an absent value
                // and a missing file can be told apart.
                GS_LogMessage(methodName, string.Format("(return: GS_BAD_INFO), launchExe is {0}", (string.IsNullOrEmpty(signature.LaunchExe) ? "Null or empty" : signature.LaunchExe)));

                return GameScannerErrorCode.GS_BAD_INFO;
            }

            GS_LogMessage("GS_AddGame2UserGameList", string.Format("signature.LaunchExe = {0}", signature.LaunchExe));

            #endregion

            #region search in local

            // search on this machine: pattern A

            // look for a signature with matching launchexe, if found, stop, data is local
            if (existingGameList_Local != null)
            {
                // Each local entry is tried against several rules in turn, and the first rule that
                // fires on any entry returns GS_LOCAL_LIST_ITEM_FOUND, so later entries and the
                // user and master scans never run.
                foreach (GameSignature sg in existingGameList_Local.SignatureList)
                {
                    // Both values are derived per entry from its folder fields; the folder feeds
                    // the three DefaultExe checks and the folder-exe string feeds the component
                    // check below.
                    string defaultFolder6432 = GetDefaultFolder6432(sg);
                    string defaultFolderExe6432 = GetDefaultFolderExe6432(sg);

                    // look for exact match of launchExe in Local
                    if (!string.IsNullOrEmpty(sg.LaunchExe) && !string.IsNullOrEmpty(signature.LaunchExe) && signature.LaunchExe.ToUpper() == sg.LaunchExe.ToUpper())
                    {
                         // The comparison uppercases both sides, so "C:\Games\A\a.exe" and
                         // "c:\games\a\A.EXE" count as the same path; no separator or
                         // relative-path normalisation is done.
                         GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                        GS_LogMessage(methodName, "- (return: [local item found])");

                        return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                    }

                    // look for Path.GetDirectoryname(launchExe) in  defaultFolder
                    try // Path.GetDirectoryname throws exceptions if the value contains some wierd charactors
                    {
                        string srcExePath;
                        // A path that GetDirectoryName rejects is only logged; the exception is
                        // caught so the remaining checks for this entry still run.
                        srcExePath = Path.GetDirectoryName(signature.LaunchExe);
                    }
                    catch (Exception)
                    {
                        GS_LogMessage("GS_AddGame2UserGameList", "Path.GetDirectoryname threw an exception - LaunchExe = " + signature.LaunchExe);
                    }

                    // construct signature's full defaultfolder path (defaultfolder+defaultexe)
                    string srcFullDefaultFolder = string.Empty;
                    if (!string.IsNullOrEmpty(defaultFolder6432))
                    {
                        // The folder is expanded first and then passed through
                        // GetAdjustedVariablePath; when the entry has no folder,
                        // srcFullDefaultFolder stays empty and all three DefaultExe checks are
                        // skipped.
                        srcFullDefaultFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
                        srcFullDefaultFolder = GetAdjustedVariablePath(srcFullDefaultFolder);
                    }

                    // full path of defaultexe
                    string srcFullDefaultExe = null;
                    if (!string.IsNullOrEmpty(sg.DefaultExe) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        // Path.Combine inserts a separator when needed, e.g. "C:\Program
                        // Files\Foo" and "foo.exe" give "C:\Program Files\Foo\foo.exe", which is
                        // then compared with LaunchExe as a whole path, ignoring case.
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe);

                        // full path of src.defaultexe
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                             GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by DefaultExe])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }

                    // full path of defaultexe32
                    if (!string.IsNullOrEmpty(sg.DefaultExe32) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        // srcFullDefaultExe is reused: the DefaultExe, DefaultExe32 and
                        // DefaultExe64 checks each rebuild it from the same folder and return on
                        // their own equality.
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe32);

                        // full path of defaultExe32
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by DefaultExe32])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }

                    // full path of defaultexe64
                    if (!string.IsNullOrEmpty(sg.DefaultExe64) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe64);

                        // full path of defaultExe64
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by DefaultExe64])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }

                    // if its a URL launch then check if its already there
                    if ((signature.LaunchUrl != null) && (sg.LaunchUrl != null) && (signature.LaunchUrl.ToUpper() == sg.LaunchUrl.ToUpper()) && (signature.LaunchUrl != string.Empty))
                    {
                        // The URL test needs both URLs non-null and the new one non-empty, and it
                        // ignores case. It runs only in this local scan, not in the user scan.
                        GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                        GS_LogMessage(methodName, "- (return: [local item found])");

                        return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                    }

                    // check if the local game db has matching default folder and exe
                    // check each component of defaultfolderexe as src.launchexe can contain components from different sources
                    // (E.g. programfiles|programfilesx86)
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(defaultFolderExe6432))
                    {
                        char[] separators = { '|' };
                        // Splitting on '|' yields every alternative folder-exe form, e.g. "a|b"
                        // gives ["a", "b"]; IsPathContainsComponents decides the match using the
                        // whole array.
                        string[] defaultFolderExeComponents = defaultFolderExe6432.Split(separators);

                        if (IsPathContainsComponents(signature.LaunchExe, defaultFolderExeComponents))
                        {
                           
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by default folder exe])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }

                    // Check if signature runningexe attribute match the launchexe, for the games with
                    // non-typical launch logic(e.g. apply for BLUR)
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(sg.RunningExe))
                    {
                        char[] separators = { '|' };
                        // RunningExe is split the same way, so a multi-valued RunningExe is
                        // matched by the same component test as the default folder exe.
                        string[] runningExecomponents = sg.RunningExe.Split(separators);

                        if (IsPathContainsComponents(signature.LaunchExe, runningExecomponents))
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by running exe])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }
                    }

                    // Check if signature launchhelper attribute match the launchexe, for the games with
                    // non-typical launch logic
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(sg.LaunchHelper))
                    {
                        char[] separators = { '|' };
                        string[] launchHelperComponents;
                        string[] excludableComponents;
                        string[] launchHelperComponents_filtered;

                        // Components are split on '|', and any listed in LaunchHelperExcludables
                        // are removed before matching.
                        launchHelperComponents = sg.LaunchHelper.Split(separators);
                        if (string.IsNullOrEmpty(sg.LaunchHelperExcludables))
                        {
                            launchHelperComponents_filtered = launchHelperComponents;
                        }
                        else
                        {
                            excludableComponents = sg.LaunchHelperExcludables.Split(separators);
                            // Except uses the default ordinal string comparer and also drops
                            // duplicates, e.g. "a.exe|b.exe|a.exe" minus "b.exe" gives ["a.exe"];
                            // components that differ only in case are not removed.
                            launchHelperComponents_filtered = launchHelperComponents.Except(excludableComponents).ToArray();
                        }

                        string adjustedLaunchHelper = null;
                        if (launchHelperComponents_filtered != null)
                        {
                            foreach (string comp in launchHelperComponents_filtered)
                            {
                                // AdjustLaunchHelper may rewrite the component through ref; the
                                // loop stops at the first rewritten value that occurs in
                                // LaunchExe, compared in lower case.
                                adjustedLaunchHelper = comp;

                                if (AdjustLaunchHelper(ref adjustedLaunchHelper, signature.LaunchExe, true) && signature.LaunchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()))
                                {
                                    break;
                                }
                            }
                        }

                        // The test is repeated because the loop can finish without a break,
                        // leaving the last component's value; a hit here depends only on
                        // containment, even for a value that AdjustLaunchHelper returned false
                        // for.
                        if (!string.IsNullOrEmpty(adjustedLaunchHelper) && signature.LaunchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()))
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by launch helper])");

                            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                        }

                    }

                }
            }
            #endregion

            #region search in user
            // search per-user game list for the existing signature, if found, stop, data is local
            if (existingGameList_User != null)
            {
                // Runs only when nothing local matched. The checks mirror the local scan except
                // that the LaunchUrl comparison is absent, and any hit returns
                // GS_USER_LIST_ITEM_FOUND.
                foreach (GameSignature sg in existingGameList_User.SignatureList)
                {
                    string defaultFolder6432 = GetDefaultFolder6432(sg);
                    string defaultFolderExe6432 = GetDefaultFolderExe6432(sg);

                    // look for exact match of launchExe in User
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(sg.LaunchExe) && signature.LaunchExe.ToUpper() == sg.LaunchExe.ToUpper())
                    {
                        GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                        GS_LogMessage(methodName, "- (return: [user item found])");

                        return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                    }

                    // look for Path.GetDirectoryname(launchExe) in  defaultFolder
                    try // Path.GetDirectoryname throws exceptions if the value contains some wierd charactors
                    {
                        string srcExePath;
                        srcExePath = Path.GetDirectoryName(signature.LaunchExe);
                    }
                    catch (Exception)
                    {
                        GS_LogMessage("GS_AddGame2UserGameList", "Path.GetDirectoryname threw an exception - LaunchExe = " + signature.LaunchExe);
                    }

                    // construct signature's full defaultfolder path (defaultfolder+defaultexe)
                    string srcFullDefaultFolder = string.Empty;
                    if (!string.IsNullOrEmpty(defaultFolder6432))
                    {
                        srcFullDefaultFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
                        srcFullDefaultFolder = GetAdjustedVariablePath(srcFullDefaultFolder);
                    }

                    // full path of defaultexe
                    string srcFullDefaultExe = null;
                    if (!string.IsNullOrEmpty(sg.DefaultExe) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe);

                        // full path of src.defaultexe
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [user item found by DefaultExe])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                    // full path of defaultexe32
                    if (!string.IsNullOrEmpty(sg.DefaultExe32) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe32);

                        // full path of src.defaultexe32
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by DefaultExe32])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                    // full path of defaultexe64
                    if (!string.IsNullOrEmpty(sg.DefaultExe64) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, sg.DefaultExe64);

                        // full path of src.defaultexe64
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [local item found by DefaultExe64])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                    // check if the default folder has matching default folder and exe
                    // check each component of defaultfolderexe as src.launchexe can contain components from different sources
                    // (E.g. programfiles|programfilesx86)
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(defaultFolderExe6432))
                    {
                        char[] separators = { '|' };
                        string[] defaultFolderComponents = defaultFolderExe6432.Split(separators);

                        if (IsPathContainsComponents(signature.LaunchExe, defaultFolderComponents))
                        {
                           
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [user item found by default folder exe])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                    // Check if signature runningexe attribute match the launchexe, for the games with
                    // non-typical launch logic(e.g. apply for BLUR)
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(sg.RunningExe))
                    {
                        char[] separators = { '|' };
                        string[] runningExecomponents = sg.RunningExe.Split(separators);

                        if (IsPathContainsComponents(signature.LaunchExe, runningExecomponents))
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [user item found by running exe])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                    // Check if signature launchhelper attribute match the launchexe, for the games with
                    // non-typical launch logic
                    if (!string.IsNullOrEmpty(signature.LaunchExe) && !string.IsNullOrEmpty(sg.LaunchHelper))
                    {
                        char[] separators = { '|' };
                        string[] launchHelperComponents;
                        string[] excludableComponents;
                        string[] launchHelperComponents_filtered;

                        launchHelperComponents = sg.LaunchHelper.Split(separators);
                        if (string.IsNullOrEmpty(sg.LaunchHelperExcludables))
                        {
                            launchHelperComponents_filtered = launchHelperComponents;
                        }
                        else
                        {
                            excludableComponents = sg.LaunchHelperExcludables.Split(separators);
                            launchHelperComponents_filtered = launchHelperComponents.Except(excludableComponents).ToArray();
                        }

                        string adjustedLaunchHelper = null;
                        if (launchHelperComponents_filtered != null)
                        {
                            foreach (string comp in launchHelperComponents_filtered)
                            {
                                adjustedLaunchHelper = comp;

                                if (AdjustLaunchHelper(ref adjustedLaunchHelper, signature.LaunchExe, true) && signature.LaunchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()))
                                {
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(adjustedLaunchHelper) && signature.LaunchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()))
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Cant add Game to User's Game List..." + GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND);

                            GS_LogMessage(methodName, "- (return: [user item found by launch helper])");

                            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                        }
                    }

                }
            } 
            else
            {
                // A fresh empty list stands in for a missing per-user list, so the append near the
                // end always has a target and the save writes a one-entry list.
                existingGameList_User = new GameSignatureList();
            }
            #endregion

            #region search in GOG and others

            // matchedEntryFound marks that a master entry donated its attributes; foundGS only
            // remembers an entry for the special launcher handling used when nothing matches.
            bool matchedEntryFound = false;
            GameSignature foundGS = null;

            // make local copy of the MasterGameList at this point of time,so we dont need to lock the access to MasterGameList everytime we need to 
            // change to it's content 
            List<GameSignature> localMasterGameList = new List<GameSignature>(this.MasterGameList.Count);
            // After this copy the scan reads only localMasterGameList; the count logged next is
            // read from MasterGameList itself.
            localMasterGameList.AddRange(this.MasterGameList);

            GS_LogMessage("GS_AddGame2UserGameList", string.Format("MasterGameList.Count = {0}", this.MasterGameList.Count));

            // Purely diagnostic: each master entry that has a launch helper is logged before
            // matching starts.
            foreach (GameSignature sg in localMasterGameList)
            {
                if (!string.IsNullOrEmpty(sg.LaunchHelper))
                {
                     GS_LogMessage("GS_AddGame2UserGameList", "sg.LaunchHelper = " + sg.LaunchHelper);
                }
            }

            string exeName = string.Empty;
            // Both forms are uppercased once for the comparisons below, e.g.
            // "C:\Games\Foo\foo.exe" gives the file name "FOO.EXE" and the full path
            // "C:\GAMES\FOO\FOO.EXE".
            string debug_launchExeFilename = Path.GetFileName(signature.LaunchExe).ToUpper();
            string debug_launchExe = signature.LaunchExe.ToUpper();

            if (localMasterGameList != null)
            {
                // check if its one of the signature matches
                foreach (GameSignature gs in localMasterGameList)
                {
                    // Each master entry is evaluated on its own; the loop breaks on the first
                    // entry that matches, so list order decides which entry wins when several
                    // could match.
                    string defaultFolder6432 = GetDefaultFolder6432(gs);
                    string defaultFolderExe6432 = GetDefaultFolderExe6432(gs);

                    string adjustedFolder3264 = string.Empty;

                    // initialize some structures for snappier lowcode later
                    char[] separators = { '|' };

                    string[] alternateExeComponents = null;
                    // AlternativeExe holds '|'-separated names; they are tried only when
                    // DefaultExe does not name the launched file.
                    if (!string.IsNullOrEmpty(gs.AlternativeExe))
                        alternateExeComponents = gs.AlternativeExe.Split(separators);

                    string[] launchHelperComponents = null;
                    if (!string.IsNullOrEmpty(gs.LaunchHelper))
                    {
                        // The launch-helper list is built the same way as in the earlier scans:
                        // split on '|' with excludables removed, and left null when the entry has
                        // no helper.
                        GS_LogMessage("GS_AddGame2UserGameList", "gs.LaunchHelper = " + gs.LaunchHelper);

                        char[] separators_lh = { '|' };
                        string[] launchHelperComponents_all = gs.LaunchHelper.Split(separators_lh);
                        string[] excludableComponents;
                        if (string.IsNullOrEmpty(gs.LaunchHelperExcludables))
                        {
                            launchHelperComponents = launchHelperComponents_all;
                        }
                        else
                        {
                            excludableComponents = gs.LaunchHelperExcludables.Split(separators_lh);

                            if ((launchHelperComponents_all!=null) && (excludableComponents != null))
                                launchHelperComponents = launchHelperComponents_all.Except(excludableComponents).ToArray();
                        }
                    }

                    // After the loop, adjustedLaunchHelper holds either the first adjusted
                    // component found in LaunchExe or the last one tried; useLaunchHelper later
                    // repeats the containment test on it.
                    string adjustedLaunchHelper = null;
                    if (launchHelperComponents != null)
                    {
                        foreach (string comp in launchHelperComponents)
                        {
                            adjustedLaunchHelper = comp;
                            GS_LogMessage("GS_AddGame2UserGameList", "before calling AdjustLaunchHelper, adjustedLaunchHelper = " + adjustedLaunchHelper);


                            if (AdjustLaunchHelper(ref adjustedLaunchHelper, signature.LaunchExe, true) && signature.LaunchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()))
                            {
                                GS_LogMessage("GS_AddGame2UserGameList", "adjustedLaunchHelper = " + adjustedLaunchHelper);

                                break;
                            }

                            GS_LogMessage("GS_AddGame2UserGameList", "after calling AdjustLaunchHelper, adjustedLaunchHelper = " + adjustedLaunchHelper);

                        }
                    }

                    // Create an array of default folder exes
                    string[] comps = GetComponents(defaultFolderExe6432);

                    // match the launch exe against the Default folder first
                    exeName = gs.DefaultExe;
                    // exeName starts as DefaultExe and is swapped for an alternate only when
                    // DefaultExe is empty or names a different file. For example, DefaultExe
                    // "game.exe", AlternativeExe "game_dx11.exe|launch.exe" and a launched
                    // "...\LAUNCH.EXE" give exeName "launch.exe". If no alternate matches, exeName
                    // keeps DefaultExe, which may be null.
                    if (string.IsNullOrEmpty(exeName) || (!string.IsNullOrEmpty(exeName) && (String.Compare(exeName.ToUpper(), debug_launchExeFilename,true)!=0)))
                    {
                        // second, check against alternate exe
                        if (alternateExeComponents != null)
                        {
                            foreach (string s in alternateExeComponents)
                            {
                                if (!string.IsNullOrEmpty(s) && (debug_launchExeFilename == s.ToUpper()))
                                {
                                    exeName = s;

                                    GS_LogMessage("GS_AddGame2UserGameList", "exeName = " + exeName);

                                    break;
                                }
                            }
                        }
                    }

                    string adjustedDefaultFolderExe = null;
                    // Each component becomes an adjusted folder plus exeName, which is expanded
                    // and tested with AdjustedPathContains; the first hit breaks the loop,
                    // otherwise adjustedFolder3264 keeps the last expanded candidate.
                    foreach (string comp in comps)
                    {
                        if (!string.IsNullOrEmpty(comp))
                        {
                            try
                            {
                                string adjustedFolderName = GetAdjustedFolderName(comp);
                                // When exeName is null, Path.Combine throws ArgumentNullException;
                                // the catch nulls the candidate so that component is skipped
                                // instead of ending the scan.
                                adjustedDefaultFolderExe = Path.Combine(adjustedFolderName, exeName);
                            }
                            catch (Exception e)
                            {
                                adjustedDefaultFolderExe = null;
                                GS_LogMessage("GS_AddGame2UserGameList", "Getting adjustDefaultFolderExe threw an exception - defaultFolderExe = " + comp + "\nException = " + e.Message);
                            }

                            if (!string.IsNullOrEmpty(adjustedDefaultFolderExe))
                            {
                                adjustedFolder3264 = GSUtilsObj.ExpandPath(adjustedDefaultFolderExe);

                                if (AdjustedPathContains(debug_launchExe, adjustedFolder3264.ToUpper()))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // look for Path.GetDirectoryname(launchExe) in  defaultFolder
                    try // Path.GetDirectoryname throws exceptions if the value contains some wierd charactors
                    {
                        string srcExePath;
                        srcExePath = Path.GetDirectoryName(signature.LaunchExe);
                    }
                    catch (Exception e)
                    {
                        GS_LogMessage("GS_AddGame2UserGameList", "Path.GetDirectoryName threw an exception - LaunchExe = " + signature.LaunchExe + "\nException = " + e.Message);
                    }

                    // construct signature's full defaultfolder path (defaultfolder+defaultexe)
                    string srcFullDefaultFolder = string.Empty;
                    if (!string.IsNullOrEmpty(defaultFolder6432))
                    {
                        // This is the same expanded and adjusted folder as in the earlier scans;
                        // an entry without a folder leaves it empty, so no DefaultExe variant can
                        // set the flag.
                        srcFullDefaultFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
                        srcFullDefaultFolder = GetAdjustedVariablePath(srcFullDefaultFolder);
                    }

                    // full path of defaultexe
                    bool foundMatchByDefExeInDefFolder = false;
                    // The flag is set by the first of DefaultExe, DefaultExe32 and DefaultExe64
                    // whose full path equals LaunchExe ignoring case; once it is set, the later
                    // variants are not built.
                    string srcFullDefaultExe = null;
                    if (!string.IsNullOrEmpty(gs.DefaultExe) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                    {
                        srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, gs.DefaultExe);

                        // full path of src.defaultexe
                        if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                        {
                            foundMatchByDefExeInDefFolder = true;
                        }
                    }

                    // full path of defaultexe32
                    if (!foundMatchByDefExeInDefFolder)
                    {
                        if (!string.IsNullOrEmpty(gs.DefaultExe32) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                        {
                            srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, gs.DefaultExe32);

                            // full path of src.defaultexe32
                            if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                            {
                                foundMatchByDefExeInDefFolder = true;
                            }
                        }
                    }

                    // full path of defaultexe64
                    if (!foundMatchByDefExeInDefFolder)
                    {
                        if (!string.IsNullOrEmpty(gs.DefaultExe64) && !string.IsNullOrEmpty(srcFullDefaultFolder))
                        {
                            srcFullDefaultExe = Path.Combine(srcFullDefaultFolder, gs.DefaultExe64);

                            // full path of src.defaultexe64
                            if (signature.LaunchExe.ToUpper() == srcFullDefaultExe.ToUpper())
                            {
                                foundMatchByDefExeInDefFolder = true;
                            }
                        }
                    }

                    // use registry value for search if value exists
                    string regvalue_launchExeOrFolder = string.Empty;
                    // The registry is read only when both the key and the value name are present;
                    // the value may be a full exe path or an install folder.
                    if (!string.IsNullOrEmpty(gs.RegistryKey) && !string.IsNullOrEmpty(gs.RegistryPathKeyName))
                    {
                        string strValue_regvalue_launchExeOrFolder = "Value_Not_Found";
                        try
                        {
                            // Registry.GetValue returns null when the key is absent and the
                            // supplied default when the value name is absent; a non-string value
                            // fails the cast and lands in the catch, which restores the default
                            // text.
                            strValue_regvalue_launchExeOrFolder = (string)Registry.GetValue(gs.RegistryKey, gs.RegistryPathKeyName, "Value_Not_Found");
                        }
                        catch
                        {
                            strValue_regvalue_launchExeOrFolder = "Value_Not_Found";
                        }

                        // File.Exists and Directory.Exists are both false for null, which leaves
                        // regvalue_launchExeOrFolder empty and skips the registry test. A folder
                        // such as "D:\Games\Foo" becomes "D:\Games\Foo\FOO.EXE" using the
                        // uppercased launched file name.
                        if (File.Exists(strValue_regvalue_launchExeOrFolder))
                        {
                            // registry supplied information appears to be launch exe
                            regvalue_launchExeOrFolder = strValue_regvalue_launchExeOrFolder;
                        }
                        else if (Directory.Exists(strValue_regvalue_launchExeOrFolder))
                        {
                            // it's a folder path. Use this to form .exe name later
                            regvalue_launchExeOrFolder = Path.Combine(strValue_regvalue_launchExeOrFolder, debug_launchExeFilename);
                        }
                    }

                    // strip the volume name
                    int indexOfVolumeName;
                    // Everything before the first backslash is removed, e.g. "C:\Program
                    // Files\Foo\foo.exe" becomes "\Program Files\Foo\foo.exe", so the later
                    // containment tests ignore the drive; an empty value has no backslash and
                    // stays empty.
                    indexOfVolumeName = adjustedFolder3264.IndexOf("\\");
                    if (indexOfVolumeName != -1)
                        adjustedFolder3264 = adjustedFolder3264.Remove(0, indexOfVolumeName);

                    // All match flags are tested only inside this block, so an entry with no exe
                    // name or no default folder can never match, even when
                    // foundMatchByDefExeInDefFolder was set above.
                    if (exeName != null && defaultFolder6432 != null && exeName != string.Empty && defaultFolder6432 != string.Empty)
                    {
                        // StrDefFolder is the expanded, adjusted default folder; the exe-name
                        // rules below require the uppercased launch path to contain it.
                        string StrDefFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
                        StrDefFolder = GetAdjustedVariablePath(StrDefFolder);

                        // match by exe name inside the default folder
                        bool useExeNameInDefFolder = false;

                        if (foundMatchByDefExeInDefFolder == false)
                        {
                            // This requires three things: the launched file name equals exeName,
                            // the path contains the default folder, and AdjustedPathContains
                            // accepts the drive-stripped folder-exe candidate.
                            useExeNameInDefFolder = (Path.GetFileName(signature.LaunchExe).ToUpper() == exeName.ToUpper()) && debug_launchExe.Contains(StrDefFolder.ToUpper()) && AdjustedPathContains(debug_launchExe, adjustedFolder3264.ToUpper());
                        }

                        bool useFullPathOfDefExe = false;
                        // do alternative match using full path of default exe
                        if ((foundMatchByDefExeInDefFolder == false) && (useExeNameInDefFolder == false))
                        {
                            // first strip %ProgramFiles%, and then compare with signature.LaunchExe
                            string defaultFolder6432WithReplacedVar;

                            // StartsWith is case-sensitive here, so only the exact
                            // "%ProgramFiles%" prefix is removed. For example,
                            // "%ProgramFiles%\Foo\" with exeName "foo.exe" becomes "\Foo\foo.exe"
                            // before GetAdjustedVariablePath, and "C:\PROGRAM FILES\FOO\FOO.EXE"
                            // contains its uppercased form.
                            if (defaultFolder6432.StartsWith("%ProgramFiles%"))
                            {
                                defaultFolder6432WithReplacedVar = string.Format("{0}{1}", defaultFolder6432.Remove(0, "%ProgramFiles%".Length), exeName);
                            }
                            else
                            {
                                // The folder and exe name are joined with no separator, so the
                                // result reads as a path only when the stored folder ends in a
                                // backslash.
                                defaultFolder6432WithReplacedVar = string.Format("{0}{1}", defaultFolder6432, exeName);
                            }

                            defaultFolder6432WithReplacedVar = GetAdjustedVariablePath(defaultFolder6432WithReplacedVar);

                            // for example STREETFIGHTERIV.exe in C:\Program Files (x86)\Steam\steamapps\common\Street Fighter IV\BIN\
                            useFullPathOfDefExe = ((debug_launchExe.Contains(defaultFolder6432WithReplacedVar.ToUpper())));
                        }

                        // using defaultFolderComponents (INSERTED!! examines all components of DefaultFolder to see if there's match, not just the last element)
                        bool useFullPathOfDefExe_WithDefFolderComponents = false;

                        // This reuses the drive-stripped candidate from the folder loop, which may
                        // be the last candidate tried rather than a hit, so AdjustedPathContains
                        // decides again here.
                        if ((foundMatchByDefExeInDefFolder == false) && !string.IsNullOrEmpty(adjustedFolder3264))
                        {
                            // for example STREETFIGHTERIV.exe in C:\Program Files (x86)\Steam\steamapps\common\Street Fighter IV\BIN\
                            useFullPathOfDefExe_WithDefFolderComponents = (AdjustedPathContains(debug_launchExe, adjustedFolder3264.ToUpper()));
                        }

                        // using launch helper
                        bool useLaunchHelper = false;

                        if ((foundMatchByDefExeInDefFolder == false) && !string.IsNullOrEmpty(adjustedLaunchHelper))
                        {
                            // debug_launchExe is uppercase and is lowered here, so the containment
                            // test ignores case on both sides.
                            useLaunchHelper = (debug_launchExe.ToLower().Contains(adjustedLaunchHelper.ToLower()));
                        }

                        // using registry
                        bool useRegistryForExeInDefFolder = false;

                        // The registry value is either a full exe path or a folder plus the
                        // launched file name; containment in the lowered launch path counts as a
                        // match.
                        if ((foundMatchByDefExeInDefFolder == false) && !string.IsNullOrEmpty(regvalue_launchExeOrFolder))
                        {
                            // for example STREETFIGHTERIV.exe in C:\Program Files (x86)\Steam\steamapps\common\Street Fighter IV\BIN\
                            useRegistryForExeInDefFolder = (debug_launchExe.ToLower().Contains(regvalue_launchExeOrFolder.ToLower()));
                        }

                        // Any one of the six flags is enough. This branch copies the full set of
                        // identity, option, folder, info and excludable fields from the master
                        // entry onto the caller's signature.
                        if ((foundMatchByDefExeInDefFolder) || (useExeNameInDefFolder) || (useFullPathOfDefExe) || (useFullPathOfDefExe_WithDefFolderComponents) || (useLaunchHelper) || (useRegistryForExeInDefFolder))
                        {
                            GS_LogMessage("GS_AddGame2UserGameList", "Matched signature found in master list, assign render option");

                            // GS_AddGame2UserGameList
                            signature.RenderOptionDx9 = gs.RenderOptionDx9;
                            signature.LaunchParams = gs.LaunchParams;
                            signature.OverlayEnabled = gs.OverlayEnabled;
                            signature.OverlayDefault = gs.OverlayDefault;
                            signature.OverlayTrackingOption01 = gs.OverlayTrackingOption01;
                            signature.HWBoostEnabled = gs.HWBoostEnabled;
                            signature.GameID = gs.GameID;
                            signature.EntryGUID = gs.EntryGUID;
                            signature.GameGUID = gs.GameGUID;
                            signature.DisplayName = gs.DisplayName;
                            
                            signature.DefaultExe = gs.DefaultExe;
                            signature.DefaultFolder = gs.DefaultFolder;
                            signature.DefaultFolder32 = gs.DefaultFolder32;
                            signature.DefaultExe32 = gs.DefaultExe32;
                            signature.DefaultExe64 = gs.DefaultExe64;
                            signature.RunningExe = gs.RunningExe;
                            signature.DefaultSteamID = gs.DefaultSteamID;
                            signature.GameRenders = gs.GameRenders;
                            signature.GameInfo = gs.GameInfo;
                            signature.GameInfoRIG = gs.GameInfoRIG;
                            signature.LaunchHelperExcludables = gs.LaunchHelperExcludables;

                            GS_LogMessage("GS_AddGame2UserGameList", string.Format("Call AdjustRiotGameLOLLaunchExe LaunchExe = {0}", signature.LaunchExe));
                            // Called after the copy and with ref, so AdjustRiotGameLOLLaunchExe
                            // can rewrite the signature that is saved below.
                            AdjustRiotGameLOLLaunchExe(ref signature);

                            matchedEntryFound = true;
                        }
                        else if ((Path.GetFileName(signature.LaunchExe).ToUpper() == exeName.ToUpper()) && (signature.LaunchExe.ToUpper().Contains(StrDefFolder.ToUpper())) && (exeName.ToUpper() != "HL2.EXE"))
                        {
                            // This looser branch is tried only when no flag fired. It needs the
                            // file name to equal exeName and the path to contain the default
                            // folder, and it never accepts exeName "HL2.EXE". It copies fewer
                            // fields, leaving GameGUID, DisplayName, GameInfo, GameInfoRIG and
                            // LaunchHelperExcludables as the caller supplied them.
                            GS_LogMessage("GS_AddGame2UserGameList", "Matched signature found in master list, assign render option");

                            // GS_AddGame2UserGameList
                            signature.RenderOptionDx9 = gs.RenderOptionDx9;
                            signature.LaunchParams = gs.LaunchParams;
                            signature.OverlayEnabled = gs.OverlayEnabled;
                            signature.OverlayDefault = gs.OverlayDefault;
                            signature.OverlayTrackingOption01 = gs.OverlayTrackingOption01;
                            signature.HWBoostEnabled = gs.HWBoostEnabled;
                            signature.GameID = gs.GameID;
                            signature.EntryGUID = gs.EntryGUID;

                            signature.DefaultExe = gs.DefaultExe;
                            signature.DefaultFolder = gs.DefaultFolder;
                            signature.DefaultFolder32 = gs.DefaultFolder32;
                            signature.DefaultExe32 = gs.DefaultExe32;
                            signature.DefaultExe64 = gs.DefaultExe64;
                            signature.RunningExe = gs.RunningExe;
                            signature.DefaultSteamID = gs.DefaultSteamID;
                            signature.GameRenders = gs.GameRenders;

                            if ((gs.SourceEx == GameSignature.GameSourceEx.STEAM) && (gs.DefaultSteamID != null) && (gs.SourceEx == GameSignature.GameSourceEx.STEAM))
                            {
                                signature.LaunchUrl = "steam://rungameid/" + gs.DefaultSteamID;

                                GS_LogMessage("GS_AddGame2UserGameList", "signature.LaunchUrl2 = " + signature.LaunchUrl);
                            }

                            matchedEntryFound = true;
                        }
                        else if (IsPathEqualsComponents(@"\GarenaLoL\GameData\Apps\LoL\Game\League of Legends.exe", comps))
                        {
                            // An entry whose components equal this fixed path is only remembered,
                            // not matched; if several do, the last one scanned is kept for
                            // HandleAddGarenaLOLLauncher below.
                            foundGS = gs;
                        }

                        if (matchedEntryFound)
                        {
                            // Both matching branches share this step: the launch helper is
                            // resolved against LaunchExe and the launch URL is set, then the loop
                            // breaks so no later master entry is considered.
                            GS_LogMessage("GS_AddGame2UserGameList", "matched signature found in master list");

                            if (!string.IsNullOrEmpty(gs.LaunchHelper))
                            {
                                GS_LogMessage("GS_AddGame2UserGameList", " set LaunchHelper, signature.LaunchHelper = " + gs.LaunchHelper);

                                // DetectLaunchHelper gets the entry's raw '|'-separated helper
                                // list, not the adjusted value computed earlier.
                                signature.LaunchHelper = DetectLaunchHelper(gs.LaunchHelper, signature.LaunchExe);
                            }
                            else
                            {
                                GS_LogMessage("GS_AddGame2UserGameList", " set LaunchHelper, signature.LaunchHelper is empty");
                            }

                            if ((gs.SourceEx == GameSignature.GameSourceEx.STEAM) && (gs.DefaultSteamID != null))
                            {

                                // STEAM entries with a non-null id get a rungameid URL; every
                                // other matched entry copies its own LaunchUrl, which overwrites
                                // whatever URL the caller supplied, null included.
                                signature.LaunchUrl = "steam://rungameid/" + gs.DefaultSteamID;
                                signature.DefaultSteamID = gs.DefaultSteamID;

                                GS_LogMessage("GS_AddGame2UserGameList", "signature.LaunchUrl = " + signature.LaunchUrl);

                                break;
                            }
                            else
                            {
                                signature.LaunchUrl = gs.LaunchUrl;
                                break;
                            }
                        }

                    }
                }
            }

            // Without a master match, the signature gets the GUID made at entry and an overlay
            // that is enabled but defaulted off. Then, in that order, it goes through the special
            // launcher handling, gets a display name if none was given, and goes through
            // HandleAddUplayGame.
            if (matchedEntryFound == false)
            {
                signature.EntryGUID = newGuid;
                signature.OverlayEnabled = true;
                signature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;

                // foundGS is null unless a master entry matched the fixed launcher path during the
                // scan.
                HandleAddGarenaLOLLauncher(signature, foundGS);

                if (string.IsNullOrEmpty(signature.DisplayName))
                {
                    signature.DisplayName = GS_GetCorrectDisplayName(signature);
                }

                HandleAddUplayGame(signature);
            }

            // These three fields are set on every signature that reaches this point, matched or
            // not, overwriting any values from the master entry or the caller.
            signature.MachineID = GS_MID;
            signature.DetectingMethod = GameSignature.DetectMethod.MANUAL;
            signature.LastInteractTime = now;

            #region extract icon from the game target

            // extract icon from the exe
            try
            {
                // The icon is keyed by the EntryGUID held now; on the unmatched path with stored
                // settings, EntryGUID is replaced further down, after this file has been named.
                string iconPath = ExtractIconFromExe(signature.LaunchExe, signature.EntryGUID.ToString());

                // Only an existing file is recorded; a missing result or any exception leaves
                // DisplayIconPath as it was and is only logged.
                if (File.Exists(iconPath))
                {
                    signature.DisplayIconPath = iconPath;
                }
                else
                {
                    GS_LogMessage("GS_AddGame2UserGameList", "No Icon is created");
                }
            }
            catch
            {
                GS_LogMessage("GS_AddGame2UserGameList", "Icon extract failed");
            }

            #endregion

            // This runs after matching, so it receives a signature that already carries any copied
            // folder and exe fields along with the launch path.
            UpdateDefaultFolderExe(signature.LaunchExe, signature);

            // Only these four fields are filled for the settings lookup. The GameSettings created
            // below is replaced by the lookup result, and null means no settings are stored for
            // this game and user.
            GameInfo info = new GameInfo();
            info.INFO_DisplayName = signature.DisplayName;
            info.INFO_EntryGUID = signature.EntryGUID;
            info.INFO_GameID = signature.GameID;
            info.INFO_LaunchExe = signature.LaunchExe;
            GameSettings sett = new GameSettings();
            sett = GS_SETTINGS_GetGameSettings(info, userID);

            if (sett != null)
            {
                // Existing settings and the list entry must share one EntryGUID. A matched
                // signature pushes its GUID into the settings when they differ, while an unmatched
                // one adopts the stored GUID and drops the freshly generated one.
                if (matchedEntryFound)
                {
                    if (signature.EntryGUID != sett.INFO_EntryGUID)
                    {
                        sett.INFO_EntryGUID = signature.EntryGUID;
                        // Only the ENTRY_GUID attribute is written, so the other stored settings
                        // keep their values.
                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ENTRY_GUID, sett, false, userID);
                    }
                }
                else
                {
                    // get the entryGUID from GameSettings
                    signature.EntryGUID = sett.INFO_EntryGUID;
                }

                // Both branches append to and save the whole per-user list; the append itself does
                // no duplicate check, so the earlier scans are what keep a path from being added
                // twice.
                existingGameList_User.SignatureList.Add(signature);
                SetPerUserGameList(userID, existingGameList_User);

            }
            else // if it's a new game (launched by the user while the app is running)
            {
                // GS_AddGame2UserGameList
                GameSettings newSett = new GameSettings();
                // New settings take HWBoostEnabled and OverlayEnabled from the signature.
                newSett.ATT_IsHWBoostON = signature.HWBoostEnabled;
                newSett.ATT_IsOverlayON = signature.OverlayEnabled;

                // The overlay starts on only when it is enabled and OverlayDefault is not FALSE;
                // an unmatched signature, set above to enabled with default FALSE, therefore
                // starts with the overlay off.
                if (signature.OverlayEnabled && signature.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                {
                    newSett.ATT_IsOverlayON = false;
                }

                newSett.INFO_DisplayName = signature.DisplayName;
                newSett.INFO_EntryGUID = signature.EntryGUID;
                newSett.INFO_GameID = signature.GameID;
                newSett.INFO_LaunchExe = signature.LaunchExe;
                // ALL writes every attribute of the new settings, which carry the same EntryGUID
                // as the list entry.
                GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newSett, true, userID);

                existingGameList_User.SignatureList.Add(signature);
                SetPerUserGameList(userID, existingGameList_User);
            }


            GS_LogMessage("GS_AddGame2UserGameList","Game added to User's Game List..." + signature.DisplayName);



            // The per-user spec falls back to the shared userGameListSpec, and its ProjectFolder
            // is copied into that shared field, so later users of userGameListSpec see this user's
            // folder; with no per-user spec the assignment changes nothing.
            StorageSpecification perUserSpec = GetPerUserSpec(userID);

            if (perUserSpec == null)
            {
                perUserSpec = userGameListSpec;
            }

            userGameListSpec.ProjectFolder = perUserSpec.ProjectFolder;

            // Listeners are signalled only after the list has been saved, and the notification
            // carries the full updated list and userID.
            SignalGameDetected();
            Handle_UserGameListXMLUpdatedNotify(existingGameList_User, userID);

            // This exit log pairs with the entry log through methodName.
            GS_LogMessage(methodName, string.Format("- (return: [{0}])", retVal.ToString()));

            return retVal;
            #endregion
        }
    }
}
