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
    List<SteamShortcut> steamShortcuts = this.GetSteamShortcuts(steamPath, (log4net.ILog) null);
    if (steamShortcuts == null)
      return;
    foreach (SteamShortcut steamShortcut in steamShortcuts)
    {
      // Duplicate check, case-insensitive on LaunchExe, against both lists. A shortcut already
      // present is never added again.
      bool flag1 = _LocalGameList.Any<GameSignature>((Func<GameSignature, bool>) (g => steamShortcut.ExePath.Equals(g.LaunchExe, StringComparison.CurrentCultureIgnoreCase)));
      bool flag2 = currentUGL != null && currentUGL.SignatureList.Any<GameSignature>((Func<GameSignature, bool>) (g => steamShortcut.ExePath.Equals(g.LaunchExe, StringComparison.CurrentCultureIgnoreCase)));
      if (!flag1 && !flag2)
      {
        GameSignature signature1 = new GameSignature();
        signature1.DisplayName = steamShortcut.Name;
        signature1.Source = GameSignature.GameSource.DIRECT;
        signature1.SourceEx = GameSignature.GameSourceEx.DIRECT;
        signature1.DetectingMethod = GameSignature.DetectMethod.STEAM_EXE;
        signature1.LaunchExe = steamShortcut.ExePath;
        GameSignature previousSignature = this.GetPreviousSignature(PreviousLGL, signature1.LaunchExe);
        signature1.EntryGUID = previousSignature == null ? Guid.NewGuid() : previousSignature.EntryGUID;
        // This works on a copy of the master list, so the loop below does not walk the shared list
        // itself.
        List<GameSignature> gameSignatureList = new List<GameSignature>(this.MasterGameList.Count);
        gameSignatureList.AddRange((IEnumerable<GameSignature>) this.MasterGameList);
        if (gameSignatureList != null)
        {
          string upper1 = Path.GetFileName(steamShortcut.ExePath).ToUpper();
          string upper2 = steamShortcut.ExePath.ToUpper();
          foreach (GameSignature gameSignature in gameSignatureList)
          {
            string defaultFolder6432 = GetDefaultFolder6432(gameSignature);
            string str1 = string.Empty;
            string[] strArray1 = (string[]) null;
            if (!string.IsNullOrEmpty(gameSignature.AlternativeExe))
              strArray1 = gameSignature.AlternativeExe.Split('|');
            string[] strArray2 = (string[]) null;
            if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
              GS_LogMessage("GS_Scanner", "gs.LaunchHelper = " + gameSignature.LaunchHelper, LogLevel.Info);
              char[] chArray = new char[1]{ '|' };
              string[] strArray3 = gameSignature.LaunchHelper.Split(chArray);
              // Helpers named in LaunchHelperExcludables are removed before matching, and both
              // lists use '|' as separator. The first helper that resolves and occurs in the
              // shortcut path wins.
              strArray2 = string.IsNullOrEmpty(gameSignature.LaunchHelperExcludables) ? strArray3 : ((IEnumerable<string>) strArray3).Except<string>((IEnumerable<string>) gameSignature.LaunchHelperExcludables.Split(chArray)).ToArray<string>();
            }
            string str2 = (string) null;
            if (strArray2 != null)
            {
              foreach (string str3 in strArray2)
              {
                str2 = str3;
                if (AdjustLaunchHelper(ref str2, steamShortcut.ExePath, true) && steamShortcut.ExePath.ToLower().Contains(str2.ToLower()))
                {
                  GS_LogMessage("GS_Scanner", "adjustedLaunchHelper = " + str2, LogLevel.Info);
                  break;
                }
              }
            }
            string[] components = GetComponents(GetDefaultFolderExe6432(gameSignature));
            string str4 = gameSignature.DefaultExe;
            // If the shortcut's file name differs from DefaultExe, an AlternativeExe with the same
            // name is used in its place. The first alternative that matches wins.
            if (string.IsNullOrEmpty(str4) || string.Compare(str4.ToUpper(), upper1, true) != 0)
            {
              if (strArray1 != null)
              {
                foreach (string str5 in strArray1)
                {
                  if (upper1 == str5.ToUpper())
                  {
                    str4 = str5;
                    GS_LogMessage("GS_Scanner", "exeName = " + str4, LogLevel.Info);
                    break;
                  }
                }
              }
            }
            string path2 = (string) null;
            foreach (string path1 in components)
            {
              if (!string.IsNullOrEmpty(path1))
              {
                try
                {
                  int startIndex = path1.IndexOf('*');
                  // A '*' in the folder is a wildcard that GetAdjustedFolderName resolves.
                  // Otherwise the directory part of the default exe path is used. A failure here
                  // only clears the candidate, so the next component is tried.
                  path2 = Path.Combine(startIndex != -1 ? GetAdjustedFolderName(path1) : Path.GetDirectoryName(path1), str4);
                }
                catch (Exception ex)
                {
                  path2 = (string) null;
                  GS_LogMessage("GS_Scanner", "Getting adjustDefaultFolderExe threw an exception - defaultFolderExe = " + path1 + "\nException = " + ex.Message, LogLevel.Info);
                }
              }
              if (!string.IsNullOrEmpty(path2))
              {
                str1 = GSUtilsObj.ExpandPath(path2);
                if (AdjustedPathContains(upper2, str1.ToUpper()))
                  break;
              }
            }
            bool flag3 = false;
            try
            {
              Path.GetDirectoryName(steamShortcut.ExePath);
            }
            catch (Exception ex)
            {
              GS_LogMessage("GS_Scanner", "Path.GetDirectoryName threw an exception - LaunchExe = " + steamShortcut.ExePath + "\nException = " + ex.Message, LogLevel.Info);
            }
            string input = string.Empty;
            if (!string.IsNullOrEmpty(defaultFolder6432))
            {
              input = GSUtilsObj.ExpandPath(defaultFolder6432);
              input = GetAdjustedVariablePath(input);
            }
            string str7 = (string) null;
            // DefaultExe, DefaultExe32 and DefaultExe64 are tried in turn under the expanded
            // default folder. An exact full-path match sets flag3 and skips the weaker tests
            // below.
            if (!string.IsNullOrEmpty(gameSignature.DefaultExe) && !string.IsNullOrEmpty(input))
            {
              str7 = Path.Combine(input, gameSignature.DefaultExe);
              if (upper2 == str7.ToUpper())
                flag3 = true;
            }
            if (!flag3 && !string.IsNullOrEmpty(gameSignature.DefaultExe32) && !string.IsNullOrEmpty(input))
            {
              str7 = Path.Combine(input, gameSignature.DefaultExe32);
              if (upper2 == str7.ToUpper())
                flag3 = true;
            }
            if (!flag3 && !string.IsNullOrEmpty(gameSignature.DefaultExe64) && !string.IsNullOrEmpty(input))
            {
              str7 = Path.Combine(input, gameSignature.DefaultExe64);
              if (upper2 == str7.ToUpper())
                flag3 = true;
            }
            // This keeps only the part from the first backslash on, which drops the drive. For
            // example "C:\Games\x.exe" becomes "\Games\x.exe", so a game installed on another
            // drive still matches by its relative path.
            int startIndex1 = str1.IndexOf("\\");
            if (startIndex1 != -1)
              str1 = str1.Remove(0, startIndex1);
            if (str4 != null && defaultFolder6432 != null && str4 != string.Empty && defaultFolder6432 != string.Empty)
            {
              string str8 = GSUtilsObj.ExpandPath(defaultFolder6432);
              string input1 = GetAdjustedVariablePath(str8);
              bool flag5 = flag3;
              // Matching tests are tried from strictest to loosest: the exact path, then the file
              // name together with the folder, then the folder with the Program Files variable
              // stripped, then the relative path, then the launch helper.
              if (!flag5)
                flag5 = Path.GetFileName(steamShortcut.ExePath).ToUpper() == str4.ToUpper() && upper2.Contains(input1.ToUpper()) && AdjustedPathContains(upper2, str1.ToUpper());
              if (!flag5)
              {
                // "%ProgramFiles%" is exactly 14 characters, so Remove(0, 14) strips the variable
                // and keeps the rest. For example "%ProgramFiles%\Game\" with "game.exe" becomes
                // "\Game\game.exe", which can match a shortcut under either the 32-bit or the
                // 64-bit Program Files folder.
                string str10 = !defaultFolder6432.StartsWith("%ProgramFiles%") ? string.Format("{0}{1}", (object) defaultFolder6432, (object) str4) : string.Format("{0}{1}", (object) defaultFolder6432.Remove(0, 14), (object) str4);
                string input2 = GetAdjustedVariablePath(str10);
                flag5 = upper2.Contains(input2.ToUpper());
              }
              // The first master-list signature that matches is taken, and the search stops
              // there.
              if (!flag5)
                flag5 = AdjustedPathContains(upper2, str1.ToUpper());
              if (!flag5 && !string.IsNullOrEmpty(str2))
                flag5 = upper2.ToLower().Contains(str2.ToLower());
              if (flag5)
              {
                GS_LogMessage("GS_Scanner", "Matched signature found in master list, assign render option", LogLevel.Info);
                signature1.CopySignature(gameSignature);
                if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
                {
                  GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper = " + gameSignature.LaunchHelper, LogLevel.Info);
                  char[] chArray = new char[1]{ '|' };
                  string[] strArray3 = gameSignature.LaunchHelper.Split(chArray);
                  string str11 = string.Empty;
                  // Helpers that exist as given are kept. Others are kept only if
                  // AdjustLaunchHelper can resolve them against the launch exe. The result is
                  // joined again with '|'.
                  foreach (string path in strArray3)
                  {
                    if (File.Exists(path))
                    {
                      if (str11 != string.Empty)
                        str11 += "|";
                      str11 += path;
                    }
                    else
                    {
                      string adjustedLaunchHelper = path;
                      if (AdjustLaunchHelper(ref adjustedLaunchHelper, signature1.LaunchExe, true))
                      {
                        if (str11 != string.Empty)
                          str11 += "|";
                        str11 += adjustedLaunchHelper;
                      }
                    }
                  }
                  signature1.LaunchHelper = str11;
                }
                else
                  GS_LogMessage("GS_Scanner", " set LaunchHelper, signature.LaunchHelper is empty", LogLevel.Info);
                if (gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM && gameSignature.DefaultSteamID != null)
                {
                  signature1.LaunchUrl = "steam://rungameid/" + gameSignature.DefaultSteamID;
                  GS_LogMessage("GS_Scanner", "signature.LaunchUrl = " + signature1.LaunchUrl, LogLevel.Info);
                }
                else
                  signature1.LaunchUrl = gameSignature.LaunchUrl;
                break;
              }
              else
              {
                signature1.OverlayEnabled = true;
                signature1.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
              }
            }
          }
        }
        try
        {
          // The icon file is named by the EntryGUID. A failed or missing icon is logged and leaves
          // DisplayIconPath unset; it does not stop the entry from being added.
          string path = ExtractIconFromExe(signature1.LaunchExe, signature1.EntryGUID.ToString());
          if (File.Exists(path))
          {
            signature1.DisplayIconPath = path;
          }
          else
          {
            GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.Info);
          }
        }
        catch
        {
          GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.Info);
        }
        signature1.MachineID = GS_MID;
        GameInfo info = new GameInfo();
        info.INFO_DisplayName = signature1.DisplayName;
        info.INFO_EntryGUID = signature1.EntryGUID;
        info.INFO_LaunchExe = signature1.LaunchExe;
        info.INFO_GameID = signature1.GameID;
        // A default DateTime means no earlier interaction was found, and in that case the time of
        // this scan is used.
        DateTime time = new DateTime();
        DateTime interactTimeEx = GS_GET_InteractTimeEx(PreviousLGL, info);
        signature1.LastInteractTime = !(interactTimeEx == time) ? interactTimeEx : CurrentDateTime;
        if (signature1.LaunchExe != null && signature1.LaunchExe != string.Empty)
          UpdateDefaultFolderExe(signature1.LaunchExe, signature1);
        // GS_GetCorrectExe may swap LaunchExe. The settings lookup below then uses the corrected
        // exe.
        string correctExe = GS_GetCorrectExe(signature1);
        if (!string.IsNullOrEmpty(correctExe) && !string.IsNullOrEmpty(signature1.LaunchExe) && signature1.LaunchExe != correctExe)
        {
          GS_LogMessage("GS_Scanner", "Current exe: " + signature1.LaunchExe + " | Suggested exe: " + correctExe, LogLevel.Info);
          signature1.LaunchExe = correctExe;
        }
        GameInfo gameInfo = new GameInfo();
        gameInfo.INFO_DisplayName = signature1.DisplayName;
        gameInfo.INFO_EntryGUID = signature1.EntryGUID;
        gameInfo.INFO_GameID = signature1.GameID;
        gameInfo.INFO_LaunchExe = signature1.LaunchExe;
        GameSettings gameSettings2 = GS_SETTINGS_GetGameSettings(gameInfo, userID);
        // Existing settings are re-keyed to this EntryGUID. A signature without the overlay also
        // forces the stored overlay state off.
        if (gameSettings2 != null)
        {
          gameSettings2.INFO_EntryGUID = signature1.EntryGUID;
          if (!signature1.OverlayEnabled)
          {
            gameSettings2.ATT_IsOverlayON = false;
            GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, gameSettings2, false, userID);
          }
          GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ENTRY_GUID, gameSettings2, false, userID);
          gameSettingsChanged = true;
          _LocalGameList.Add(signature1);
        }
        else
        {
          GameSettings gameSettings3 = new GameSettings();
          gameSettings3.ATT_IsHWBoostON = signature1.HWBoostEnabled;
          gameSettings3.ATT_IsOverlayON = signature1.OverlayEnabled;
          // An enabled overlay whose default is FALSE starts off in new settings.
          if (signature1.OverlayEnabled && signature1.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
            gameSettings3.ATT_IsOverlayON = false;
          gameSettings3.INFO_DisplayName = signature1.DisplayName;
          gameSettings3.INFO_EntryGUID = signature1.EntryGUID;
          gameSettings3.INFO_GameID = signature1.GameID;
          gameSettings3.INFO_LaunchExe = signature1.LaunchExe;
          GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings3, false, userID);
          gameSettingsChanged = true;
          _LocalGameList.Add(signature1);
        }
        // Listeners are told after the entry is in _LocalGameList. Nobody is told about shortcuts
        // that were already known.
        if (this.GS_GameFoundNotify != null)
        {
          GS_LogMessage("GS_Scanner", "Found Notification: " + signature1.DisplayName, LogLevel.Info);
          this.GS_GameFoundNotify((object) signature1, EventArgs.Empty);
        }
      }
    }
  }

  /// <summary>
  /// This adds installed store apps from the library manifests and repairs known entries that lack
  /// LaunchExe. It uses three passes over the same manifests: a quick info fetch, a forced fetch
  /// for what is still missing, then building or repairing the signatures.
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
    HashSet<string> stringSet = new HashSet<string>();
    // This collects store ids that already have a launch exe, from the local list and from the
    // UGL. Apps in this set are skipped in all three passes. Entries without an exe stay out of
    // the set, so the code below can still repair them.
    foreach (GameSignature gameSignature in _LocalGameList)
    {
      if (!string.IsNullOrEmpty(gameSignature.DefaultSteamID) && !string.IsNullOrEmpty(gameSignature.LaunchExe))
        stringSet.Add(gameSignature.DefaultSteamID);
    }
    if (currentUGL != null && currentUGL.SignatureList != null)
    {
      foreach (GameSignature signature in currentUGL.SignatureList)
      {
        if (!string.IsNullOrEmpty(signature.DefaultSteamID) && !string.IsNullOrEmpty(signature.LaunchExe))
          stringSet.Add(signature.DefaultSteamID);
      }
    }
    if (steamAppInfo != null && steamAppInfo.Count > 0)
    {
      GS_LogMessage("GS_Scanner", string.Format("steamAppInfo count after GetSteamAppInfo is {0}", (object) steamAppInfo.Count), LogLevel.Info);
      foreach (Tuple<string, List<SteamAppManifest>> tuple in steamAppInfo)
      {
        foreach (SteamAppManifest appManifest in tuple.Item2)
        {
          string str1 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.GameId;
          string str2 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.Name;
          // The manifest's own AppId and Name win. The user config values are used only when those
          // are empty. All three passes must derive the key, the name and the install path the
          // same way, or the passes would disagree on which apps count.
          string key = string.IsNullOrEmpty(appManifest.AppId) ? str1 : appManifest.AppId;
          string str3 = string.IsNullOrEmpty(appManifest.Name) ? str2 : appManifest.Name;
          // The install folder is "<library>\common\<InstallDirectory>". An app whose folder is
          // gone is skipped, even when its manifest is still present.
          string path = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          // First pass: for each installed app that is not yet known and has no cached app info,
          // ask the processor for its data without forcing. Close() below ends this session before
          // the second pass.
          if (!string.IsNullOrEmpty(str3) && !string.IsNullOrEmpty(key) && Directory.Exists(path) && !stringSet.Contains(key) && steamCmdProcessor.GetAppInfo(key, true) == null)
            steamCmdProcessor.GetAppInfoData(key, false);
        }
      }
      steamCmdProcessor.Close();
      List<string> appIds = new List<string>();
      foreach (Tuple<string, List<SteamAppManifest>> tuple in steamAppInfo)
      {
        foreach (SteamAppManifest appManifest in tuple.Item2)
        {
          string str1 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.GameId;
          string str2 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.Name;
          string key = string.IsNullOrEmpty(appManifest.AppId) ? str1 : appManifest.AppId;
          string str3 = string.IsNullOrEmpty(appManifest.Name) ? str2 : appManifest.Name;
          string path = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          if (!string.IsNullOrEmpty(str3) && !string.IsNullOrEmpty(key) && Directory.Exists(path) && !stringSet.Contains(key))
          {
            // Second pass: any app still without cached info after the first pass is gathered
            // here. Only then is a forced session opened, so that session starts only when there
            // is something left to fetch.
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
          string str1 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.GameId;
          string str2 = appManifest.UserConfig == null ? (string) null : appManifest.UserConfig.Name;
          string key = string.IsNullOrEmpty(appManifest.AppId) ? str1 : appManifest.AppId;
          string str3 = string.IsNullOrEmpty(appManifest.Name) ? str2 : appManifest.Name;
          string path = Path.Combine(tuple.Item1, "common", appManifest.InstallDirectory);
          if (!string.IsNullOrEmpty(str3) && !string.IsNullOrEmpty(key) && Directory.Exists(path) && !stringSet.Contains(key))
          {
            bool flag1 = false;
            bool flag2 = false;
            GameSignature gameSignature1 = (GameSignature) null;
            if (_LocalGameList.Count > 0)
            {
              foreach (GameSignature gameSignature2 in _LocalGameList)
              {
                if (key == gameSignature2.DefaultSteamID)
                {
                  flag1 = true;
                  if (!string.IsNullOrEmpty(gameSignature2.LaunchExe))
                  {
                    flag2 = false;
                    break;
                  }
                  gameSignature1 = gameSignature2;
                  break;
                }
              }
            }
            bool flag3 = false;
            // A UGL entry with the same store id counts as already present, so no new signature is
            // made for it. An entry that is present but has no LaunchExe is picked for repair, and
            // flag3 marks that the UGL must be saved once the repair works.
            if (currentUGL != null && currentUGL.SignatureList != null && uglSteamDictionary.ContainsKey(key))
            {
              flag2 = true;
              if (string.IsNullOrEmpty(uglSteamDictionary[key].LaunchExe))
              {
                flag3 = true;
                gameSignature1 = uglSteamDictionary[key];
                GS_LogMessage("GS_Scanner", string.Format("Steam Game in UGL needs LaunchExe fix: {0}", (object) gameSignature1.DisplayName), LogLevel.Info);
              }
            }
            // A new signature is built only when the store id is in neither the local list nor the
            // UGL. Otherwise an entry that lacks its exe is repaired in the else branch.
            if (!flag1 && !flag2)
            {
              GameSignature previousSteamSignature = this.GetPreviousSteamSignature(PreviousLGL, key);
              GameSignature gameSignature2 = new GameSignature();
              // The EntryGUID is reused from the previous list, so that per-user settings keyed by
              // the GUID stay attached across scans.
              gameSignature2.EntryGUID = previousSteamSignature == null ? Guid.NewGuid() : previousSteamSignature.EntryGUID;
              gameSignature2.DefaultSteamID = key;
              gameSignature2.DetectingMethod = GameSignature.DetectMethod.STEAM_ID;
              gameSignature2.DisplayName = str3;
              gameSignature2.LaunchUrl = "steam://rungameid/" + key;
              gameSignature2.MachineID = GS_MID;
              bool flag4 = false;
              // A master-list entry copies in its known settings. An app that is not in the master
              // list gets the overlay enabled but switched off by default.
              if (mglSteamDictionary.ContainsKey(key))
              {
                GameSignature gameSignature3 = mglSteamDictionary[key];
                gameSignature2.CopySignature(gameSignature3);
                flag4 = true;
              }
              else
              {
                gameSignature2.OverlayEnabled = true;
                gameSignature2.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
              }
              gameSignature2.Source = GameSignature.GameSource.STEAM;
              gameSignature2.SourceEx = GameSignature.GameSourceEx.STEAM;
              GameInfo info = new GameInfo();
              info.INFO_DisplayName = gameSignature2.DisplayName;
              info.INFO_EntryGUID = gameSignature2.EntryGUID;
              info.INFO_LaunchExe = gameSignature2.LaunchExe;
              info.INFO_GameID = gameSignature2.GameID;
              DateTime time = new DateTime();
              DateTime interactTimeEx = GS_GET_InteractTimeEx(PreviousLGL, info);
              gameSignature2.LastInteractTime = !(interactTimeEx == time) ? interactTimeEx : CurrentDateTime;
              SteamAppInfo appInfo1 = steamCmdProcessor.GetAppInfo(key, true);
              if (appInfo1 != null)
              {
                SteamAppInfoLaunchData launchData = appInfo1.GetLaunchData("windows", (string) null);
                if (launchData != null)
                {
                  try
                  {
                    string path1 = Path.Combine(path, launchData.Executable);
                    if (!string.IsNullOrEmpty(path1))
                    {
                      try
                      {
                        // Going through Uri and GetFullPath resolves "..", "." and forward slashes
                        // in the executable path from the launch data. If that fails, the raw
                        // combined path is kept.
                        string fullPath = Path.GetFullPath(new Uri(path1).LocalPath);
                        path1 = fullPath;
                      }
                      catch (Exception ex)
                      {
                        GS_LogMessage("GS_Scanner", string.Format("Canonizing path failed so using it as is: {0} - {1}", (object) path1, (object) ex.Message), LogLevel.Info);
                      }
                    }
                    if (File.Exists(path1))
                    {
                      GS_LogMessage("GS_Scanner", string.Format("Setting LaunchExe for Steam Game ({0}): {1}", (object) gameSignature2.DisplayName, (object) path1), LogLevel.Info);
                      gameSignature2.LaunchExe = path1;
                      if (gameSignature2.LaunchExe != null && gameSignature2.LaunchExe != string.Empty)
                        UpdateDefaultFolderExe(gameSignature2.LaunchExe, gameSignature2);
                    }
                    else
                    {
                      GS_LogMessage("GS_Scanner", string.Format("LaunchExe for Steam Game does not exist ({0}): {1}", (object) gameSignature2.DisplayName, (object) path1), LogLevel.Info);
                      // "continue" moves on to the next manifest. An app is added only when its
                      // launch exe exists on disk.
                      continue;
                    }
                  }
                  catch (Exception ex)
                  {
                    GS_LogMessage("GS_Scanner", string.Format("Exception extracting LaunchExe for Steam Game ({0}): {1}", (object) gameSignature2.DisplayName, (object) ex.Message), LogLevel.Info);
                    continue;
                  }
                }
                else
                {
                  GS_LogMessage("GS_Scanner", string.Format("No Launch Data for Steam Game: {0}", (object) gameSignature2.DisplayName), LogLevel.Info);
                  continue;
                }
                GameInfo gameInfo = new GameInfo();
                gameInfo.INFO_DisplayName = gameSignature2.DisplayName;
                gameInfo.INFO_EntryGUID = gameSignature2.EntryGUID;
                gameInfo.INFO_GameID = gameSignature2.GameID;
                gameInfo.INFO_LaunchExe = gameSignature2.LaunchExe;
                GS_LogMessage("Scanner", "Checking path " + gameSignature2.DisplayIconPath + " for icon", LogLevel.Info);
                if (string.IsNullOrEmpty(gameSignature2.DisplayIconPath) || !File.Exists(gameSignature2.DisplayIconPath))
                {
                  try
                  {
                    string iconPath = ExtractIconFromExe(gameSignature2.LaunchExe, gameSignature2.EntryGUID.ToString());
                    if (File.Exists(iconPath))
                      gameSignature2.DisplayIconPath = iconPath;
                    else
                      GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.Info);
                  }
                  catch
                  {
                    GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.Info);
                  }
                }
                GameSettings gameSettings2 = GS_SETTINGS_GetGameSettings(gameInfo, userID);
                if (gameSettings2 != null)
                {
                  // When the settings were found under another GUID and the master list matched,
                  // the settings are moved to the new GUID. Otherwise the signature takes the GUID
                  // that is stored in the settings, so both keep one GUID.
                  if (flag4 && gameSignature2.EntryGUID != gameSettings2.INFO_EntryGUID)
                  {
                    gameSettings2.INFO_EntryGUID = gameSignature2.EntryGUID;
                    GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings2, false, userID);
                    gameSettingsChanged = true;
                  }
                  else
                    gameSignature2.EntryGUID = gameSettings2.INFO_EntryGUID;
                }
                else
                {
                  GameSignature osbInMgl = this.GS_GetSignatureInMGL((string) null, gameSignature2.DefaultSteamID);
                  GameSettings gameSettings3 = new GameSettings();
                  bool flag5 = false;
                  if (osbInMgl != null)
                    flag5 = osbInMgl.OverlayEnabled;
                  // New settings for a store game never turn on hardware boost. The overlay
                  // follows the master-list entry, but OverlayDefault FALSE forces it off.
                  gameSettings3.ATT_IsHWBoostON = false;
                  gameSettings3.ATT_IsOverlayON = flag5;
                  if (osbInMgl != null && osbInMgl.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                    gameSettings3.ATT_IsOverlayON = false;
                  gameSettings3.INFO_DisplayName = gameSignature2.DisplayName;
                  gameSettings3.INFO_EntryGUID = gameSignature2.EntryGUID;
                  gameSettings3.INFO_GameID = gameSignature2.GameID;
                  gameSettings3.INFO_LaunchExe = gameSignature2.LaunchExe;
                  GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings3, false, userID);
                  gameSettingsChanged = true;
                }
                // The new signature is added before listeners are told, so a handler sees it
                // already in _LocalGameList.
                _LocalGameList.Add(gameSignature2);
                if (this.GS_GameFoundNotify != null)
                {
                  GS_LogMessage("GS_Scanner", "Found Notification (steam): " + gameSignature2.DisplayName, LogLevel.Info);
                  this.GS_GameFoundNotify((object) gameSignature2, EventArgs.Empty);
                }
              }
            }
            else if (gameSignature1 != null)
            {
              SteamAppInfo appInfo = steamCmdProcessor.GetAppInfo(key, true);
              if (appInfo != null)
              {
                SteamAppInfoLaunchData launchData = appInfo.GetLaunchData("windows", (string) null);
                if (launchData != null)
                {
                  try
                  {
                    string path1 = Path.Combine(path, launchData.Executable);
                    if (!string.IsNullOrEmpty(path1))
                    {
                      try
                      {
                        string fullPath = Path.GetFullPath(new Uri(path1).LocalPath);
                        path1 = fullPath;
                      }
                      catch (Exception ex)
                      {
                        GS_LogMessage("GS_Scanner", string.Format("Canonizing path failed so using it as is: {0} - {1}", (object) path1, (object) ex.Message), LogLevel.Info);
                      }
                    }
                    if (File.Exists(path1))
                    {
                      // saveUgl is raised only for an entry taken from the UGL whose repaired exe
                      // was found. A repair of an entry that is only in the local list sets just
                      // gameSettingsChanged.
                      if (flag3)
                        saveUgl = true;
                      GS_LogMessage("GS_Scanner", string.Format("Setting LaunchExe for Steam Game ({0}): {1}", (object) gameSignature1.DisplayName, (object) path1), LogLevel.Info);
                      gameSignature1.LaunchExe = path1;
                      if (gameSignature1.LaunchExe != null && gameSignature1.LaunchExe != string.Empty)
                        UpdateDefaultFolderExe(gameSignature1.LaunchExe, gameSignature1);
                      GameSettings gameSettings2 = GS_SETTINGS_GetGameSettings(new GameInfo()
                      {
                        INFO_DisplayName = gameSignature1.DisplayName,
                        INFO_EntryGUID = gameSignature1.EntryGUID,
                        INFO_GameID = gameSignature1.GameID,
                        INFO_LaunchExe = gameSignature1.LaunchExe
                      }, userID);
                      if (gameSettings2 != null)
                      {
                        gameSettings2.INFO_LaunchExe = gameSignature1.LaunchExe;
                        GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, gameSettings2, false, userID);
                        gameSettingsChanged = true;
                      }
                      else
                        GS_LogMessage("GS_Scanner", string.Format("Signature in UGL does not have a GameSettings: {0}", (object) gameSignature1.DisplayName), LogLevel.Info);
                    }
                    else
                      GS_LogMessage("GS_Scanner", string.Format("LaunchExe for Steam Game does not exist ({0}): {1}", (object) gameSignature1.DisplayName, (object) path1), LogLevel.Info);
                  }
                  catch (Exception ex)
                  {
                    GS_LogMessage("GS_Scanner", string.Format("Exception extracting LaunchExe for Steam Game ({0}): {1}", (object) gameSignature1.DisplayName, (object) ex.Message), LogLevel.Info);
                  }
                }
                else
                  GS_LogMessage("GS_Scanner", string.Format("No Launch Data for Steam Game: {0}", (object) gameSignature1.DisplayName), LogLevel.Info);
                GS_LogMessage("Scanner", "Checking path " + gameSignature1.DisplayIconPath + " for icon", LogLevel.Info);
                if (string.IsNullOrEmpty(gameSignature1.DisplayIconPath) || !File.Exists(gameSignature1.DisplayIconPath))
                {
                  try
                  {
                    string iconPath = ExtractIconFromExe(gameSignature1.LaunchExe, gameSignature1.EntryGUID.ToString());
                    if (File.Exists(iconPath))
                      gameSignature1.DisplayIconPath = iconPath;
                    else
                      GS_LogMessage("GS_Scanner", "No Icon is created", LogLevel.Info);
                  }
                  catch
                  {
                    GS_LogMessage("GS_Scanner", "Icon extract failed", LogLevel.Info);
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
      GS_LogMessage("GS_Scanner", "There is no SteamAppManifest!", LogLevel.Info);
      // The processor is closed on both paths, so no session stays open when no manifests were
      // found.
      steamCmdProcessor.Close();
    }
  }
}
}
