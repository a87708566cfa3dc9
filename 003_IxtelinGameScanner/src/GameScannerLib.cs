/*
 * Finds where each game-list signature is installed by trying, in turn, a registry path value,
 * Steam app keys and folders, per-game GUID records, uninstall records and the literal default
 * path. Each Detect method returns true on its first hit, records the method used in
 * gs.DetectingMethod and, in all but one case, writes the executable path into validPath. _GS_SID,
 * when set, lets the HKEY_CURRENT_USER lookups also read the same key under HKEY_USERS for that
 * SID. The class also holds the event handlers, timers, storage specifications and native
 * process-manager imports that the rest of the scanner uses.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Timers;
using Newtonsoft.Json.Linq;

using Ixtelin.Storage;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Ixtelin.GameScanner
{
	public partial class GameScannerLib
	{
		#region Event Handler

		/// <summary>
		/// Handlers declared static are shared by every GameScannerLib instance in the process; the
		/// non-static ones belong to a single instance.
		/// </summary>
		private static EventHandler launcherStartHandler;
		private static EventHandler launcherStopHandler;
		private EventHandler lolUpdateAuthResultHandler;
		private EventHandler lolUpdateNoNewsHandler;
		private EventHandler gsAuthPathsHandler;
		private EventHandler lolGameCheckStartHandler;
		private static EventHandler lolGameCheckEndHandler;
		private static EventHandler lolGameCheckSuccessHandler;
		private static EventHandler lolUIExitHandler;
		private EventHandler lolGameCheckSuccessLauncherNameHandler;
		private EventHandler lolGameCheckResultDetailedHandler;
		private static EventHandler gsNoGameInfoHandler;
		private static EventHandler gsNoGameRunningHandler;
		private static EventHandler gsToUIInitDoneHandler;
		private static EventHandler gsToUIGameListCompletedHandler;
		private static EventHandler gsToUIUpdateGameInfoHandler;
		private static EventHandler gsToUIUpdateHidingGameInfoHandler;
		private static EventHandler gsToUIGameListRefreshHandler;
		private static EventHandler gsToUIGameListUpdateSettingsHandler;
		/// <summary>
		/// These two handlers use typed event args, one carrying a signature list and one carrying
		/// a settings item, instead of plain EventArgs.
		/// </summary>
		private static EventHandler<GameScannerLib.GSGameSignatureListEventArgs> gsToUINewGameSignaturesHandler;
		private static EventHandler<GameScannerLib.GSGameSettingsItemEventArgs> gsToUIGameListUpdateSettingsItemHandler;

		#endregion

		#region Import default paths

		private const string IGL_DEFAULT_PATH = "C:\\ProgramData\\Ixtelin\\GameScanner\\Import\\";

		//GameExtInfoList默认路径
		private const string GEI_DEFAULT_PATH =
				@"C:\ProgramData\Ixtelin\GameScanner\GameExtInfoList.xml";
		#endregion


		//尝试重新初始化进程监控时间
		private const int RetryPMInitDelay = 10;

		//线程及其资源相关
		private Thread _ScanningThread;

		private Thread _UpdateCheckingThread;

		/// <summary>
		/// volatile makes a write from one thread visible to reads on other threads without a lock.
		/// </summary>
		private volatile bool _UpdateChecking_Is_Enabled;

		private FileSystemWatcher _MasterGameListFSW;


		private DateTime _MasterGameListWriteTime;

		//设置通知时间，以防止层叠调用等扫描完成后调用notify setting updated
		private static System.Timers.Timer SignalGameDetectedTimer;

		private static System.Timers.Timer SignalSettingsUpdateTimer;


		private FileSystemWatcher _ImportFSW;


		//storage spec 部分
		private static StorageSpecification masterGameListSpec =
					GameScannerLib.CreateGameListSpec("MasterGameList.xml");

		/// <summary>
		/// Each game list gets its own storage specification built by CreateGameListSpec, differing
		/// only in file name.
		/// </summary>
		private static StorageSpecification localGameListSpec =
					GameScannerLib.CreateGameListSpec("LocalGameList.xml");

		private static StorageSpecification userGameListSpec =
					GameScannerLib.CreateGameListSpec("UserGameList.xml");

		/// <summary>
		/// The settings file is per Windows account, with backslashes in the account name turned
		/// into underscores: DOMAIN\name gives GameSettingsList_DOMAIN_name.xml. Being a static
		/// initializer, it takes the account the process runs as when the type is first used.
		/// </summary>
		private static StorageSpecification gameSettingsListSpec =
					new StorageSpecification("Ixtelin",
					"GameScanner",
					$"GameSettingsList_{System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("\\", "_")}.xml",
					"1.0.0.0");

		/// <summary>
		/// History and extended-info lists use one fixed file name each, so all accounts share
		/// them.
		/// </summary>
		private static StorageSpecification gameHistoryListSpec =
			new StorageSpecification("Ixtelin", "GameScanner", "GameHistoryList.xml", "1.0.0.0");


		private static StorageSpecification gameExtInfoListSpec = new StorageSpecification("Ixtelin",
				"GameScanner", "GameExtInfoList.xml", "1.0.0.0");

		private static System.Timers.Timer RetryPMInitTimer;

		private static string GS_MasterGameListPath;

		//定义范围
		private Storage_Project _StorageProject;
		private GetCurrentRunningGameCompleteDelegate getCurGameInfoDelegate;
		/// <summary>
		/// volatile for the same reason as _UpdateChecking_Is_Enabled: the flag can be set on one
		/// thread and read on another.
		/// </summary>
		private volatile bool getGameInProgress;

		#region Native imports

		/// <summary>
		/// Delegates handed to native code must stay referenced from managed code for as long as
		/// the DLL may call them, or the garbage collector can reclaim them while native code still
		/// holds the pointer.
		/// </summary>
		[DllImport("RzProcessManager.dll", EntryPoint = "PM_RegisterLoLLauncher")]
		public static extern bool PM_RegisterLoLLauncher(LauncherStartStopDelegate launcherStartFunc, LauncherStartStopDelegate launcherStopFunc);

		/// <summary>
		/// Win32 named-event API; a handle returned by CreateEvent is released with CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
		private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImport("kernel32.dll", EntryPoint = "SetEvent")]
		private static extern bool SetEvent(IntPtr hEvent);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
		private static extern bool CloseHandle(IntPtr hEvent);

		/// <summary>
		/// ExtractIconEx fills the arrays with icon handles, up to nIcons of them, and the caller
		/// owns those handles.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Auto)]
		private static extern int ExtractIconEx(string stExeFileName, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

		/// <summary>
		/// GetBinaryType reports whether a file is executable and, if so, which kind.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetBinaryType")]
		private static extern bool GetBinaryType(string lpApplicationName, out BinaryType lpBinaryType);

		/// <summary>
		/// mglPath is marshalled as an ANSI string, so characters outside the system code page
		/// cannot reach the DLL intact.
		/// </summary>
		[DllImport("RzProcessManager.dll", EntryPoint = "PM_Init_WMI")]
		public static extern bool PM_Init_WMI([MarshalAs(UnmanagedType.LPStr)] string mglPath, GameStartDelegate gameStartFunc, GameStopDelegate gameStopFunc);

		[DllImport("RzProcessManager.dll", EntryPoint = "PM_Init")]
		public static extern bool PM_Init([MarshalAs(UnmanagedType.LPStr)] string mglPath, GameStartDelegate gameStartFunc, GameStopDelegate gameStopFunc);

		[DllImport("RzProcessManager.dll", EntryPoint = "PM_RegisterCallback")]
		public static extern bool PM_RegisterCallback(PM_Callback_T callBackType, GameStartStopWithPIDDelegate gameStartStopWithPidCallback);

		[DllImport("RzProcessManager.dll", EntryPoint = "PM_RegisterChildStart")]
		public static extern bool PM_RegisterChildStart(ChildStartDelegate childStartCallback);

		[DllImport("RzProcessManager.dll", EntryPoint = "PM_RegisterLoLPatcherUxFinish")]
		public static extern bool PM_RegisterLoLPatcherUxFinish(PatcherUxFinishDelegate patcherUxFinishCallback);

		[DllImport("RzProcessManager.dll", EntryPoint = "PM_Term")]
		public static extern bool PM_Term();

		/// <summary>
		/// Passes the kind of list change and the list path to the DLL, again as an ANSI string.
		/// </summary>
		[DllImport("RzProcessManager.dll", EntryPoint = "PM_RefreshGameList")]
		public static extern bool PM_RefreshGameList(PM_GameListChanged_T listChanged, [MarshalAs(UnmanagedType.LPStr)] string listPath);

		#endregion

		//检测方法
		private bool DetectMGLGameByRegistry(GameSignature gs, string[] defaultFolderExes,
				string defaultFolder6432, ref string validPath) {
			// Reads an install path from the signature's registry value, in the current hive or
			// the SID hive, and tries several places around it for the executable. Every success
			// sets DetectingMethod to REGISTRY; on failure validPath keeps the value the caller
			// passed in.
			var ret = false;
			var modifyRegKey = string.Empty;
			// Builds the same key under HKEY_USERS\<SID>, for example HKEY_CURRENT_USER\Software\X
			// becomes HKEY_USERS\<SID>\Software\X; otherwise modifyRegKey stays empty.
			if ( !string.IsNullOrEmpty(_GS_SID) && !string.IsNullOrEmpty(gs.RegistryKey) && gs.RegistryKey.ToUpper().Contains("HKEY_CURRENT_USER"))
				modifyRegKey = gs.RegistryKey.Replace("HKEY_CURRENT_USER", $"HKEY_USERS\\{_GS_SID}");
			var keyExists = false;
			var realkeyexist = false;
			try {
				// Each existence check has its own try, so a failure reading one hive still lets
				// the other decide.
				keyExists = GSUtilsObj.RegistryKeyExists(gs.RegistryKey, gs.RegistryPathKeyName);
			} catch {
				keyExists = false;
				GS_LogMessage("GS_Scanner", $"keyExist1 not available", LogLevel.LOG_INFO);
			}

			try {
				realkeyexist = GSUtilsObj.RegistryKeyExists(modifyRegKey, gs.RegistryPathKeyName);
			} catch {
				realkeyexist = false;
				GS_LogMessage("GS_Scanner", $"keyExist2 not available", LogLevel.LOG_INFO);
			}

			// ret is still false at this point, so only whether either key exists controls entry.
			if ( !ret )
				if ( keyExists || realkeyexist ) {
					string keyPathValue = "Value_Not_Found";
					// The sentinel comes back when the key exists but the value does not. A
					// multi-string value makes the cast throw, which lands in the catch and leaves
					// the sentinel for the next step.
					try { keyPathValue = (string)Registry.GetValue(gs.RegistryKey, gs.RegistryPathKeyName, "Value_Not_Found"); } catch {
						keyPathValue = "Value_Not_Found";
						GS_LogMessage("GS_Scanner", $"Registry Detection not found.", LogLevel.LOG_INFO);
					}

					try { // trying to get path value from multi string type too
						// The catch below can only run when keyPathValue already held the
						// sentinel, so a string found by the first read is never lost.
						if ( keyPathValue == "Value_Not_Found" ) {
							var keyPathValue2 = (string[])Registry.GetValue(gs.RegistryKey, gs.RegistryPathKeyName, new[] { "Value_Not_Found" });
							if ( !string.IsNullOrEmpty(keyPathValue2[0]) )
								if ( keyPathValue == "Value_Not_Found" ) keyPathValue = keyPathValue2[0];
						}
					} catch {
						keyPathValue = "Value_Not_Found";
						GS_LogMessage("GS_Scanner", $"Registry Detection not found..", LogLevel.LOG_INFO);
					}

					var modifyPathValue = "Value_Not_Found";
					// Reading the SID hive is not wrapped in try, unlike the other reads. A multi-string
					// value gives its first string, as the read above does.
					if ( !string.IsNullOrEmpty(_GS_SID) && !string.IsNullOrEmpty(modifyRegKey) ) {
						var modifyValue = Registry.GetValue(modifyRegKey, gs.RegistryPathKeyName, "Value_Not_Found");
						modifyPathValue = modifyValue is string[] modifyValues ? modifyValues.FirstOrDefault() : (string)modifyValue;
					}
					string keyPathValue_Modified = "Value_Not_Found";
					// Preference order: the current-user value, then the SID-hive value, each
					// expanded by ExpandPath. If neither exists, the sentinel itself is carried on
					// as the path.
					if ( !string.IsNullOrEmpty(keyPathValue) && keyPathValue != "Value_Not_Found" ) keyPathValue_Modified = GSUtilsObj.ExpandPath(keyPathValue);
					else if ( !string.IsNullOrEmpty(modifyPathValue) && modifyPathValue != "Value_Not_Found" ) keyPathValue_Modified = GSUtilsObj.ExpandPath(modifyPathValue);
					else keyPathValue_Modified = "Value_Not_Found";
					GS_LogMessage("GS_Scanner", $"keyPathValue: {keyPathValue_Modified}", LogLevel.LOG_INFO);
					char[] separator;
					if ( File.Exists(keyPathValue_Modified) ) {
						// The .EXE test is a case-insensitive substring of the file name, so any
						// name containing ".exe" is accepted.
						if ( Path.GetFileName(keyPathValue_Modified).ToUpper().Contains(".EXE") ) {
							ret = true;
							gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
							validPath = keyPathValue_Modified;
						}
					} else if ( Directory.Exists(keyPathValue_Modified) ) {
						separator = new[] { '\\' };
						var newPath = string.Empty;
						foreach ( var newtmp in defaultFolderExes ) {
							// Trimming on both sides of the join prevents a doubled backslash:
							// "D:\Games\X\" and "\bin\x.exe" give "D:\Games\X\bin\x.exe".
							newPath = keyPathValue_Modified.TrimEnd(separator) + "\\" + newtmp.TrimStart(separator);
							newPath = GetAdjustedVariablePath(newPath); // defaultFolder2 may contain an env variable which needs to be expanded
							if ( File.Exists(newPath) ) {
								ret = true;
								gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
								validPath = newPath;
								break;
							}
						}
					}

					// With keyPath "D:\Games\X\bin", this first tries "D:\Games\X\bin\game.exe"
					// and then the parent, "D:\Games\X\game.exe". The second check runs whether or
					// not the first matched, so when both files exist the parent-folder path is
					// kept.
					if ( !ret ) if ( gs.DefaultExe != null ) {
							if ( gs.DefaultExe != string.Empty )
								if ( !Path.GetFileName(keyPathValue_Modified).ToUpper().Contains(".EXE") ) {
									separator = new[] { '\\' };
									var gspath = keyPathValue_Modified.TrimEnd(separator) + "\\" + gs.DefaultExe.TrimStart(separator);
									if ( File.Exists(gspath) ) {
										ret = true;
										gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
										validPath = gspath;
									}
								}

							if ( gs.DefaultExe != string.Empty )
								if ( !Path.GetFileName(keyPathValue_Modified).ToUpper().Contains(".EXE") ) {
									separator = new[] { '\\' };

									try {
										// Path.GetDirectoryName can throw on a malformed path; the
										// catch only logs, leaving ret unchanged.
										string gspath =
												Path.GetDirectoryName(keyPathValue_Modified) + "\\" +
												gs.DefaultExe.TrimStart(separator);
										if ( File.Exists(gspath) ) {
											ret = true;
											gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
											validPath = gspath;
										}
									} catch ( Exception ) {
										GS_LogMessage("GS_Scanner", $"Path.GetDirectoryName threw an exception - keyPathValue: {keyPathValue_Modified}", LogLevel.LOG_INFO);
									}
								}
						}

					// The same candidate list is tried again, now guarded by a null check and only
					// when the value does not name an .exe.
					if ( !ret ) if ( defaultFolderExes != null )
							foreach ( var tmp in defaultFolderExes )
								if ( !Path.GetFileName(keyPathValue_Modified).ToUpper().Contains(".EXE") ) {
									separator = new[] { '\\' };
									var newPath = keyPathValue_Modified.TrimEnd(separator) + "\\" + tmp.TrimStart(separator);
									newPath = GetAdjustedVariablePath(newPath); // defaultFolder2 may contain an env variable which needs to be expanded
									if ( File.Exists(newPath) ) {
										ret = true;
										gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
										validPath = newPath;
										break;
									}
								}

					separator = new[] { '\\' };
					if ( !ret ) if ( defaultFolder6432 != null )
							if ( gs.DefaultExe != null )
								if ( !Path.GetFileName(keyPathValue_Modified).ToUpper().Contains(".EXE") ) {
									// defaultFolder6432 is trimmed on both ends and placed between
									// the value and the exe: "D:\Base" plus "\Sub\" plus
									// "game.exe" gives "D:\Base\Sub\game.exe".
									string defaultPath6432 = keyPathValue_Modified.TrimEnd(separator) + "\\" + defaultFolder6432.Trim(separator) +
											"\\" +
											gs.DefaultExe.TrimStart(separator);
									defaultPath6432 = GetAdjustedVariablePath(defaultPath6432);
									if ( File.Exists(defaultPath6432) ) {
										ret = true;
										gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
										validPath = defaultPath6432;
									}
								}
					//10.11.2018 added special handling for WoW path
					if ( !ret ) if ( gs.DefaultExe != null ) {
							Guid WowLauncherEnUsGUID = new Guid("CD2DDE1D-F0E1-406C-B4ED-EA11EEB10203");
							Guid WowLauncherZhCNGUID = new Guid("46BD5C5A-46EA-4C7E-8F1E-3F576E34B168");

							// For these two entry GUIDs only, the exe is searched in each ancestor
							// of the value path.
							if ( gs.EntryGUID == WowLauncherEnUsGUID || gs.EntryGUID == WowLauncherZhCNGUID ) {
								// This test looks at the whole path rather than only the file
								// name.
								if ( !keyPathValue_Modified.ToUpper().Contains(".EXE") ) {
									int index = 0;
									string tempPath = keyPathValue_Modified;
									// For "D:\A\B\C" it tries "D:\A\B\game.exe", "D:\A\game.exe"
									// and "D:\game.exe", and stops once no backslash is left. Each
									// index comes from a prefix of the original, so removing it
									// from keyPathValue_Modified gives the same string as removing
									// it from tempPath.
									while ( (index = tempPath.LastIndexOf("\\")) != -1 ) {
										tempPath = keyPathValue_Modified.Remove(index);
										string fullTmpPath = tempPath.TrimEnd(new[] { '\\' }) + "\\" + gs.DefaultExe;
										if ( File.Exists(fullTmpPath) ) {
											ret = true;
											gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
											validPath = fullTmpPath;
											GS_LogMessage("GS_Scanner", $"Special case: {gs.DisplayName}", LogLevel.LOG_INFO);
											break;
										}
									}
								}
							}
						}
				}
			//11.2018 special case for SW: 	LEGION GameMount Utility.exe inside the registry "UninstallString" (compared to "GeForce NOW STAR WARS Launcher.exe" in GFN app root)
			if ( !ret )
				if ( gs.RegistryKey != null && gs.RegistryKey != string.Empty ) {
					// This last resort runs even when neither key existed. A null value name reads
					// the key's default value, and GetValue returns null when the key itself is
					// missing, which the check below catches.
					var keyPathValue = (string)Registry.GetValue(gs.RegistryKey, null, "Value_Not_Found");
					if ( keyPathValue != null ) {
						char[] separator = { '"' };
						// Splitting on quotes isolates a quoted command path: "\"D:\G\tool.exe\"
						// /x" splits into "", "D:\G\tool.exe" and " /x". The middle part is
						// accepted if it exists and contains DefaultExe, ignoring case.
						var checkPaths = keyPathValue.Split(separator);
						if ( checkPaths.Count() > 0 ) {
							foreach ( var checkPath in checkPaths )
								if ( File.Exists(checkPath) && !string.IsNullOrEmpty(gs.DefaultExe) && checkPath.ToUpper().Contains(gs.DefaultExe.ToUpper()) ) {
									ret = true;
									gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY;
									validPath = checkPath;
									GS_LogMessage("GS_Scanner", $"Special case GameSignature.DetectMethod.REGISTRY: {gs.DisplayName}", LogLevel.LOG_INFO);
									break;
								}
						}
					}
				}

			return ret;
		}

		//检测方法
		private bool DetectMGLGameBySteamInfoAndDeepSearch(GameSignature gs, string[] defaultFolderExes,
				string defaultFolder6432, string steamPath, ref string validPath) {
			// Only STEAM-sourced signatures are handled, in four stages. It rebases the default
			// folder onto steamPath, does the same once the app key reports Installed, checks the
			// uninstall InstallLocation, and finally searches every file under steamPath by name.
			var ret = false;
			if ( gs.SourceEx == GameSignature.GameSourceEx.STEAM )
				if ( steamPath != null && steamPath != "Value_Not_Found" && Directory.Exists(steamPath) )
					if ( !string.IsNullOrEmpty(gs.DefaultExe) )
						if ( !string.IsNullOrEmpty(defaultFolder6432) ) {
							// if we're on steam whoohoo
							var steamindex = defaultFolder6432.ToUpper().IndexOf("STEAMAPPS", StringComparison.Ordinal);
							// The "steamapps" offset is found on an upper-cased copy and applied
							// to the original string, which relies on upper-casing keeping the
							// length unchanged.
							if ( steamindex != -1 ) {
								char[] separator = { '\\' };
								// The part from "steamapps" on is put after a backslash. For
								// example, steamPath "D:\Steam" with defaultFolder6432 "C:\Program
								// Files\Steam\steamapps\common\Game" gives
								// "D:\Steam\steamapps\common\Game\" plus DefaultExe.
								var steamPathValue = steamPath + "\\" +
										defaultFolder6432.Remove(0, steamindex).TrimEnd(separator) +
										"\\" + gs.DefaultExe.TrimStart(separator);
								if ( File.Exists(steamPathValue) ) {
									ret = true;
									gs.DetectingMethod = GameSignature.DetectMethod.STEAM_EXE;
									validPath = steamPathValue;
									GS_LogMessage("GS_Scanner", $"Found steam game  GameSignature.DetectMethod.STEAM_EXE {gs.DisplayName}", LogLevel.LOG_INFO);
								}
							}
						}

			if ( !ret )
				if ( gs.SourceEx == GameSignature.GameSourceEx.STEAM )
					if ( gs.DefaultSteamID != null ) {
						var modifyRegKey = string.Empty;
						// Without a SID, modifyRegKey stays empty and the second lookup below
						// receives only the app ID.
						if ( !string.IsNullOrEmpty(_GS_SID) )
							modifyRegKey = $"HKEY_USERS\\{_GS_SID}\\Software\\Valve\\Steam\\Apps\\";
						if ( GSUtilsObj.RegistryKeyExists(
										"HKEY_CURRENT_USER\\Software\\Valve\\Steam\\Apps\\" + gs.DefaultSteamID, "Installed")
								|| GSUtilsObj.RegistryKeyExists(modifyRegKey + gs.DefaultSteamID, "Installed") ) {
							var steamGameInstalled = "Value_Not_Found";
							try {
								// GetValue returns null when the current-user key is missing, so
								// ToString throws. The catch logs it and keeps the sentinel, which
								// lets the SID-hive read below run.
								steamGameInstalled =
										Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam\\Apps\\" +
												gs.DefaultSteamID,
														"Installed", "Value_Not_Found").ToString();
							} catch {
								GS_LogMessage("GS_Scanner", $"error getting key HKEY_CURRENT_USER", LogLevel.LOG_INFO);
							}

							try {
								if ( steamGameInstalled == "Value_Not_Found" && GSUtilsObj.RegistryKeyExists(modifyRegKey + gs.DefaultSteamID, "Installed") )
									steamGameInstalled = Registry.GetValue(modifyRegKey + gs.DefaultSteamID, "Installed", "Value_Not_Found").ToString();
							} catch {
								GS_LogMessage("GS_Scanner", $"error getting key HKEY_USERS", LogLevel.LOG_INFO);
							}

							// Installed is compared as text, so a DWORD of 1 matches through its
							// ToString value "1".
							if ( steamGameInstalled == "1" )
								if ( steamPath != null && steamPath != "Value_Not_Found" && Directory.Exists(steamPath) )
									if ( !string.IsNullOrEmpty(gs.DefaultExe) )
										if ( !string.IsNullOrEmpty(defaultFolder6432) ) {
											var steamindex = defaultFolder6432.ToUpper().IndexOf("STEAMAPPS", StringComparison.Ordinal);
											if ( steamindex != -1 ) {
												char[] separator = { '\\' };
												// Using steamindex - 1 keeps the backslash in front
												// of "steamapps", so none is added after steamPath.
												// "D:\Steam" plus "\steamapps\common\Game" plus
												// "\game.exe" gives
												// "D:\Steam\steamapps\common\Game\game.exe".
												var steamPathValue = steamPath +
														defaultFolder6432.Remove(0, steamindex - 1).TrimEnd(separator) +
														"\\" + gs.DefaultExe.TrimStart(separator);
												if ( File.Exists(steamPathValue) ) {
													ret = true;
													gs.DetectingMethod = GameSignature.DetectMethod.STEAM_EXE;
													validPath = steamPathValue;
													GS_LogMessage("GS_Scanner", $"Found steam game 2  GameSignature.DetectMethod.STEAM_EXE {gs.DisplayName}", LogLevel.LOG_INFO);
												}
											}
										}
						}
					}

			if ( !ret )
				if ( gs.SourceEx == GameSignature.GameSourceEx.STEAM )
					if ( gs.DefaultSteamID != null )
						if ( !string.IsNullOrEmpty(gs.RegistryKey) ) {
							var regValueTmp = string.Empty;
							// Only the cast is guarded; a value that is not a string falls back to
							// the sentinel, which Directory.Exists rejects.
							try { regValueTmp = (string)Registry.GetValue(gs.RegistryKey, "InstallLocation", "Value_Not_Found"); } catch ( Exception ) {
								regValueTmp = "Value_Not_Found";
							}

							// This stage sets ret and STEAM_ID but never assigns validPath, so the
							// caller gets back whatever it passed in.
							if ( !string.IsNullOrEmpty(regValueTmp) && Directory.Exists(regValueTmp) ) {
								ret = true;
								gs.DetectingMethod = GameSignature.DetectMethod.STEAM_ID;
								GS_LogMessage("GS_Scanner", $"Found steam game  GameSignature.DetectMethod.STEAM_ID {gs.DisplayName}", LogLevel.LOG_INFO);
							}
						}

			if ( !ret )
				if ( gs.SourceEx == GameSignature.GameSourceEx.STEAM )
					if ( gs.DefaultSteamID != null )
						if ( steamPath != null && steamPath != "Value_Not_Found" && Directory.Exists(steamPath) )
							if ( !string.IsNullOrEmpty(gs.DefaultExe) )
								if ( !string.IsNullOrEmpty(defaultFolder6432) )
									if ( GSUtilsObj.RegistryKeyExists(
											"HKEY_CURRENT_USER\\Software\\Valve\\Steam\\Apps\\" + gs.DefaultSteamID, "Installed") ) {
										// Unlike the stage above, this deep search only checks the
										// current-user key, not the SID hive.
										var steamGameInstalled =
												Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam\\Apps\\" +
														gs.DefaultSteamID, "Installed", "Value_Not_Found")
														.
														ToString();
										if ( steamGameInstalled == "1" ) {
											char[] separator = { '\\' };
											// Every file under steamPath whose name matches
											// DefaultExe becomes a candidate, at any depth.
											var files = Directory.GetFiles(steamPath,
													gs.DefaultExe.TrimStart(separator),
													SearchOption.AllDirectories);
											if ( files.Count() > 0 ) {
												foreach ( var file in files )
													try {
														// The default folder is split into names and the
														// generic ones are skipped. For "C:\Program
														// Files\Steam\steamapps\common\MyGame", "Steam",
														// "steamapps" and "common" are dropped, and a file
														// path containing "MYGAME\GAME.EXE", ignoring case,
														// is accepted.
														var parts = defaultFolder6432.Split(new[]
																		{
																				Path.AltDirectorySeparatorChar,
																				Path.DirectorySeparatorChar
																		}
														);
														foreach ( var part in parts )
															if ( part != "" )
																if ( !part.Contains("PROGRAM FILES") && !part.Contains("PROGRAMFILES") &&
																		!part.ToUpper().Contains("STEAM") && !part.ToUpper().Contains("STEAMAPPS") &&
																		!part.ToUpper().Contains("COMMON"))
																	if ( !ret )
																		if ( file.ToUpper().Contains(part.ToUpper() + "\\" +
																						gs.DefaultExe.TrimStart(separator)
																								.ToUpper())
																				&& File.Exists(file) ) {
																			ret = true;
																			gs.DetectingMethod =
																					GameSignature.DetectMethod.DEEP_SEARCH;
																			validPath = file;
																			GS_LogMessage("GS_Scanner", $"Found steam game  GameSignature.DetectMethod.DEEP_SEARCH {gs.DisplayName}", LogLevel.LOG_INFO);
																			break;
																		}
														// The inner break only leaves the folder-name loop,
														// so this break stops the file loop as well.
														// Exceptions for any one file are swallowed and the
														// next file is tried.
														if ( ret ) break;
													} catch { }
											}
										}
									}

			return ret;
		}

		//检测方法
		private bool DetectMGLGameByWindowUXInfo(GameSignature gs, List<GameUX_Info> gameUXInfoList,
				ref string validPath) {
			// Matches the signature's GameGUID against the list. The first entry with that GUID
			// whose app exe path, or failing that its GDF binary path, names an existing .exe
			// wins. An empty GUID or an empty list returns false.
			var ret = false;
			if ( gs.GameGUID != Guid.Empty )
				if ( gameUXInfoList.Count > 0 )
					foreach ( var item in gameUXInfoList )
						if ( item.gameGUID == gs.GameGUID ) {
							if ( item.appExePath.ToUpper().Contains(".EXE") && File.Exists(item.appExePath) ) {
								ret = true;
								gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY_GAMEUX;
								validPath = item.appExePath;
								GS_LogMessage("GS_Scanner", $"Found UX game  GameSignature.DetectMethod.REGISTRY_GAMEUX {gs.DisplayName}", LogLevel.LOG_INFO);
								break;
							}
							// Reached only when the app path failed, because a match above breaks
							// out. If both paths fail, later entries with the same GUID are still
							// tried.
							if ( !ret && item.configGDFBinaryPath.ToUpper().Contains(".EXE") && File.Exists(item.configGDFBinaryPath) ) {
								ret = true;
								gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY_GAMEUX;
								validPath = item.configGDFBinaryPath;
								GS_LogMessage("GS_Scanner", $"Found UX game 2  GameSignature.DetectMethod.REGISTRY_GAMEUX {gs.DisplayName}", LogLevel.LOG_INFO);
								break;
							}
						}
			return ret;
		}

		//检测方法
		private bool DetectMGLGameByWindowUninstall(GameSignature gs, string[] defaultFolderExes,
				string defaultFolder6432, ref string validPath) {
			// Non-Steam signatures only: looks up the install location by GUID and builds three
			// candidates, taken in the order path1, path2, path3. The GUID is passed in its
			// default string form, lower-case and hyphenated with no braces.
			var ret = false;
			if ( gs.SourceEx != GameSignature.GameSourceEx.STEAM )
				if ( gs.GameGUID != Guid.Empty ) {
					var binaryInstallLocation = GSUtilsObj.GetInstallLocation(gs.GameGUID.ToString());
					if ( binaryInstallLocation != "Value_Not_Found" && binaryInstallLocation != string.Empty && binaryInstallLocation != null ) {
						char[] separator = { '\\' };
						var path1 = string.Empty;
						var path2 = string.Empty;
						var path3 = string.Empty;

						if ( defaultFolderExes != null )
							foreach ( var tmp in defaultFolderExes ) {
								path1 = binaryInstallLocation.TrimEnd(separator) + "\\" + tmp.TrimStart(separator);
								path1 = GetAdjustedVariablePath(path1); // defaultFolder1 may contain an env variable which needs to be expanded
								if ( File.Exists(path1) ) break;
							}

						if ( defaultFolder6432 != null )
							if ( gs.DefaultExe != null ) {
								// Full default folder: install "D:\G", folder "Cache\Sub", exe
								// "game.exe" gives "D:\G\Cache\Sub\game.exe".
								path2 = binaryInstallLocation.TrimEnd(separator) + "\\" + defaultFolder6432.Trim(separator) + "\\" +
										gs.DefaultExe.TrimStart(separator);
								path2 = GetAdjustedVariablePath(path2); // defaultFolder2 may contain an env variable which needs to be expanded
							}

						if ( defaultFolder6432 != null ) if ( gs.DefaultExe != null ) {
								//small modification: remove the length (str len) to sub dir of the split string
								//this is needed because path " should go..cachedir/subdir/.. while " should go..subdir/.."
								var indexsubstr = defaultFolder6432.Trim(separator).LastIndexOf("\\", StringComparison.Ordinal);
								//no need to try and remove - we would remove the whole defaultfolder - plus the binary install location would also fail, so we need to try the other bin paths
								if ( indexsubstr != -1 ) {
									// Only the last folder name is kept: "Cache\Sub" has its last
									// backslash at 5, Remove(0, 6) leaves "Sub", giving
									// "D:\G\Sub\game.exe".
									path3 = binaryInstallLocation.TrimEnd(separator) + "\\" + defaultFolder6432.Remove(0, indexsubstr + 1).Trim(separator) +
											"\\" +
											gs.DefaultExe.TrimStart(separator);
									path3 = GetAdjustedVariablePath(path3); // defaultFolder2 may contain an env variable which needs to be expanded
								}
							}

						// Candidates left empty never exist, so they fall through to the next one.
						if ( File.Exists(path1) ) {
							ret = true;
							gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY_UNINSTALL;
							validPath = path1;
							GS_LogMessage("GS_Scanner", $"Found game  GameSignature.DetectMethod.REGISTRY_UNINSTALL {gs.DisplayName}", LogLevel.LOG_INFO);
						} else if ( File.Exists(path2) ) {
							ret = true;
							gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY_UNINSTALL;
							validPath = path2;
							GS_LogMessage("GS_Scanner", $"Found game 2  GameSignature.DetectMethod.REGISTRY_UNINSTALL {gs.DisplayName}", LogLevel.LOG_INFO);
						} else if ( File.Exists(path3) ) {
							ret = true;
							gs.DetectingMethod = GameSignature.DetectMethod.REGISTRY_UNINSTALL;
							validPath = path3;
							GS_LogMessage("GS_Scanner", $"Found game 3  GameSignature.DetectMethod.REGISTRY_UNINSTALL {gs.DisplayName}", LogLevel.LOG_INFO);
						}
					}
				}

			return ret;
		}

		//检测方法
		private bool DetectMGLGameByDirectExePath(GameSignature gs, string[] defaultFolderExes,
				string defaultFolder6432, ref string validPath) {
			// Treats defaultFolder6432 plus DefaultExe as a literal path, after expanding
			// variables. If that misses, it retries the path on every logical drive, then, for
			// %userprofile% folders, under every user folder on the Windows drive.
			var ret = false;
			if ( !string.IsNullOrEmpty(gs.DefaultExe) )
				if ( !string.IsNullOrEmpty(defaultFolder6432) ) {
					char[] separator = { '\\' };
					var pathTemp = GSUtilsObj.ExpandPath(defaultFolder6432.TrimEnd(separator) + "\\" +
							gs.DefaultExe.TrimStart(separator));
					pathTemp = GetAdjustedVariablePath(pathTemp);
					string exeFullPath;
					try {
						// GetFullPath resolves a relative path against the current directory; if
						// it throws, the unresolved path is used as is.
						exeFullPath = Path.GetFullPath(pathTemp);
					} catch ( Exception ) {
						exeFullPath = pathTemp;
					}

					// if the exe file exists, then it is valid
					if ( File.Exists(exeFullPath) ) {
						ret = true;
						gs.DetectingMethod = GameSignature.DetectMethod.EXE_PATH;
						validPath = exeFullPath;
						GS_LogMessage("GS_Scanner", $"Found game   GameSignature.DetectMethod.EXE_PATH {gs.DisplayName}", LogLevel.LOG_INFO);
					} else {
						// if the exe file does not exist with given path, then check if the granted logical drives are the ones wrong
						var pathIndex = exeFullPath.IndexOf(":\\");
						var logDrives = Environment.GetLogicalDrives();
						foreach ( var drive in logDrives ) {
							string exeCorrectedPath;
							// Drives come back as "E:\". "C:\Games\x.exe" becomes
							// "E:\Games\x.exe". A path starting with a backslash gets "E:" in
							// front, and any other path gets "E:\" in front. The first drive where
							// the file exists wins.
							if ( pathIndex == 1 ) exeCorrectedPath = drive.ToUpper() + exeFullPath.Remove(0, 3);
							else if ( exeFullPath[0] == '\\' ) exeCorrectedPath = drive.ToUpper().Remove(2, 1) + exeFullPath;
							else exeCorrectedPath = drive.ToUpper() + exeFullPath;
							exeCorrectedPath = GetAdjustedVariablePath(exeCorrectedPath); // defaultFolder2 may contain an env variable which needs to be expanded
							if ( File.Exists(exeCorrectedPath) ) {
								ret = true;
								gs.DetectingMethod = GameSignature.DetectMethod.EXE_PATH;
								validPath = exeCorrectedPath;
								GS_LogMessage("GS_Scanner", $"Found game 2  GameSignature.DetectMethod.EXE_PATH {gs.DisplayName}", LogLevel.LOG_INFO);
								break;
							}
						}
					}
				}
			//implemented astr special case with GFN
			if ( !ret )
				if ( !string.IsNullOrEmpty(gs.DefaultExe) )
					if ( !string.IsNullOrEmpty(defaultFolder6432) )
						if ( defaultFolder6432.StartsWith("%userprofile%", StringComparison.CurrentCultureIgnoreCase) ) // if the folder path starts with %userprofile%
						{
							char[] separator = { '\\' }; string pathTemp = string.Empty; string exeFullPath;
							var windisk = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
							// The users folder is taken from the Windows folder's drive letter, so
							// "C:\Windows" gives "C:\Users".
							if ( !string.IsNullOrEmpty(windisk) ) pathTemp = string.Format("{0}:\\Users", windisk[0]);
							// The folder is lower-cased before the variable is stripped, so
							// "%USERPROFILE%\AppData\Game" becomes "\appdata\game", which is then
							// joined under each user folder.
							var subpath = defaultFolder6432.ToLower().Replace("%userprofile%", "");
							var availfolder = Directory.GetDirectories(pathTemp);
							foreach ( var subpathtmp in availfolder ) {
								var availappPath = string.Empty;
								try {
									availappPath = Path.Combine(subpathtmp, subpath.Trim(separator), gs.DefaultExe);
									// Converting through Uri and LocalPath normalises the combined
									// path; on failure the combined path is checked as is.
									exeFullPath = Path.GetFullPath(new Uri(availappPath).LocalPath);
								} catch ( Exception ) {
									exeFullPath = availappPath;
								}

								// if the exe file exists, then it is valid
								if ( !string.IsNullOrEmpty(exeFullPath) )
									if ( File.Exists(exeFullPath) ) {
										ret = true;
										gs.DetectingMethod = GameSignature.DetectMethod.EXE_PATH;
										validPath = exeFullPath;
										GS_LogMessage("GS_Scanner", $"Found game   GameSignature.DetectMethod.EXE_PATH {gs.DisplayName}", LogLevel.LOG_INFO);
										break;
									}
							}
						}

			return ret;
		}

		private static string DetectLaunchHelper(string launchHelper, string validPath) {
			// Rebuilds a '|'-separated helper list. Tokens that exist as files are kept as they
			// are; the others are passed to AdjustLaunchHelper, first with false and then with
			// true. The result is joined with a single '|', or is null when the input is empty or
			// nothing survives.
			string newLaunchHelper = null;
			if ( !string.IsNullOrEmpty(launchHelper) ) {
				GS_LogMessage("DetectLaunchHelper", $"launchHelper: {launchHelper}", LogLevel.LOG_INFO);
				char[] separator = { '|' }; //launchHelper is separated by 1 or more "|"
				var launchHelperList = launchHelper.Split(separator);
				string newLaunchHelperToken = null;
				if ( launchHelperList != null )
					foreach ( var launchHelperToken in launchHelperList )
						if ( File.Exists(launchHelperToken) ) {
							if ( !string.IsNullOrEmpty(newLaunchHelper) ) newLaunchHelper += "|";
							newLaunchHelper += launchHelperToken;
							continue;
						} else {
							newLaunchHelperToken = launchHelperToken;

							if ( AdjustLaunchHelper(ref newLaunchHelperToken, validPath, false) ) {
								if ( !string.IsNullOrEmpty(newLaunchHelper) ) newLaunchHelper += "|";
								newLaunchHelper += newLaunchHelperToken;
							}
							// The token is passed by ref, so this second call receives whatever
							// the first call left in it, not the original token.
							if ( AdjustLaunchHelper(ref newLaunchHelperToken, validPath, true) ) {
								if ( !string.IsNullOrEmpty(newLaunchHelper) ) newLaunchHelper += "|";
								newLaunchHelper += newLaunchHelperToken;
							}
						}
			}
			return newLaunchHelper;
		}
	}
}
