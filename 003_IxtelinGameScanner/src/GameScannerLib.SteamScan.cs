/*
 * Finds games installed through the Steam client and adds new entries for them to _LocalGameList,
 * the list both methods read from and append to. HandleScanSteamShortCut takes the client's user
 * shortcuts and skips exe paths already present locally or in the UGL. It matches each new
 * shortcut against master-list signatures by folder and exe name to copy that signature's
 * settings. HandleScanSteamLibraryMetaData walks the app manifests of each Steam library and
 * fetches app info through an ISteamCmdProcessor, then either builds new signatures from the
 * launch data or fills in a missing LaunchExe on an existing local or UGL entry. Both create or
 * update per-user game settings, report changes through ref flags, and raise GS_GameFoundNotify
 * for each added game when a handler is attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using Ixtelin.GameScanner;
using System.Linq;
using Microsoft.Win32;
using log4net;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;

namespace Ixtelin.GameScanner
{
public partial class GameScannerLib
{
  /// <summary>
  /// This adds user shortcuts from the store client that are not yet in the local list or the UGL.
  /// Matching is by exe path with case ignored. Each new entry is matched against the master-list
  /// signatures in turn. A match copies that signature's settings in and ends the search; a
  /// signature that does not match marks the overlay as on but off by default.
  /// </summary>
  private void HandleScanSteamShortCut(
    string userID,
    string steamPath,
    GameSignatureList currentUGL,
    List<GameSignature> PreviousLGL,
    System.DateTime CurrentDateTime,
    ref bool gameSettingsChanged)
  {
    // A null result ends the method with no entries added and gameSettingsChanged untouched.
    List<SteamShortcut> steamShortcuts = this.GetSteamShortcuts(steamPath, null);
    if (steamShortcuts == null)
      return;
    foreach (SteamShortcut steamShortcut in steamShortcuts)
    {
      // Both checks compare full exe paths ignoring case under the current culture, so
      // "C:\Games\X.exe" and "c:\games\x.exe" count as the same game, and a shortcut already in
      // either list is skipped entirely.
      bool inLocalList = _LocalGameList.Any(g => steamShortcut.ExePath.Equals(g.LaunchExe, StringComparison.CurrentCultureIgnoreCase));
      bool inUserGameList = currentUGL != null && currentUGL.SignatureList.Any(g => steamShortcut.ExePath.Equals(g.LaunchExe, StringComparison.CurrentCultureIgnoreCase));
      if (!inLocalList && !inUserGameList)
      {
        // New entries start as DIRECT-sourced, detected by STEAM_EXE and named after the shortcut;
        // a master match later calls CopySignature on them.
        GameSignature signature = new GameSignature();
        signature.DisplayName = steamShortcut.Name;
        signature.Source = GameSignature.GameSource.DIRECT;
        signature.SourceEx = GameSignature.GameSourceEx.DIRECT;
        signature.DetectingMethod = GameSignature.DetectMethod.STEAM_EXE;
        signature.LaunchExe = steamShortcut.ExePath;
        // Reusing the EntryGUID of a previous-scan entry with the same LaunchExe keeps the game's
        // identity stable across scans; only an exe not seen before gets a fresh GUID.
        GameSignature previousSignature = this.GetPreviousSignature(PreviousLGL, signature.LaunchExe);
        signature.EntryGUID = previousSignature == null ? Guid.NewGuid() : previousSignature.EntryGUID;
        // The match loop runs over a copy of MasterGameList sized to its count, not over the live
        // list.
        List<GameSignature> gameSignatureList = new List<GameSignature>(this.MasterGameList.Count);
        gameSignatureList.AddRange(this.MasterGameList);
        if (gameSignatureList != null)
        {
          // Upper-cased once per shortcut so each signature test below can compare by plain
          // equality or Contains.
          string exeNameUpper = Path.GetFileName(steamShortcut.ExePath).ToUpper();
          string exePathUpper = steamShortcut.ExePath.ToUpper();
          foreach (GameSignature gameSignature in gameSignatureList)
          {
            string defaultFolder6432 = GetDefaultFolder6432(gameSignature);
            string expandedDefaultFolderExe = string.Empty;
            string[] alternativeExes = null;
            // AlternativeExe and LaunchHelper both hold '|'-separated lists.
            if (!string.IsNullOrEmpty(gameSignature.AlternativeExe))
              alternativeExes = gameSignature.AlternativeExe.Split('|');
            string[] includedLaunchHelpers = null;
            if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
              GS_LogMessage("GS_Scanner", "gs.LaunchHelper = " + gameSignature.LaunchHelper, LogLevel.LOG_INFO);
              char[] separator = new char[1]{ '|' };
              string[] launchHelperList = gameSignature.LaunchHelper.Split(separator);
              // Except removes the excludable names and, being a set operation, also drops
              // duplicates: LaunchHelper "a.exe|b.exe|a.exe" with excludables "b.exe" gives just
              // "a.exe".
              includedLaunchHelpers = string.IsNullOrEmpty(gameSignature.LaunchHelperExcludables) ? launchHelperList : launchHelperList.Except(gameSignature.LaunchHelperExcludables.Split(separator)).ToArray();
            }
            string launchHelper = null;
            if (includedLaunchHelpers != null)
            {
              foreach (string helper in includedLaunchHelpers)
              {
                launchHelper = helper;
                // AdjustLaunchHelper may rewrite launchHelper in place against the shortcut's exe
                // path; the loop stops at the first helper that it accepts and whose adjusted form
                // appears in the exe path, ignoring case, and the && keeps the Contains test from
                // running when adjustment fails.
                if (AdjustLaunchHelper(ref launchHelper, steamShortcut.ExePath, true) && steamShortcut.ExePath.ToLower().Contains(launchHelper.ToLower()))
                {
                  GS_LogMessage("GS_Scanner", "adjustedLaunchHelper = " + launchHelper, LogLevel.LOG_INFO);
                  break;
                }
              }
            }
            string[] components = GetComponents(GetDefaultFolderExe6432(gameSignature));
            string exeName = gameSignature.DefaultExe;
            // exeName starts as DefaultExe; when that is empty or differs from the shortcut's file
            // name ignoring case, the first AlternativeExe equal to the shortcut's file name
            // replaces it. If none matches, exeName stays DefaultExe, which may be empty.
            if (string.IsNullOrEmpty(exeName) || string.Compare(exeName.ToUpper(), exeNameUpper, true) != 0)
            {
              if (alternativeExes != null)
              {
                foreach (string alternativeExe in alternativeExes)
                {
                  if (exeNameUpper == alternativeExe.ToUpper())
                  {
                    exeName = alternativeExe;
                    GS_LogMessage("GS_Scanner", "exeName = " + exeName, LogLevel.LOG_INFO);
                    break;
                  }
                }
              }
            }
            string adjustedDefaultFolderExe = null;
            // Each component of the signature's default-folder-exe becomes a candidate full path:
            // one containing '*' gets its folder from GetAdjustedFolderName, otherwise its folder
            // is kept and its exe replaced by exeName, so "%ProgramFiles%\Game\old.exe" with
            // exeName "game.exe" becomes "%ProgramFiles%\Game\game.exe". The loop stops at the
            // first expanded candidate that AdjustedPathContains finds in the shortcut path.
            foreach (string defaultFolderExe in components)
            {
              if (!string.IsNullOrEmpty(defaultFolderExe))
              {
                try
                {
                  int wildcardIndex = defaultFolderExe.IndexOf('*');
                  adjustedDefaultFolderExe = Path.Combine(wildcardIndex != -1 ? GetAdjustedFolderName(defaultFolderExe) : Path.GetDirectoryName(defaultFolderExe), exeName);
                }
                catch (Exception ex)
                {
                  // A failure, such as Path.Combine rejecting a null exeName, clears the candidate
                  // so the containment test below is skipped for it.
                  adjustedDefaultFolderExe = null;
                  GS_LogMessage("GS_Scanner", "Getting adjustDefaultFolderExe threw an exception - defaultFolderExe = " + defaultFolderExe + "\nException = " + ex.Message, LogLevel.LOG_INFO);
                }
              }
              if (!string.IsNullOrEmpty(adjustedDefaultFolderExe))
              {
                expandedDefaultFolderExe = GSUtilsObj.ExpandPath(adjustedDefaultFolderExe);
                if (AdjustedPathContains(exePathUpper, expandedDefaultFolderExe.ToUpper()))
                  break;
              }
            }
            bool exactMatch = false;
            try
            {
              Path.GetDirectoryName(steamShortcut.ExePath);
            }
            catch (Exception ex)
            {
              GS_LogMessage("GS_Scanner", "Path.GetDirectoryName threw an exception - LaunchExe = " + steamShortcut.ExePath + "\nException = " + ex.Message, LogLevel.LOG_INFO);
            }
            // The default folder is expanded and variable-adjusted once here, then used for the
            // three exact full-path tests.
            string defaultFolder = string.Empty;
            if (!string.IsNullOrEmpty(defaultFolder6432))
            {
              defaultFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
              defaultFolder = GetAdjustedVariablePath(defaultFolder);
            }
            string defaultExePath = null;
            // DefaultExe, DefaultExe32 and DefaultExe64 are tried in turn under the expanded
            // default folder. An exact full-path match sets exactMatch and skips the weaker tests
            // below.
            if (!string.IsNullOrEmpty(gameSignature.DefaultExe) && !string.IsNullOrEmpty(defaultFolder))
            {
              defaultExePath = Path.Combine(defaultFolder, gameSignature.DefaultExe);
              if (exePathUpper == defaultExePath.ToUpper())
                exactMatch = true;
            }
            if (!exactMatch && !string.IsNullOrEmpty(gameSignature.DefaultExe32) && !string.IsNullOrEmpty(defaultFolder))
            {
              defaultExePath = Path.Combine(defaultFolder, gameSignature.DefaultExe32);
              if (exePathUpper == defaultExePath.ToUpper())
                exactMatch = true;
            }
            if (!exactMatch && !string.IsNullOrEmpty(gameSignature.DefaultExe64) && !string.IsNullOrEmpty(defaultFolder))
            {
              defaultExePath = Path.Combine(defaultFolder, gameSignature.DefaultExe64);
              if (exePathUpper == defaultExePath.ToUpper())
                exactMatch = true;
            }
            // Cuts everything before the first backslash, so "C:\Games\X\x.exe" becomes
            // "\Games\X\x.exe" and the containment tests below look only for the part without the
            // drive; with no candidate built the value stays empty.
            int firstBackslash = expandedDefaultFolderExe.IndexOf("\\");
            if (firstBackslash != -1)
              expandedDefaultFolderExe = expandedDefaultFolderExe.Remove(0, firstBackslash);
            // The weaker tests need both an exe name and a default folder; a signature lacking
            // either can neither match nor reach the overlay branch below, and the loop moves on.
            if (exeName != null && defaultFolder6432 != null && exeName != string.Empty && defaultFolder6432 != string.Empty)
            {
              string expandedDefaultFolder = GSUtilsObj.ExpandPath(defaultFolder6432);
              string adjustedDefaultFolder = GetAdjustedVariablePath(expandedDefaultFolder);
              bool matched = exactMatch;
              // Second test: same file name, the adjusted default folder appears in the shortcut
              // path, and the drive-less candidate path appears too.
              if (!matched)
                matched = Path.GetFileName(steamShortcut.ExePath).ToUpper() == exeName.ToUpper() && exePathUpper.Contains(adjustedDefaultFolder.ToUpper()) && AdjustedPathContains(exePathUpper, expandedDefaultFolderExe.ToUpper());
              if (!matched)
              {
                // Third test: default folder and exe name joined with no separator, after removing
                // the 14-character "%ProgramFiles%" prefix, so "%ProgramFiles%\Game\" with
                // "game.exe" becomes "\Game\game.exe" and is looked for as a substring of the
                // shortcut path.
                string folderAndExe = !defaultFolder6432.StartsWith("%ProgramFiles%") ? string.Format("{0}{1}", defaultFolder6432, exeName) : string.Format("{0}{1}", defaultFolder6432.Remove(0, 14), exeName);
                string adjustedFolderAndExe = GetAdjustedVariablePath(folderAndExe);
                matched = exePathUpper.Contains(adjustedFolderAndExe.ToUpper());
              }
              // The first master-list signature that matches is taken, and the search stops
              // there.
              if (!matched)
                matched = AdjustedPathContains(exePathUpper, expandedDefaultFolderExe.ToUpper());
              // Last test: the launch helper chosen above, if any, appears anywhere in the
              // shortcut path, ignoring case.
              if (!matched && !string.IsNullOrEmpty(launchHelper))
                matched = exePathUpper.ToLower().Contains(launchHelper.ToLower());
              if (matched)
              {
                GS_LogMessage("GS_Scanner", "Matched signature found in master list, assign render option", LogLevel.LOG_INFO);
                // CopySignature brings the master entry's settings onto the new signature;
                // LaunchHelper and LaunchUrl are then set from the master entry explicitly below.
                signature.CopySignature(gameSignature);
                if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
                {
                  GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper = " + gameSignature.LaunchHelper, LogLevel.LOG_INFO);
                  char[] separator = new char[1]{ '|' };
                  string[] launchHelperList = gameSignature.LaunchHelper.Split(separator);
                  string resolvedLaunchHelpers = string.Empty;
                  // Each helper path is kept as is when the file exists, otherwise kept in the
                  // form AdjustLaunchHelper gives relative to the new entry's LaunchExe, and
                  // dropped when adjustment fails; survivors are rejoined with '|', so "a|b" where
                  // only b adjusts to "X\b" yields "X\b", and none surviving yields an empty
                  // string.
                  foreach (string path in launchHelperList)
                  {
                    if (File.Exists(path))
                    {
                      if (resolvedLaunchHelpers != string.Empty)
                        resolvedLaunchHelpers += "|";
                      resolvedLaunchHelpers += path;
                    }
                    else
                    {
                      string adjustedLaunchHelper = path;
                      if (AdjustLaunchHelper(ref adjustedLaunchHelper, signature.LaunchExe, true))
                      {
                        if (resolvedLaunchHelpers != string.Empty)
                          resolvedLaunchHelpers += "|";
                        resolvedLaunchHelpers += adjustedLaunchHelper;
                      }
                    }
                  }
                  signature.LaunchHelper = resolvedLaunchHelpers;
                }
                else
                  GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper is empty", LogLevel.LOG_INFO);
                if (gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM && gameSignature.DefaultSteamID != null)
                {
                  signature.LaunchUrl = "steam://rungameid/" + gameSignature.DefaultSteamID;
                  GS_LogMessage("GS_Scanner", "signature.LaunchUrl = " + signature.LaunchUrl, LogLevel.LOG_INFO);
                }
                else
                  signature.LaunchUrl = gameSignature.LaunchUrl;
                break;
              }
              else
              {
                // The overlay flags are set for each signature that fails to match and the loop
                // continues; a later match still goes through CopySignature.
                signature.OverlayEnabled = true;
                signature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
              }
            }
          }
        }
        try
        {
          // The icon file is named from the EntryGUID; a missing file or any exception only leaves
          // DisplayIconPath unset, so a failed icon never stops the entry from being added.
          string path = ExtractIconFromExe(signature.LaunchExe, signature.EntryGUID.ToString());
          if (File.Exists(path))
          {
            signature.DisplayIconPath = path;
          }
          else
          {
            GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.LOG_INFO);
          }
        }
        catch
        {
          GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.LOG_INFO);
        }
        // Set after matching, so the entry is tagged with this machine whether or not a master
        // signature matched.
        signature.MachineID = GS_MID;
        GameInfo info = new GameInfo();
        info.INFO_DisplayName = signature.DisplayName;
        info.INFO_EntryGUID = signature.EntryGUID;
        info.INFO_LaunchExe = signature.LaunchExe;
        info.INFO_GameID = signature.GameID;
        DateTime interactTimeEx = GS_GET_InteractTimeEx(PreviousLGL, info);
        // A default DateTime from GS_GET_InteractTimeEx means no earlier interaction was found, so
        // the scan time is used.
        signature.LastInteractTime = interactTimeEx != default(DateTime) ? interactTimeEx : CurrentDateTime;
        if (signature.LaunchExe != null && signature.LaunchExe != string.Empty)
          UpdateDefaultFolderExe(signature.LaunchExe, signature);
        // GS_GetCorrectExe may replace LaunchExe after UpdateDefaultFolderExe ran on the original
        // path; the settings lookup below uses the corrected path.
        string correctExe = GS_GetCorrectExe(signature);
        if (!string.IsNullOrEmpty(correctExe) && !string.IsNullOrEmpty(signature.LaunchExe) && signature.LaunchExe != correctExe)
        {
          GS_LogMessage("GS_Scanner", "Current exe: " + signature.LaunchExe + " | Suggested exe: " + correctExe, LogLevel.LOG_INFO);
          signature.LaunchExe = correctExe;
        }
        GameInfo gameInfo = new GameInfo();
        gameInfo.INFO_DisplayName = signature.DisplayName;
        gameInfo.INFO_EntryGUID = signature.EntryGUID;
        gameInfo.INFO_GameID = signature.GameID;
        gameInfo.INFO_LaunchExe = signature.LaunchExe;
        GameSettings gameSettings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
        // Existing settings are rebound to this entry's EntryGUID and saved; the overlay is forced
        // off only when the signature has it disabled, and an enabled overlay leaves the stored
        // choice alone.
        if (gameSettings != null)
        {
          gameSettings.INFO_EntryGUID = signature.EntryGUID;
          if (!signature.OverlayEnabled)
          {
            gameSettings.ATT_IsOverlayON = false;
            GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, gameSettings, false, userID);
          }
          GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ENTRY_GUID, gameSettings, false, userID);
          gameSettingsChanged = true;
          _LocalGameList.Add(signature);
        }
        else
        {
          // New settings turn the overlay on only when the signature enables it and its default is
          // not FALSE, so an unmatched shortcut, enabled but defaulting to FALSE, starts with it
          // off. Both branches add the entry to _LocalGameList, so a later shortcut with the same
          // path is skipped by the check above.
          GameSettings newGameSettings = new GameSettings();
          newGameSettings.ATT_IsHWBoostON = signature.HWBoostEnabled;
          newGameSettings.ATT_IsOverlayON = signature.OverlayEnabled;
          if (signature.OverlayEnabled && signature.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
            newGameSettings.ATT_IsOverlayON = false;
          newGameSettings.INFO_DisplayName = signature.DisplayName;
          newGameSettings.INFO_EntryGUID = signature.EntryGUID;
          newGameSettings.INFO_GameID = signature.GameID;
          newGameSettings.INFO_LaunchExe = signature.LaunchExe;
          GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newGameSettings, false, userID);
          gameSettingsChanged = true;
          _LocalGameList.Add(signature);
        }
        if (this.GS_GameFoundNotify != null)
        {
          GS_LogMessage("GS_Scanner", "Found Notification: " + signature.DisplayName, LogLevel.LOG_INFO);
          this.GS_GameFoundNotify(signature, EventArgs.Empty);
        }
      }
    }
  }

  /// <summary>
  /// Adds Steam library games not yet known and repairs known ones lacking a LaunchExe, in three
  /// passes over the same manifests. The first two passes fill the processor's app-info cache: a
  /// GetAppInfoData call with false for each unknown uncached id, then, after Close, a new
  /// Initialize and a call with true for ids still uncached, closed again. The third pass reads
  /// that cache to build or repair signatures. gameSettingsChanged reports written settings and
  /// saveUgl a repaired UGL entry; the processor is closed both when manifests exist and when none
  /// do.
  /// </summary>
  private void HandleScanSteamLibraryMetaData(
    string userID,
    GameSignatureList currentUGL,
    ISteamCmdProcessor steamCmdProcessor,
    string steamPath,
    List<GameSignature> PreviousLGL,
    System.DateTime CurrentDateTime,
    Dictionary<string, GameSignature> uglSteamDictionary,
    Dictionary<string, GameSignature> mglSteamDictionary,
    ref bool gameSettingsChanged,
    ref bool saveUgl)
  {
    List<Tuple<string, List<SteamAppManifest>>> steamAppInfo = this.GetSteamAppInfo(steamPath);
    // Only ids whose entry already has a LaunchExe count as known; an id whose entry lacks one
    // stays out so the third pass can reach its repair.
    HashSet<string> knownSteamIds = new HashSet<string>();
    foreach (GameSignature gameSignature in _LocalGameList)
    {
      if (!string.IsNullOrEmpty(gameSignature.DefaultSteamID) && !string.IsNullOrEmpty(gameSignature.LaunchExe))
        knownSteamIds.Add(gameSignature.DefaultSteamID);
    }
    if (currentUGL != null && currentUGL.SignatureList != null)
    {
      foreach (GameSignature signature in currentUGL.SignatureList)
      {
        if (!string.IsNullOrEmpty(signature.DefaultSteamID) && !string.IsNullOrEmpty(signature.LaunchExe))
          knownSteamIds.Add(signature.DefaultSteamID);
      }
    }
    if (steamAppInfo != null && steamAppInfo.Count > 0)
    {
      GS_LogMessage("GS_Scanner", string.Format("steamAppInfo count after GetSteamAppInfo is {0}", steamAppInfo.Count), LogLevel.LOG_INFO);
      foreach (Tuple<string, List<SteamAppManifest>> tuple in steamAppInfo)
      {
        foreach (SteamAppManifest appManifest in tuple.Item2)
        {
          // AppId and Name fall back to the UserConfig values; the install folder is the library
          // path in Item1 plus "common" plus the manifest's install directory, and a manifest is
          // used only when both values are set, that folder exists and the id is not known.
          string userConfigGameId = appManifest.UserConfig == null ? null : appManifest.UserConfig.GameId;
          string userConfigName = appManifest.UserConfig == null ? null : appManifest.UserConfig.Name;
          string key = string.IsNullOrEmpty(appManifest.AppId) ? userConfigGameId : appManifest.AppId;
          string name = string.IsNullOrEmpty(appManifest.Name) ? userConfigName : appManifest.Name;
          string installFolder = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          // Only ids missing from the processor's cache are fetched in this pass.
          if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(key) && Directory.Exists(installFolder) && !knownSteamIds.Contains(key) && steamCmdProcessor.GetAppInfo(key, true) == null)
            steamCmdProcessor.GetAppInfoData(key, false);
        }
      }
      // Closed before the retry pass so that Initialize below starts a new session.
      steamCmdProcessor.Close();
      List<string> appIds = new List<string>();
      foreach (Tuple<string, List<SteamAppManifest>> tuple in steamAppInfo)
      {
        foreach (SteamAppManifest appManifest in tuple.Item2)
        {
          string userConfigGameId = appManifest.UserConfig == null ? null : appManifest.UserConfig.GameId;
          string userConfigName = appManifest.UserConfig == null ? null : appManifest.UserConfig.Name;
          string key = string.IsNullOrEmpty(appManifest.AppId) ? userConfigGameId : appManifest.AppId;
          string name = string.IsNullOrEmpty(appManifest.Name) ? userConfigName : appManifest.Name;
          string installFolder = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(key) && Directory.Exists(installFolder) && !knownSteamIds.Contains(key))
          {
            // Ids still absent from the cache after the first fetch are gathered and fetched again
            // in one session; if none remain the processor is not reopened.
            if (steamCmdProcessor.GetAppInfo(key, true) == null)
              appIds.Add(key);
          }
        }
      }
      if (appIds.Count > 0)
      {
        steamCmdProcessor.Initialize(true);
        foreach (string appId in appIds)
          steamCmdProcessor.GetAppInfoData(appId, true);
        steamCmdProcessor.Close();
      }
      foreach (Tuple<string, List<SteamAppManifest>> tuple in steamAppInfo)
      {
        foreach (SteamAppManifest appManifest in tuple.Item2)
        {
          string userConfigGameId = appManifest.UserConfig == null ? null : appManifest.UserConfig.GameId;
          string userConfigName = appManifest.UserConfig == null ? null : appManifest.UserConfig.Name;
          string key = string.IsNullOrEmpty(appManifest.AppId) ? userConfigGameId : appManifest.AppId;
          string name = string.IsNullOrEmpty(appManifest.Name) ? userConfigName : appManifest.Name;
          string installFolder = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(key) && Directory.Exists(installFolder) && !knownSteamIds.Contains(key))
          {
            bool inLocalList = false;
            bool inUserGameList = false;
            GameSignature signatureToRepair = null;
            // The first local entry with this id decides: one with a LaunchExe means the game is
            // present and nothing is done, one without becomes the repair target. A signature
            // added earlier in this pass with this DefaultSteamID has a LaunchExe, so the same id
            // in a second library is skipped.
            if (_LocalGameList.Count > 0)
            {
              foreach (GameSignature localSignature in _LocalGameList)
              {
                if (key == localSignature.DefaultSteamID)
                {
                  inLocalList = true;
                  if (!string.IsNullOrEmpty(localSignature.LaunchExe))
                  {
                    inUserGameList = false;
                    break;
                  }
                  signatureToRepair = localSignature;
                  break;
                }
              }
            }
            bool repairUglEntry = false;
            // A UGL entry with the same store id counts as already present, so no new signature is
            // made for it. An entry that is present but has no LaunchExe is picked for repair, and
            // repairUglEntry marks that the UGL must be saved once the repair works.
            if (currentUGL != null && currentUGL.SignatureList != null && uglSteamDictionary.ContainsKey(key))
            {
              inUserGameList = true;
              if (string.IsNullOrEmpty(uglSteamDictionary[key].LaunchExe))
              {
                repairUglEntry = true;
                signatureToRepair = uglSteamDictionary[key];
                GS_LogMessage("GS_Scanner", string.Format("Steam Game in UGL needs LaunchExe fix: {0}", signatureToRepair.DisplayName), LogLevel.LOG_INFO);
              }
            }
            if (!inLocalList && !inUserGameList)
            {
              GameSignature previousSteamSignature = this.GetPreviousSteamSignature(PreviousLGL, key);
              GameSignature newSignature = new GameSignature();
              newSignature.EntryGUID = previousSteamSignature == null ? Guid.NewGuid() : previousSteamSignature.EntryGUID;
              newSignature.DefaultSteamID = key;
              newSignature.DetectingMethod = GameSignature.DetectMethod.STEAM_ID;
              newSignature.DisplayName = name;
              newSignature.LaunchUrl = "steam://rungameid/" + key;
              newSignature.MachineID = GS_MID;
              bool inMasterList = false;
              if (mglSteamDictionary.ContainsKey(key))
              {
                newSignature.CopySignature(mglSteamDictionary[key]);
                inMasterList = true;
              }
              else
              {
                newSignature.OverlayEnabled = true;
                newSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
              }
              // Set after CopySignature so the entry is marked as Steam-sourced whatever the
              // master entry carried.
              newSignature.Source = GameSignature.GameSource.STEAM;
              newSignature.SourceEx = GameSignature.GameSourceEx.STEAM;
              GameInfo info = new GameInfo();
              info.INFO_DisplayName = newSignature.DisplayName;
              info.INFO_EntryGUID = newSignature.EntryGUID;
              info.INFO_LaunchExe = newSignature.LaunchExe;
              info.INFO_GameID = newSignature.GameID;
              DateTime interactTimeEx = GS_GET_InteractTimeEx(PreviousLGL, info);
              newSignature.LastInteractTime = interactTimeEx != default(DateTime) ? interactTimeEx : CurrentDateTime;
              // With no cached app info the entry is dropped; a game is only added once its
              // Windows launch data yields an existing exe.
              SteamAppInfo appInfo = steamCmdProcessor.GetAppInfo(key, true);
              if (appInfo != null)
              {
                SteamAppInfoLaunchData launchData = appInfo.GetLaunchData("windows");
                if (launchData != null)
                {
                  try
                  {
                    // The launch data's executable is resolved under the install folder, and
                    // Uri.LocalPath with GetFullPath normalizes it, so "bin/game.exe" under
                    // "D:\Lib\common\Game" becomes "D:\Lib\common\Game\bin\game.exe"; if that
                    // throws, the combined path is used unchanged.
                    string launchExe = Path.Combine(installFolder, launchData.Executable);
                    if (!string.IsNullOrEmpty(launchExe))
                    {
                      try
                      {
                        launchExe = Path.GetFullPath(new Uri(launchExe).LocalPath);
                      }
                      catch (Exception ex)
                      {
                        GS_LogMessage("GS_Scanner", string.Format("Canonizing path failed so using it as is: {0} - {1}", launchExe, ex.Message), LogLevel.LOG_INFO);
                      }
                    }
                    if (File.Exists(launchExe))
                    {
                      GS_LogMessage("GS_Scanner", string.Format("Setting LaunchExe for Steam Game ({0}): {1}", newSignature.DisplayName, launchExe), LogLevel.LOG_INFO);
                      newSignature.LaunchExe = launchExe;
                      if (newSignature.LaunchExe != null && newSignature.LaunchExe != string.Empty)
                        UpdateDefaultFolderExe(newSignature.LaunchExe, newSignature);
                    }
                    else
                    {
                      GS_LogMessage("GS_Scanner", string.Format("LaunchExe for Steam Game does not exist ({0}): {1}", newSignature.DisplayName, launchExe), LogLevel.LOG_INFO);
                      // continue moves to the next manifest, so this signature is neither stored
                      // nor announced.
                      continue;
                    }
                  }
                  catch (Exception ex)
                  {
                    GS_LogMessage("GS_Scanner", string.Format("Exception extracting LaunchExe for Steam Game ({0}): {1}", newSignature.DisplayName, ex.Message), LogLevel.LOG_INFO);
                    continue;
                  }
                }
                else
                {
                  GS_LogMessage("GS_Scanner", string.Format("No Launch Data for Steam Game: {0}", newSignature.DisplayName), LogLevel.LOG_INFO);
                  continue;
                }
                GameInfo gameInfo = new GameInfo();
                gameInfo.INFO_DisplayName = newSignature.DisplayName;
                gameInfo.INFO_EntryGUID = newSignature.EntryGUID;
                gameInfo.INFO_GameID = newSignature.GameID;
                gameInfo.INFO_LaunchExe = newSignature.LaunchExe;
                // A DisplayIconPath brought in by CopySignature is kept if its file exists;
                // otherwise an icon is extracted from the exe and named by EntryGUID.
                GS_LogMessage("Scanner", "Checking path " + newSignature.DisplayIconPath + " for icon", LogLevel.LOG_INFO);
                if (string.IsNullOrEmpty(newSignature.DisplayIconPath) || !File.Exists(newSignature.DisplayIconPath))
                {
                  try
                  {
                    string iconPath = ExtractIconFromExe(newSignature.LaunchExe, newSignature.EntryGUID.ToString());
                    if (File.Exists(iconPath))
                      newSignature.DisplayIconPath = iconPath;
                    else
                      GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.LOG_INFO);
                  }
                  catch
                  {
                    GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.LOG_INFO);
                  }
                }
                GameSettings gameSettings = GS_SETTINGS_GetGameSettings(gameInfo, userID);
                if (gameSettings != null)
                {
                  // Existing settings keep their EntryGUID unless the entry came from the master
                  // list, in which case they are rebound to the new GUID and saved; otherwise the
                  // signature adopts the settings' GUID so the two stay in step.
                  if (inMasterList && newSignature.EntryGUID != gameSettings.INFO_EntryGUID)
                  {
                    gameSettings.INFO_EntryGUID = newSignature.EntryGUID;
                    GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings, false, userID);
                    gameSettingsChanged = true;
                  }
                  else
                    newSignature.EntryGUID = gameSettings.INFO_EntryGUID;
                }
                else
                {
                  // New settings take the overlay state from the master-list entry for this store
                  // id, forced off when its default is FALSE, and leave it off when there is no
                  // such entry; HW boost starts off.
                  GameSignature signatureInMgl = this.GS_GetSignatureInMGL(null, newSignature.DefaultSteamID);
                  GameSettings newGameSettings = new GameSettings();
                  bool overlayOn = false;
                  if (signatureInMgl != null)
                    overlayOn = signatureInMgl.OverlayEnabled;
                  newGameSettings.ATT_IsHWBoostON = false;
                  newGameSettings.ATT_IsOverlayON = overlayOn;
                  if (signatureInMgl != null && signatureInMgl.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                    newGameSettings.ATT_IsOverlayON = false;
                  newGameSettings.INFO_DisplayName = newSignature.DisplayName;
                  newGameSettings.INFO_EntryGUID = newSignature.EntryGUID;
                  newGameSettings.INFO_GameID = newSignature.GameID;
                  newGameSettings.INFO_LaunchExe = newSignature.LaunchExe;
                  GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, newGameSettings, false, userID);
                  gameSettingsChanged = true;
                }
                // Added whether settings existed or were just created.
                _LocalGameList.Add(newSignature);
                if (this.GS_GameFoundNotify != null)
                {
                  GS_LogMessage("GS_Scanner", "Found Notification (steam): " + newSignature.DisplayName, LogLevel.LOG_INFO);
                  this.GS_GameFoundNotify(newSignature, EventArgs.Empty);
                }
              }
            }
            else if (signatureToRepair != null)
            {
              // Repair path: the same launch-data resolution as above, but the target is the
              // existing local or UGL signature, updated in place; saveUgl is set only when that
              // target came from the UGL and the resolved exe exists.
              SteamAppInfo appInfo = steamCmdProcessor.GetAppInfo(key, true);
              if (appInfo != null)
              {
                SteamAppInfoLaunchData launchData = appInfo.GetLaunchData("windows");
                if (launchData != null)
                {
                  try
                  {
                    string launchExe = Path.Combine(installFolder, launchData.Executable);
                    if (!string.IsNullOrEmpty(launchExe))
                    {
                      try
                      {
                        launchExe = Path.GetFullPath(new Uri(launchExe).LocalPath);
                      }
                      catch (Exception ex)
                      {
                        GS_LogMessage("GS_Scanner", string.Format("Canonizing path failed so using it as is: {0} - {1}", launchExe, ex.Message), LogLevel.LOG_INFO);
                      }
                    }
                    if (File.Exists(launchExe))
                    {
                      if (repairUglEntry)
                        saveUgl = true;
                      GS_LogMessage("GS_Scanner", string.Format("Setting LaunchExe for Steam Game ({0}): {1}", signatureToRepair.DisplayName, launchExe), LogLevel.LOG_INFO);
                      signatureToRepair.LaunchExe = launchExe;
                      if (signatureToRepair.LaunchExe != null && signatureToRepair.LaunchExe != string.Empty)
                        UpdateDefaultFolderExe(signatureToRepair.LaunchExe, signatureToRepair);
                      GameSettings gameSettings = GS_SETTINGS_GetGameSettings(new GameInfo()
                      {
                        INFO_DisplayName = signatureToRepair.DisplayName,
                        INFO_EntryGUID = signatureToRepair.EntryGUID,
                        INFO_GameID = signatureToRepair.GameID,
                        INFO_LaunchExe = signatureToRepair.LaunchExe
                      }, userID);
                      if (gameSettings != null)
                      {
                        // The stored settings receive the repaired LaunchExe and are saved; when
                        // no settings exist, this is only logged and none are created.
                        gameSettings.INFO_LaunchExe = signatureToRepair.LaunchExe;
                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings, false, userID);
                        gameSettingsChanged = true;
                      }
                      else
                        GS_LogMessage("GS_Scanner", string.Format("Signature in UGL does not have a GameSettings: {0}", signatureToRepair.DisplayName), LogLevel.LOG_INFO);
                    }
                    else
                      GS_LogMessage("GS_Scanner", string.Format("LaunchExe for Steam Game does not exist ({0}): {1}", signatureToRepair.DisplayName, launchExe), LogLevel.LOG_INFO);
                  }
                  catch (Exception ex)
                  {
                    GS_LogMessage("GS_Scanner", string.Format("Exception extracting LaunchExe for Steam Game ({0}): {1}", signatureToRepair.DisplayName, ex.Message), LogLevel.LOG_INFO);
                  }
                }
                else
                  GS_LogMessage("GS_Scanner", string.Format("No Launch Data for Steam Game: {0}", signatureToRepair.DisplayName), LogLevel.LOG_INFO);
                // The icon step runs whenever app info exists, even if no LaunchExe was found
                // above; any exception from extraction is logged and ignored.
                GS_LogMessage("Scanner", "Checking path " + signatureToRepair.DisplayIconPath + " for icon", LogLevel.LOG_INFO);
                if (string.IsNullOrEmpty(signatureToRepair.DisplayIconPath) || !File.Exists(signatureToRepair.DisplayIconPath))
                {
                  try
                  {
                    string iconPath = ExtractIconFromExe(signatureToRepair.LaunchExe, signatureToRepair.EntryGUID.ToString());
                    if (File.Exists(iconPath))
                      signatureToRepair.DisplayIconPath = iconPath;
                    else
                      GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.LOG_INFO);
                  }
                  catch
                  {
                    GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.LOG_INFO);
                  }
                }
              }
            }
          }
        }
      }
    }
    else
    {
      // With no manifests nothing is fetched, but the processor is still closed.
      GS_LogMessage("GS_Scanner", "There is no SteamAppManifest!", LogLevel.LOG_INFO);
      steamCmdProcessor.Close();
    }
  }
}
}
