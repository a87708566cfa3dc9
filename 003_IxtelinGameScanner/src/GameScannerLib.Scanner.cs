/*
 * Runs a full game scan and rebuilds the local game list. It loads the per-user game list and the
 * previous local game list, then reads Steam, GameUX and Origin entries from the registry. It
 * loads the master game list under storageLock, falling back to a backup copy when needed, and
 * tests each master signature with a fixed chain of detectors. It then hands the shared lists to
 * further handlers (GameUX, Steam registry, Steam shortcuts, Steam library metadata, Battle.net),
 * saves the local list and notifies listeners. The object-typed GS_Scanner wraps the string one so
 * finish events fire even when the scan fails, and _Scanning_In_Progress marks a scan that is
 * still running. GS_DisableUpdate stops the update-checking thread, and GS_GetLocalGameList reads
 * the saved per-machine local list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Management;

using System.Linq;
using System.Linq.Expressions;

using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Security;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Ixtelin.Storage;
using Newtonsoft.Json;

namespace Ixtelin.GameScanner
{
    public partial class GameScannerLib
    {
        // ****************************************************************
        // FUNCTION:    GameScannerErrorCode GS_DisableUpdate()
        // ARGUMENTS:  NONE
        // RETURN:     GameScannerErrorCode
        // SERVICE:    Disable monitoring the file "MasterGameList_IxtelinInc.xml"
        //             for changes
        //             It also signals the thread to exit the wait and waits
        //             for the thread to finish.
        // ****************************************************************

        public GameScannerErrorCode GS_DisableUpdate()
        {
            // Only an enabled checker can be disabled: a second call finds the flag false and
            // returns GS_FAILED, while a real shutdown returns GS_UPDATE_DISABLED rather than a
            // success code.
            if (this._UpdateChecking_Is_Enabled)
            {
                // The flag is cleared before the join, so a caller that checks it from now on sees
                // updates as disabled even while the thread is still finishing.
                this._UpdateChecking_Is_Enabled = false;
                if (this._UpdateCheckingThread.IsAlive)
                {
                    // Join blocks the caller until the update thread has ended, so this method
                    // returns only after that thread has stopped; if the thread has already
                    // exited, the join is skipped.
                    this._UpdateCheckingThread.Join();
                }

                GS_LogMessage("GS_DisableUpdate", "GS_DisableUpdate - GS_SUCCESS", LogLevel.LOG_INFO);
                return GameScannerErrorCode.GS_UPDATE_DISABLED;
            }
            else
            {
                GS_LogMessage("GS_DisableUpdate", "GS_DisableUpdate - Already disabled", LogLevel.LOG_INFO);
            }
            return GameScannerErrorCode.GS_FAILED;
        }

        // ****************************************************************
        // FUNCTION:    List<GameSignature> GS_GetLocalGameList()
        // ARGUMENTS:   NONE
        // RETURN:      List<GameSignature>
        // SERVICE:     retrieve LocalGameList from XML
        // ****************************************************************

        public List<GameSignature> GS_GetLocalGameList()
        {
            // The file name is per machine: GS_MID is appended to the fixed prefix, so each
            // machine ID reads its own local list.
            string fileName = "LocalGameList_" + GS_MID;
            GameSignatureList lgl = null;
            // storageLock serialises this read with the other storage reads and writes in this
            // class, such as the master-list loads in the scanner.
            lock (storageLock)
            {
                lgl = GameSignatureList.Load(fileName, localGameListSpec);
            }
            if (lgl != null)
            {
                return lgl.SignatureList;
            }
            else
            {
                // A failed or missing load gives null, not an empty list, so callers must check
                // for null before using the result.
                return null;
            }
        }



        // ********************************************************************
        // FUNCTION:    void GS_Scanner(User)
        // ARGUMENTS:
        //      volatile void * userID
        //      ==> if user = arbitrary global var , the scanner will always scan to all users
        //      ==> if user = null, the scanner will only scan to users which currently login in Windows OS
        // RETURN:      err_code
        // DISCRIPTION: This is the core scanning function.
        // ********************************************************************

        void GS_Scanner(Object userID = null)
        {
            bool scanCompleted = false;
            try
            {

                // The method name comes from reflection and is used only as the log tag.
                string methodname = MethodInfo.GetCurrentMethod().Name;
                // A null user ID is logged as an empty string, which means a scan of the currently
                // logged-in users.
                GS_LogMessage(methodname, String.Format("User id = {0}", userID != null ? userID : String.Empty));
                // userID is cast straight to string, so a non-string argument throws
                // InvalidCastException; the catch below then records the scan as not completed.
                scanCompleted = GS_Scanner(userID != null ? (string)userID : null);
            }
            catch (Exception exception)
            {
                // Any exception from the scan counts as an incomplete scan, but it is only logged,
                // so callers learn of the failure through the finish events alone.
                scanCompleted = false;
                _logger.Error(exception, "Exception performing scan");
            }
            finally
            {
                
                // The finally block runs after success, after an early false return and after an
                // exception, so listeners always hear that the scan ended. The extended event
                // carries the completion flag; the plain one carries only the list.
                if (GS_ScanFinishNotifyEx != null)
                {
                    ScannedGameSignatureList returnObj = new ScannedGameSignatureList();
                    returnObj.ScanCompleted = scanCompleted;
                    // The list sent to listeners is the live _LocalGameList, not a copy. After an
                    // early exit it may be empty, because the scan clears it before loading the
                    // master list.
                    returnObj.GameSignatureList = _LocalGameList;
                    GS_LogMessage("GS_Scanner", String.Format("Sending GS_ScanFinishNotifyEx event. ScanComplete={0} with {1} games", scanCompleted, _LocalGameList == null ? 0 : _LocalGameList.Count));
                    GS_ScanFinishNotifyEx(returnObj, EventArgs.Empty);
                }
                if (GS_ScanFinishNotify != null)
                {
                    GS_LogMessage("GS_Scanner", String.Format("Sending GS_ScanFinishNotify event with {0} games", _LocalGameList == null ? 0 : _LocalGameList.Count));
                    GS_ScanFinishNotify(_LocalGameList, EventArgs.Empty);
                }
                // The in-progress flag is cleared only after both events have been raised, so a
                // handler that checks it during the event still sees a scan running.
                _Scanning_In_Progress = false;
                GS_LogMessage("GS_Scanner", String.Format("after sending scan finish event and set _Scanning_In_Progress = false"));
            }

        }

        // ********************************************************************
        // FUNCTION:    void GS_Scanner(string userID)
        // ARGUMENTS: user ID NULL ==> scan to user who are currently login in Windows OS
        // RETURN:      NONE
        // DISCRIPTION: This is the core scanning function.
        // ********************************************************************
        bool GS_Scanner(string userID, Object scanType=null)
        {
            // Returns true when every stage ran and false when no usable master list could be
            // loaded. The flag set below is cleared here on those false paths and otherwise by the
            // object-typed wrapper.
            GS_LogMessage("GS_Scanner", String.Format("Scanner Starts..., userID = {0}.", userID != null ? userID : String.Empty));
            // set the flag that GS is start scanning
            _Scanning_In_Progress = true;

            bool gameFound = false;
            string gameEXE = string.Empty;

            // isUGLUpdated is passed by ref through every handler and set whenever per-game
            // settings are written; the saving of the user list at the end depends on
            // isMetaDataUpdated instead.
            bool isUGLUpdated = false;

            // Snapshot of the previous scan's local list. It is kept so that each game found again
            // can keep its earlier last-interact time.
            List<GameSignature> knownGameList = new List<GameSignature>();

            // user game list - only obtain signatures for new games
            GameSignatureList currentUGL = GetPerUserGameList(userID);

            // Lookups built from the user game list: by entry GUID, and by default Steam ID where
            // one is set. When two entries share a key, the later one wins.
            Dictionary<Guid, GameSignature> uglGameSignatures = new Dictionary<Guid, GameSignature>();
            Dictionary<string, GameSignature> steamIdGameSignaturesInUGL = new Dictionary<string, GameSignature>();
#region li
            // Filled during the master-list loop with every master signature that has a Steam ID,
            // including ones skipped later as already in the user list, and then handed to the
            // Steam handlers.
            Dictionary<string, GameSignature> steamIdGameSignaturesInUGLAndMgl = new Dictionary<string, GameSignature>();
            if (currentUGL != null && currentUGL.SignatureList != null)
            {
                foreach (GameSignature uglSig in currentUGL.SignatureList)
                {
                    uglGameSignatures[uglSig.EntryGUID] = uglSig;
                    if (!String.IsNullOrEmpty(uglSig.DefaultSteamID))
                    {
                        steamIdGameSignaturesInUGL[uglSig.DefaultSteamID] = uglSig;
                    }
                }
            }
#endregion

            // Captured once, so every newly found game in this scan gets the same default
            // last-interact time.
            DateTime dateTimeNow = DateTime.Now;

            // The previous local list is copied into knownGameList and then cleared, so the local
            // list is rebuilt only from games detected in this scan.
            GS_LoadLocalGameList("LocalGameList");
            foreach (GameSignature gSig in _LocalGameList)
            {
                knownGameList.Add(gSig);
            }
            _LocalGameList.Clear();


            #region get Steam install path

            // RISK:  An attacker may possibly spoof these steam reg entries to confuse the scanner.
            // Getting Steam InstallPath 
            #region
            string steamRegKeyInstallPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", @"InstallPath", "Value_Not_Found");        //Win 7
            // Registry.GetValue returns null when the key is absent and the given default when
            // only the value is absent, so both cases are checked below. The machine-wide
            // InstallPath is preferred over the per-user SteamPath.
            string steamRegKeyInstallPath1 = (string)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", @"SteamPath", "Value_Not_Found");           //Win 8
            // Stays empty when neither registry value is usable, and Directory.Exists then fails
            // for it below.
            string steamPath = string.Empty;
            if ((steamRegKeyInstallPath != "Value_Not_Found") && (steamRegKeyInstallPath != null))
            {
                steamPath = steamRegKeyInstallPath;
            }
            else if ((steamRegKeyInstallPath1 != "Value_Not_Found") && (steamRegKeyInstallPath1 != null))
            {
                steamPath = steamRegKeyInstallPath1;
            }
            GS_LogMessage("GS_Scanner", "Steam Path = " + steamPath);
            #endregion  // Getting Steam InstallPath

            // True only when the Steam folder exists. Later GameUX checks use it to tell Steam
            // games apart; without this guard an empty steamPath would match every path, since
            // IndexOf of an empty string returns 0.
            bool steamCMDProcessor_Good = false;

            // RISK: An attacker may possibly trick the scanner with a fake Steam using the scanned steam install path.
            // check if steamPath exists
            #region
            ISteamCmdProcessor steamCmdProcessor = new SteamCmdProcessor(new SteamDataToJsonConvertSerializer(), new JsonSerializer(), _logger);
            // The Steam command processor is initialised only for an existing Steam folder;
            // otherwise it is built but left uninitialised and still passed to the
            // library-metadata handler.
            if (System.IO.Directory.Exists(steamPath))
            {
                steamCMDProcessor_Good = true;
                steamCmdProcessor.Initialize();
                GS_LogMessage("GS_Scanner", "Steam Path is validated");
            }
            else
            {
                GS_LogMessage("GS_Scanner", "Steam Path is invalid. All steam games if detected will be treated as non-steam");
            }

            #endregion // Vetting Steam installation

            // some extra steam folder verification
            if (System.IO.File.Exists(steamPath + "\\steam.exe"))
            {
                // This check only logs; the outcome of the scan does not depend on steam.exe being
                // present.
                GS_LogMessage("GS_Scanner", "steam exe exists: " + steamPath + "\\steam.exe");
            }

            #endregion  // getting steam install path

            #region get steam info

            List<SteamGame_Info> steamGameInfoList = new List<SteamGame_Info>();
            List<string> steamGameIDList = new List<string>();
            try
            {
                // Uninstall entries are read from the 32-bit registry view; any registry error in
                // this block is logged and ignored, leaving the ID list empty or partly filled.
                string UninstallsRegkeyNT6432 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
                using RegistryKey rkUninstallsBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using RegistryKey rkUninstallsNT6432 = rkUninstallsBase.OpenSubKey(UninstallsRegkeyNT6432);
                if (rkUninstallsNT6432 != null)
                {
                    string[] keys = rkUninstallsNT6432.GetSubKeyNames();
                    if (keys.Any())
                    {
                        foreach (string steamGameKey in keys)
                        {
                            // Matching is case-insensitive and looks for the text anywhere in the
                            // key name.
                            if (steamGameKey.ToUpper().Contains("Steam App".ToUpper()))
                            {
                                // The first 10 characters are dropped to leave the app ID: for a
                                // key "Steam App 440", removing "Steam App " gives "440".
                                steamGameIDList.Add(steamGameKey.Remove(0, 10));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("GS_Scanner", "Steam Info - Exception (ignored) = " + ex.Message);
            }

		    // The block of code perform only if there exists Steam Games
            if (steamGameIDList.Count() > 0)
            {
                GS_LogMessage("GS_Scanner", "Steam Games detected = " + steamGameIDList.Count());
                // Each ID is resolved through GSUtilsObj into icon, name, publisher and install
                // folder. An entry with an empty display name is dropped, as is one whose install
                // folder is missing or does not exist.
                foreach (string steamGameID in steamGameIDList)
                {

                    GS_LogMessage("GS_Scanner", "steamGameID = " + steamGameID);
                    SteamGame_Info steamGameInfo = new SteamGame_Info();
                    steamGameInfo.iconPath = GSUtilsObj.GetSteamIconPath(steamGameID);
                    steamGameInfo.displayName = GSUtilsObj.GetSteamDisplayName(steamGameID);
                    steamGameInfo.publisher = GSUtilsObj.GetSteamPublisher(steamGameID);
                    steamGameInfo.steamID = steamGameID;
                    steamGameInfo.installLocation = GSUtilsObj.GetSteamInstallLocation(steamGameID);

                    // check if steam game should be blacklisted (DoNotAdd)
                    if (!String.IsNullOrEmpty(steamGameInfo.displayName))
                    {
                        // A blacklisted name is skipped before the install-folder check, so it is
                        // never added, whatever its folder.
                        if (GS_IsBlacklisted(steamGameInfo.displayName))
                        {
                            GS_LogMessage("GS_Scanner", "SteamGameInfo: " + steamGameInfo.displayName + "(DoNotAdd)");
                            continue; // skip this Steam game
                        }

                        if (!String.IsNullOrEmpty(steamGameInfo.installLocation) && Directory.Exists(steamGameInfo.installLocation))
                        {
                            GS_LogMessage("GS_Scanner", "SteamGameInfo: " + steamGameInfo.displayName);
                            steamGameInfoList.Add(steamGameInfo);
                        }
                    }
                }
            }

            #endregion // get steam info

            #region Get GameUX Info

            // Collects GameUX entries that survive all filters and have a valid application GUID;
            // the master-list detection and HandleScanWindowUXGames both read it.
            List<GameUX_Info> windowsGameUXGameInfoList = new List<GameUX_Info>();

            try
            {
                // GameUX is read from the 64-bit view, unlike the Steam and Origin keys, which use
                // the 32-bit view. An exception anywhere aborts the rest of this block and keeps
                // the entries gathered so far.
                string gameUXRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameUX\Games\";

                using RegistryKey gameUXBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey gameUXKeyNT6432 = gameUXBaseKey.OpenSubKey(gameUXRegKey);
                if (gameUXKeyNT6432 != null)
                {
                    GS_LogMessage("GS_Scanner", "GameUXKey is valid - Total subkeys = " + gameUXKeyNT6432.SubKeyCount);
                    string[] gameInfoKeyNT6432 = gameUXKeyNT6432.GetSubKeyNames();
                    foreach (string gameInfoKey in gameInfoKeyNT6432)
                    {
                        bool skip = false;

                        using RegistryKey gameUXKeyNT6432_1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        using RegistryKey gameGUIDKey = gameUXKeyNT6432_1.OpenSubKey(gameUXRegKey + gameInfoKey);
                        if (gameGUIDKey != null)
                        {
                            // Missing values become empty strings, so the string checks below
                            // never meet null; the braces are trimmed from the application ID
                            // before it is parsed.
                            string applicationId = gameGUIDKey.GetValue("ApplicationId", string.Empty).ToString().Trim('{', '}');
                            string appExePath = gameGUIDKey.GetValue("AppExePath", string.Empty).ToString();
                            string configGDFBinaryPath = gameGUIDKey.GetValue("ConfigGDFBinaryPath", string.Empty).ToString();  // adding new
                            string configExePath = gameGUIDKey.GetValue("ConfigApplicationPath", string.Empty).ToString();      // adding new
                            string title = gameGUIDKey.GetValue("Title", string.Empty).ToString();

                            // check if this is blacklisted (DoNotAdd) - title ==> Games for Windows Marketplace 
                            if (title.ToUpper() == "Games for Windows Marketplace".ToUpper())
                            {
                                skip = true;    // skip this game
                                GS_LogMessage("GS_Scanner", "GameUX: " + title + "(DoNotAdd)");
                            }

                            // 1) check ConfigGDFBinaryPath if it is from C:\Program Files\Microsoft Games
                            if (!skip && configGDFBinaryPath.ToUpper().Contains("PROGRAM FILES\\MICROSOFT GAMES"))
                            {
                                skip = true;
                                GS_LogMessage("GS_Scanner", "GameUX: " + title + "(DoNotAdd)");
                            }

                            // 2) check if title is blacklisted
                            if (!skip && GS_IsBlacklisted(title, appExePath))
                            {
                                skip = true;
                                GS_LogMessage("GS_Scanner", "GameUX: " + title + "(DoNotAdd)");
                            }
                                  
                            // 3) check if appExePath has "Steam"
						    if (!skip && File.Exists(appExePath))
						    {
							    if (steamCMDProcessor_Good && appExePath.ToLower().IndexOf(steamPath.ToLower()) != -1)
							    {
								    skip = true;
                                    GS_LogMessage("GS_Scanner", String.Format("GameUX: this is a steam game,  DoNotAdd {0}", appExePath));
							    }
						    }     

                            // 4) check configGDFBinaryPath
                            if (!skip && File.Exists(configGDFBinaryPath))
                            {
                                if (steamCMDProcessor_Good && configGDFBinaryPath.ToLower().IndexOf(steamPath.ToLower()) != -1)
                                {
                                    skip = true;
                                    GS_LogMessage("GS_Scanner", String.Format("GameUX: this is a steam game,  DoNotAdd {0}", configGDFBinaryPath));
                                }
                            }
                          
                            // add to the gameUX list
                            if (!skip)
                            {
                                Guid guid;
                                // Entries whose application ID is not a valid GUID are logged and
                                // dropped, so every item in the list has a parsed GUID.
                                if (Guid.TryParse(applicationId, out guid))
                                {
                                    GameUX_Info gameUxInfo = new GameUX_Info();
                                    gameUxInfo.gameGUID = new Guid(applicationId);
                                    gameUxInfo.appExePath = appExePath;
                                    gameUxInfo.configGDFBinaryPath = configGDFBinaryPath;
                                    gameUxInfo.title = title;
                                    windowsGameUXGameInfoList.Add(gameUxInfo);
                                    GS_LogMessage("GS_Scanner", "GameUX found: " + gameUxInfo.title);
                                }
                                else
                                {
                                    GS_LogMessage("GS_Scanner", "Title: " + title + " | Invalid AppID: " + applicationId);
                                }
                            }

                        }
                    }
                }
                else
                {
                    GS_LogMessage("GS_Scanner", "GameUXKey is invalid");
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("GS_Scanner", "GameUX Info - Exception (ignored) = " + ex.Message);
            }

            #endregion // Get GameUX Info

            #region Get Origin Game Info
            // Used as a set of lowercased Origin display names (every value is true) and passed to
            // HandleScanWindowUXGames.
            Dictionary<string, bool> nameGuidLookup = new Dictionary<string, bool>();
            try
            {

                // Read from the 32-bit view; entries without a DisplayName are ignored, and any
                // exception ends this block with the names gathered so far.
                string originGameRegKey = @"SOFTWARE\Origin Games\";

                using RegistryKey OriginBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using RegistryKey OriginGameKeyNT6432 = OriginBaseKey.OpenSubKey(originGameRegKey);
                if (OriginGameKeyNT6432 != null)
                {
                    GS_LogMessage("GS_Scanner", "gameOriginKey is valid - Total subkeys = " + OriginGameKeyNT6432.SubKeyCount);
                    string[] gameInfoKeyNT6432 = OriginGameKeyNT6432.GetSubKeyNames();
                    foreach (string gameInfoKey in gameInfoKeyNT6432)
                    {
                        using RegistryKey originGameKeyNT6432_1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        using RegistryKey originGameKey = originGameKeyNT6432_1.OpenSubKey(originGameRegKey + gameInfoKey);
                        if (originGameKey != null)
                        {
                            string gameName = originGameKey.GetValue("DisplayName", string.Empty).ToString();
                            if (!String.IsNullOrEmpty(gameName))
                            {
                                nameGuidLookup[gameName.ToLower()] = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GS_LogMessage("GS_Scanner", "Origin game Info - Exception (ignored) = " + ex.Message);
            }

            #endregion //  Get Origin Game Info


            // Perform legacy Games Detections based on MGL and MGL(FULL) signatures
            #region Normal Game Detection

            #region VARIABLE ASSIGNMENT AND INITIALIZATION

            GameSignatureList mGLNew = null;
            // The master list is deserialised under storageLock so that it does not overlap other
            // storage access.
            lock (storageLock)
            {
                mGLNew = (GameSignatureList)GSUtilsObj.DeserializeObject(GS_MasterGameListPath, typeof(GameSignatureList));
            }
            
            // A missing list, or one with no signatures, triggers a single restore from the backup
            // copy and one reload; if either step fails the scan returns false, before any saving
            // or notification.
            if ((mGLNew != null) && (mGLNew.SignatureList != null))
            { 
                _MasterGameList = mGLNew.SignatureList;
            }
            else
            {
                GS_LogMessage("GS_Scanner", "MGL is invalid. Try copy MGL from back cash");
                if (!GameScannerUtils.CopyMGLFromBackupCash())
                {
                    GS_LogMessage("GS_Scanner", "Could not copy MGL from back cash");
                    // On this path the local list has already been cleared and is not saved again,
                    // so the wrapper reports an empty list with ScanCompleted false.
                    _Scanning_In_Progress = false;
                    return false;
                }
                else
                {
                    lock (storageLock)
                    {
                        mGLNew = (GameSignatureList)GSUtilsObj.DeserializeObject(GS_MasterGameListPath, typeof(GameSignatureList));
                    }
                    if (null != mGLNew && (mGLNew.SignatureList != null))
                    {
                        _MasterGameList = mGLNew.SignatureList;
                    }
                    else
                    {
                        GS_LogMessage("GS_Scanner", "MGL is invalid after copy from the backup cash.");
                        _Scanning_In_Progress = false;
                        return false;
                    }
                }
            }

            #endregion // VARIABLE ASSIGNMENT AND INITIALIZATION

            List<GameSignature> mglSigList = new List<GameSignature>();

            // Both branches iterate the same master list; scanType only adds a log line, and it
            // must hold an int there or that cast throws.
            if (scanType != null)
            {
                mglSigList = (List<GameSignature>)_MasterGameList;
                GS_LogMessage("GS_Scanner", "ScanType = " + (int)scanType);

            }
            else
            { 
                mglSigList = _MasterGameList; 
            }

            /////////////BEGIN MGL Detection
            foreach (GameSignature sig in mglSigList)
            {
                // Per-signature state is reset, because each detector fills gameEXE by ref and
                // returns whether it found the game.
                gameFound           = false;
                gameEXE             = String.Empty;

                // The components and default folder are computed before the skip checks and shared
                // by every detector for this signature.
                string[] components = GetComponents(GetDefaultFolderExe6432(sig));

                string defaultFolder = GetDefaultFolder6432(sig);

                #region Blacklisted

                // IGNORED signatures are dropped before their Steam ID is recorded, so they never
                // reach the Steam handlers through steamIdGameSignaturesInUGLAndMgl.
                if (sig.BlackListOption == GameSignature.BlacklistOptions.IGNORED)
                {
                    GS_LogMessage("GS_Scanner", "Normal detection : " + sig.DisplayName + "(DoNotAdd)");
                    continue;
                }
#endregion

				#region SteamID to UGL

                // Recorded before the user-list checks, so Steam signatures already in the user
                // game list still appear in this map.
                if (!String.IsNullOrEmpty(sig.DefaultSteamID))
                {
                    steamIdGameSignaturesInUGLAndMgl[sig.DefaultSteamID] = sig;
                }

				#endregion

                #region isSignatureDetectedInUGL
                
                // A signature already in the user game list by a non-empty entry GUID is not
                // detected again here.
                if ((null != currentUGL) && (null != currentUGL.SignatureList) && sig.EntryGUID != Guid.Empty && uglGameSignatures.ContainsKey(sig.EntryGUID))
				{
					GS_LogMessage("GS_Scanner", "Found in UGL (dont add): " + sig.EntryGUID);
                    continue;	// dont process signature
				}			
#endregion 

				#region isSignatureDetectedInULG
                
                // Detection runs only when the signature has no Steam ID, or when its Steam ID is
                // not already in the user game list.
                if (!(!String.IsNullOrEmpty(sig.DefaultSteamID) && steamIdGameSignaturesInUGL.ContainsKey(sig.DefaultSteamID)))
                { 
                
					#region registry detection			
             

                    // Detectors run in a fixed order: registry, Steam info and deep search,
                    // GameUX, uninstall entries, then the direct exe path. The first to return
                    // true stops the chain, and its gameEXE is kept.
                    gameFound = DetectMGLGameByRegistry(sig, components, defaultFolder, ref gameEXE);

                    #endregion // registry detection


                    #region STEAM INFO AND DEEPSEARCH

                    if (!gameFound)
                    {
                        gameFound = DetectMGLGameBySteamInfoAndDeepSearch(sig, components, defaultFolder, steamPath, ref gameEXE);
                    }

                    #endregion // STEAM INFO AND DEEPSEARCH


                    #region WINDOWS_UX DETECTION

                    // step 3 -> see if object exist at specified pathway
                    if (!gameFound)
                    {
                        gameFound = DetectMGLGameByWindowUXInfo(sig, windowsGameUXGameInfoList, ref gameEXE);
                    }

                    #endregion // WINDOWS_UX DETECTION

                    #region WINDOWS UNINSTALL DETECTION


                    // step 4.2 -> check the registry for an uninstall entry.
                    if (!gameFound)
                    {
                        gameFound = DetectMGLGameByWindowUninstall(sig, components, defaultFolder, ref gameEXE);
                    }

                    #endregion // WINDOWS UNINSTALL DETECTION


                    #region DIRECT ACCESS BY EXEPATH DETECTION

                    if (!gameFound)
                    {
                        gameFound = DetectMGLGameByDirectExePath(sig, components, defaultFolder, ref gameEXE);
                    }

                    #endregion // DIRECT ACCESS BY EXEPATH DETECTION



					if (sig.SourceEx == GameSignature.GameSourceEx.STEAM && sig.DefaultSteamID != null)
					{
						if (gameFound)
						{
							sig.LaunchUrl = "steam://rungameid/" + sig.DefaultSteamID;
							String iconFile = GSUtilsObj.GetSteamIconPath(sig.DefaultSteamID);
							if (File.Exists(iconFile))
							{
								const string iconFolderName = @"GameIcons\";
								// Path.Combine with one argument returns it unchanged, so iconPath
								// keeps its trailing backslash and the file name can be appended
								// directly.
								string iconPath = System.IO.Path.Combine(localGameListSpec.FolderName + "\\" + iconFolderName);
								string iconFilePath = iconPath + System.IO.Path.GetFileName(iconFile);
								if (!Directory.Exists(iconPath))
								{
									System.IO.Directory.CreateDirectory(iconPath);
								}
								try
								{
									// The icon is copied into the local GameIcons folder,
									// overwriting any earlier copy; on failure DisplayIconPath
									// keeps its previous value, and the log line below is still
									// written.
									File.Copy(iconFile, iconFilePath, true);
									sig.DisplayIconPath = iconFilePath;
								}
								catch
								{
									GS_LogMessage("GS_Scanner", "Error copy icon = " + System.IO.Path.GetFileName(iconFilePath));
								}
								GS_LogMessage("GS_Scanner", sig.DisplayName + " icon = " + System.IO.Path.GetFileName(iconFilePath));

							}
						}
					}
                    if (gameFound)
                    {
                        GS_LogMessage("GS_Scanner", "GS_Scanner...Found=" + sig.DisplayName + " | GUID=" + sig.EntryGUID);
                        GS_LogMessage("GS_Scanner", "Path=" + gameEXE);

						#region PopulateGameSignatureList 

                        {
							// Signatures detected by Steam ID keep the LaunchExe they already
							// have; every other detection method takes the found exe and derives
							// the launch helper and icon from it.
							if(sig.DetectingMethod != GameSignature.DetectMethod.STEAM_ID)
							{
                                sig.LaunchExe = gameEXE;

								// update last modification time
								// RISK: , attacker may fake signature file with steamID to let steam file be added to ULG
								// According to design, signature with Steam ID should not be added to ULG

								UpdateLaunchExeFilename(sig);


								// default value for launch helper
								sig.LaunchHelper = DetectLaunchHelper(sig.LaunchHelper, gameEXE);
        
								// acquire game icon
								ObtainGameIcon(sig);
							}
                            // Every signature in the local list is stamped with this machine's ID.
                            sig.MachineID = GS_MID;

                            GameInfo info = new GameInfo();
                            info.INFO_DisplayName = sig.DisplayName;
                            info.INFO_EntryGUID = sig.EntryGUID;
                            info.INFO_LaunchExe = sig.LaunchExe;
                            info.INFO_GameID = sig.GameID;

							// default value for last interact time
                            DateTime MostRecentTime = new DateTime();
                            // A default DateTime from the lookup means the game was not in the
                            // previous local list, so it gets the scan start time; a game seen
                            // before keeps the time it had.
                            DateTime Mgametime = GS_GET_InteractTimeEx(knownGameList, info);

                            if (Mgametime == MostRecentTime)
                            {
                                sig.LastInteractTime = dateTimeNow;
                            }
                            else
                            {
                                sig.LastInteractTime = Mgametime;
                            }



                            UpdateDefaultFolderExe(sig.LaunchExe, sig);
                            // The suggested exe replaces LaunchExe only when both are non-empty
                            // and differ; the comparison here is case-sensitive.
                            String suggestedExe = GS_GetCorrectExe(sig);
                            if (!String.IsNullOrEmpty(suggestedExe) && !String.IsNullOrEmpty(sig.LaunchExe) && sig.LaunchExe != suggestedExe)
                            {
                                GS_LogMessage("GS_Scanner", "Current exe: " + sig.LaunchExe + " | Suggested exe: " + suggestedExe);
                                sig.LaunchExe = suggestedExe;
                            }

                            // 09: acquire info
                            GameInfo info2 = new GameInfo();
                            info2.INFO_DisplayName = sig.DisplayName;
                            info2.INFO_EntryGUID = sig.EntryGUID;
                            info2.INFO_GameID = sig.GameID;
                            info2.INFO_LaunchExe = sig.LaunchExe;    // 2012-04-02 - add field

                            // call separate routine to get/set individual entries
                            GameSettings mSEtt = new GameSettings();

                            // 09: readin the mSettings value from LGL
                            mSEtt = GS_SETTINGS_GetGameSettings(info2, userID);
                            if (mSEtt != null)
                            {
                                bool saveMSettings = false;

                                // Stored settings are brought in line with the signature: the GUID
                                // and exe are compared case-insensitively, and overlay is forced
                                // off when the signature does not allow it. They are written back
                                // only if something changed.
                                if (String.Compare(mSEtt.INFO_EntryGUID.ToString(), sig.EntryGUID.ToString(), true) != 0)
                                {
                                    saveMSettings = true;
                                    mSEtt.INFO_EntryGUID = sig.EntryGUID;
                                }

                                if (!sig.OverlayEnabled && mSEtt.ATT_IsOverlayON == true)
                                {
                                    saveMSettings = true;
                                    mSEtt.ATT_IsOverlayON = false;
                                }

                                if (String.Compare(sig.LaunchExe, mSEtt.INFO_LaunchExe, true) != 0)
                                {
                                    saveMSettings = true;
                                    mSEtt.INFO_LaunchExe = sig.LaunchExe;
                                }

                                if (saveMSettings)
                                {
                                    GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, mSEtt, false, userID);

                                    isUGLUpdated = true;
                                }

                                // The signature joins the local list whether or not its settings
                                // needed saving.
                                _LocalGameList.Add(sig);
                            }
                            else
                            {
                                // First-time settings come from the signature. Overlay starts on
                                // only if the signature enables it and its OverlayDefault is not
                                // FALSE: an enabled overlay with default FALSE gives
                                // ATT_IsOverlayON false.
                                GameSettings mSEtt2 = new GameSettings();
                                mSEtt2.ATT_IsHWBoostON = sig.HWBoostEnabled;
                                mSEtt2.ATT_IsOverlayON = sig.OverlayEnabled;
                                if (sig.OverlayEnabled && sig.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE)
                                {
                                    mSEtt2.ATT_IsOverlayON = false;
                                }

                                mSEtt2.INFO_DisplayName = sig.DisplayName;
                                mSEtt2.INFO_EntryGUID = sig.EntryGUID;
                                mSEtt2.INFO_GameID = sig.GameID;
                                mSEtt2.INFO_LaunchExe = sig.LaunchExe;       // 2012-04-02 - new field

                                GS_SETTINGS_SetGameSettings(GameSignature.GameAttribute.ALL, mSEtt2, false, userID);

                                isUGLUpdated = true;
                                _LocalGameList.Add(sig);
                            }

                            #endregion
                     

                            // notify listeners about the found game
                            if (this.GS_GameFoundNotify != null)
                            {
                                GS_LogMessage("GS_Scanner", "Found Notification: " + sig.DisplayName);
                                this.GS_GameFoundNotify(sig, EventArgs.Empty);
                            }


                        }
                    }
				}

                #endregion

            }
            GS_LogMessage("GS_Scanner", String.Format("After scanning all the MGL signatures."));

         
            GS_LogMessage("GS_Scanner", String.Format("begin  HandleScanWindowUXGames."));
            // The remaining handlers share knownGameList, the scan time and isUGLUpdated, and they
            // run in this order after the master-list pass. The Steam handlers also receive the
            // Steam ID maps built above.
            HandleScanWindowUXGames(userID, windowsGameUXGameInfoList, currentUGL, knownGameList, nameGuidLookup, dateTimeNow, ref isUGLUpdated);
            GS_LogMessage("GS_Scanner", String.Format("after  HandleScanWindowUXGames."));

            GS_LogMessage("GS_Scanner", String.Format("begin  HandleScanSteamGamesInRegistry."));

            HandleScanSteamGamesInRegistry(userID, steamGameInfoList, currentUGL, steamIdGameSignaturesInUGL, steamIdGameSignaturesInUGLAndMgl, knownGameList, dateTimeNow, ref isUGLUpdated);

            GS_LogMessage("GS_Scanner", String.Format("after  HandleScanSteamGamesInRegistry."));

            GS_LogMessage("GS_Scanner", String.Format("begin  HandleScanSteamShortCut."));

            HandleScanSteamShortCut(userID, steamPath, currentUGL, knownGameList, dateTimeNow, ref isUGLUpdated);

            GS_LogMessage("GS_Scanner", String.Format("after  HandleScanSteamShortCut."));

			bool isMetaDataUpdated = false;
            GS_LogMessage("GS_Scanner", String.Format("begin  HandleScanSteamLibraryMetaData."));
            // The only handler that can set isMetaDataUpdated, which decides below whether the
            // user game list is saved.
            HandleScanSteamLibraryMetaData(userID, currentUGL, steamCmdProcessor, steamPath, knownGameList, dateTimeNow, steamIdGameSignaturesInUGL, steamIdGameSignaturesInUGLAndMgl, ref isUGLUpdated, ref isMetaDataUpdated);
            GS_LogMessage("GS_Scanner", String.Format("after  HandleScanSteamLibraryMetaData."));

            GS_LogMessage("GS_Scanner", String.Format("begin  HandleScanBattleNetGames."));
            HandleScanBattleNetGames(userID, currentUGL, knownGameList, dateTimeNow, ref isUGLUpdated);
            GS_LogMessage("GS_Scanner", String.Format("after  HandleScanBattleNetGames."));

            #region SAVE LOCAL GAME LIST AND NOTIFY


            // The local list is saved on every scan that gets this far, even when nothing was
            // found.
            GS_SaveLocalGameList("LocalGameList");

            // Only save when UGL was updated
            if (isMetaDataUpdated)
            {

                // The user game list is written back and its update notification raised only when
                // the Steam library metadata handler reported a change.
                SetPerUserGameList(userID, currentUGL);
                GS_LogMessage("GS_Scanner", "A UGL signature was updated so saving UGL");

                Handle_UserGameListXMLUpdatedNotify(currentUGL, userID);

            }
            



            // notify PM that updates LGL filename - RZ_DATA/<LGLXXXXXXX.xml>
            PM_RefreshGameList(PM_GameListChanged_T.LocalGameListChanged, GS_UtilGetXMLFilename(GameListType.LOCAL_LIST, true, userID));
            
			if(isMetaDataUpdated)
			{
				// notify PM that updates UGL filename - RZ_DATA/<UGLXXXXXXXX.xml>
				PM_RefreshGameList(PM_GameListChanged_T.UserGameListChanged, GS_UtilGetXMLFilename(GameListType.USER_LIST, true, userID));
			}
			
            #endregion

            GS_LogMessage("GS_Scanner", "Scanner Stops...");

            // True means every stage ran; the individual handlers catch and log their own failures
            // rather than ending the scan.
            return true;

            #endregion

        }

        /// <summary>
        /// Returns Battle.net games read from the agent database as JSON. It never returns null: a
        /// missing file or any exception gives an empty list.
        /// </summary>
        List<BattleNetData> GetBattleNetData()
        {
            // The launcher's own key is excluded; this lookup is case-sensitive, so only the exact
            // lowercase key is skipped.
            HashSet<string> ignoreKeys = new HashSet<string>() { @"/game/battle.net" };

            NewtonsoftJsonSerializer serializer = new NewtonsoftJsonSerializer();

            List<BattleNetData> result = new List<BattleNetData>();
            try
            {
                string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The agent database sits under the common application data folder, such as
                // C:\ProgramData.
                string agentDBPath = System.IO.Path.Combine(programDataPath, @"Battle.net\Agent\agent.db");

                if (System.IO.File.Exists(agentDBPath))
                {
                    {
                        Dictionary<string, BattleNetData> data = serializer.DeserializePath<Dictionary<string, BattleNetData>>(agentDBPath);
                        if (data != null)
                        {
                            foreach (KeyValuePair<string, BattleNetData> item in data)
                            {
                                // An entry is kept only if its key starts with "/game/", is not
                                // the excluded key and has a non-null value and Resource. For
                                // example, "/game/battle.net" is dropped while any other
                                // "/game/..." key with data is kept.
                                if (item.Key.StartsWith(@"/game/") && !ignoreKeys.Contains(item.Key) && item.Value != null && item.Value.Resource != null)
                                {
                                    GS_LogMessage("GS_Scanner", String.Format("Found Battle.NET game with Key: {0}", item.Key));
                                    result.Add(item.Value);
                                }
                            }
                        }
                    }
                }
                else
                {
                    GS_LogMessage("GS_Scanner", "Battle.NET agent.db file does not exist.");
                }
            }
            catch(Exception ex)
            {
                GS_LogMessage("GS_Scanner", String.Format("Error getting list of Battle.NET games: {0}", ex.Message));
                // A partly filled list is discarded on error, so the caller gets all or nothing.
                result = new List<BattleNetData>();
            }

            return result;
        }



        /// <summary>
        /// Returns null when the Steam library folders cannot be read; otherwise it returns what
        /// GetAppManifests builds from them: string keys, each paired with its list of app
        /// manifests.
        /// </summary>
        List<Tuple<string, List<SteamAppManifest>>> GetSteamAppInfo(string steamPath)
        {

            SteamLibraryFolders libMarkUp = GetLibraryFolders(steamPath);
            if (libMarkUp == null)
            {
                return null;
            }

            List<Tuple<string, List<SteamAppManifest>>> steamAppManifests = GetAppManifests(libMarkUp);

            return steamAppManifests;
        }

    }// end class

}
