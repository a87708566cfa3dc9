/*
 * Defines the serializable records for detected games and for per-user game settings.
 * GameSignature holds one game's identity, detection hints, launch data and overlay options, and
 * CopySignature moves most of them from one instance to another. GameSignatureList and
 * ScannedGameSignatureList hold lists of signatures, and GameSettingsList holds GameSettings
 * entries carrying a user's overrides. The Save and Load pairs append ".xml" to the name they are
 * given and pass through to the IxtelinStorable base; each Load returns null instead of throwing
 * when the read fails. Only GameSettingsList guards its file access, with one lock shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Ixtelin.Storage;


namespace Ixtelin.GameScanner
{
    #region Game Signature Data

    /// <summary>
    /// One game's full record. It is serialized with an empty XML namespace, so element names are
    /// exactly the DataMember names, and saved lists nest these records inside GameSignatureList.
    /// </summary>
    [DataContract(Name = "GameSignature", Namespace = "")]
    public class GameSignature : IxtelinStorable
    {
        /// <summary>
        /// Backing fields for the properties below. DataMember sits on the properties, not on these
        /// fields, so the serializer reads and writes through the getters and setters.
        /// </summary>
        private string _defaultExe;

        private string _alternativeExe;

        private string _defaultExe32;

        private string _defaultExe64;

        private string _defaultFolder;

        private string _defaultFolder32;

        private string _defaultFolderExe;

        private string _defaultFolderExe32;

        private string _defaultInfo01;

        private string _defaultInfo02;

        private string _defaultSteamID;

        private string _displayName;

        private string _manufacturer;

        private GameSource _source;

        private string _version;
        
        private Icon _gameIcon;

        private string _displayIconPath;

        private Guid _entryGUID;

        private Guid _gameGUID;

        private string _gameID;      

        private GamePlatform _platform;

        private string _machineID;

        private string _gameRenders;

        private string _launchParams;

        private string _launchExe;

        private string _launchUrl;

        private string _launchHelper;

        private string _launchHelperExcludables;

        private string _runningExe;

        private string _registryKey;

        private string _registryPathKeyName;

        private DetectMethod _detectMethod;

        private DateTime _startTime;

        private DateTime _stopTime;

        private DateTime _lastInteractTime;

        private string _processName;

        private bool _overlayEnabled;

        private string _overlayTrackingOption01;

        private bool _hwBoostEnabled;

        private string _gameInfo;

        private string _gameInfoRIG;

        private string _renderOptionDx9;

        private BlacklistOptions _blackListOption;

        private OverlayDefaultSetting _overlayDefault;

        /// <summary>
        /// A private auto-property that is still serialized because it carries DataMember. It is
        /// the only stored form of the extended source, since the public SourceEx property has no
        /// DataMember. An absent or empty value makes SourceEx fall back to Source.
        /// </summary>
        [DataMember(Name = "SourceEx")]
        private string _sourceEx { get; set; }

        /// <summary>
        /// Eleven members, with ALL last. The others match GameSettings fields by wording, such as
        /// LAUNCH_PARAMS with ATT_UserLaunchParams, or ENTRY_GUID with INFO_EntryGUID.
        /// </summary>
        public enum GameAttribute
        {
            ALIAS,
            HIDDEN_STATE,
            FAVORITE_STATE,
            OVERLAY_STATE,
            HWBOOST_STATE,
            WORKING_DIR,
            TOTAL_PLAYED_TIME,
            LAST_INTERACT_TIME,
            LAUNCH_PARAMS,
            ENTRY_GUID,
            ALL
        }



        /// <summary>
        /// Category, Description and Browsable only steer property-grid display. A grid sorts
        /// categories alphabetically, so the numeric prefixes order the groups from 1.Info through
        /// 4.Detect Info; the DataMember names set the XML element names.
        /// </summary>
        [Category("1.Info")]
        [Description("Display name of the game")]
        [DataMember(Name = "DisplayName")]
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        [DataMember(Name = "PlatForm")]
        [Category("1.Info")]
        public GamePlatform PlatForm
        {
            get { return _platform; }
            set { _platform = value; }
        }

        [Category("1.Info")]
        [DataMember(Name = "Manufacturer")]
        [Description("Publisher of the game")]
        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }

        /// <summary>
        /// Members keep ordinals 0 to 4, and the SourceEx getter casts these ordinals straight into
        /// GameSourceEx, so inserting or reordering members here changes how stored sources map.
        /// </summary>
        public enum GameSource
        {
            DIRECT,
            ORIGIN,
            STEAM,
            GAMEFLY,
            UNKNOWN
        }

        /// <summary>
        /// A new instance reports DIRECT, ordinal 0, until set; this setter leaves _sourceEx
        /// untouched.
        /// </summary>
        [Description("How the game is acquired - Direct/Origin/Steam/Gamefly/Unknown")]
        [Category("1.Info")]
        [DataMember(Name = "Source")]
        public GameSource Source
        {
            get
            {
                return this._source;
            }

            set
            {
                this._source = value;
            }
        }

        /// <summary>
        /// The first five members mirror GameSource in name and ordinal. The sources beyond them
        /// exist only here and are stored as text in _sourceEx.
        /// </summary>
        public enum GameSourceEx
        {
            DIRECT,
            ORIGIN,
            STEAM,
            GAMEFLY,
            UNKNOWN,
            BATTLENET,
            UPLAY,
            NEXON,
            GOGGALAXY,
            GARENA
        }

        /// <summary>
        /// Derived from _sourceEx and _source rather than serialized itself. Assigning it changes
        /// only _sourceEx and leaves Source as it was.
        /// </summary>
        [Category("1.Info")]
        [Description("How the game is acquired - Direct/Origin/Steam/Gamefly/Unknown")]
        public GameSourceEx SourceEx
        {
            get
            {
                GameSourceEx Result = GameSourceEx.UNKNOWN;

                // With no stored text, Source is cast by ordinal: Source STEAM (2) yields
                // GameSourceEx.STEAM (2).
                if (string.IsNullOrEmpty(this._sourceEx))
                {
                    Result = (GameSourceEx)this._source;
                }
                else if (!GameSourceEx.TryParse(this._sourceEx, out Result))
                {
                    // A failed TryParse leaves Result at the default, DIRECT, so this reset is
                    // needed to report UNKNOWN instead.
                    Result = GameSourceEx.UNKNOWN;
                }

                return Result;
            }

            set
            {
                // ToString yields the member name, so NEXON becomes "NEXON", which the getter
                // parses back to the same value.
                string NewSourceEx = value.ToString();

                // Only _sourceEx changes. Setting BATTLENET on a signature whose Source is STEAM
                // leaves Source at STEAM, and from then on the getter ignores Source.
                if (this._sourceEx != NewSourceEx)
                {
                    this._sourceEx = NewSourceEx;
                }
            }
        }

        [DataMember(Name = "Version")]
        [Category("1.Info")]
        [Description("Current version of the game")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Defaults to false. GameSettings.ATT_IsHWBoostON is a separate value, and this class does
        /// not read it.
        /// </summary>
        [Category("1.Info")]
        [DataMember(Name = "HWBoostEnabled")]
        [Description("Hardware Boosting is enabled or not")]
        public bool HWBoostEnabled
        {
            get { return _hwBoostEnabled; }
            set { _hwBoostEnabled = value; }
        }

        [Category("1.Info")]
        [DataMember(Name = "OverlayEnabled")]
        [Description("Overlay is enabled or not")]
        public bool OverlayEnabled
        {
            get { return _overlayEnabled; }
            set { _overlayEnabled = value; }
        }

        [DataMember(Name = "OverlayTrackingOption01")]
        [Category("1.Info")]
        [Description("Option for tracking")]
        public string OverlayTrackingOption01
        {
            get { return _overlayTrackingOption01; }
            set { _overlayTrackingOption01 = value; }
        }

        [Category("1.Info")]
        [DataMember(Name = "GameInfo")]
        [Description("GameInfo - Xtrap or Direct Input")]
        public string GameInfo
        {
            get { return _gameInfo; }
            set { _gameInfo = value; }
        }

        [DataMember(Name = "GameInfoRIG")]
        [Category("1.Info")]
        [Description("GameInfoRIG - Xtrap or Direct Input for RIG")]
        public string GameInfoRIG
        {
            get { return _gameInfoRIG; }
            set { _gameInfoRIG = value; }
        }

        [Category("1.Info")]
        [DataMember(Name = "RenderOptionDx9")]
        [Description("Dx9 option")]
        public string RenderOptionDx9
        {
            get { return _renderOptionDx9; }
            set { _renderOptionDx9 = value; }
        }

        [DataMember(Name = "BlackListOption")]
        [Category("1.Info")]
        [Description("Blacklist Option")]
        public BlacklistOptions BlackListOption
        {
            get { return _blackListOption; }
            set { _blackListOption = value; }
        }

        /// <summary>
        /// Defaults to TRUE because TRUE is ordinal 0, the opposite of OverlayEnabled, whose bool
        /// default is false; the two values are kept apart.
        /// </summary>
        [Category("1.Info")]
        [DataMember(Name = "OverlayDefault")]
        [Description("Default overlay setting")]
        public OverlayDefaultSetting OverlayDefault
        {
            get { return _overlayDefault; }
            set { _overlayDefault = value; }
        }

        [DataMember(Name = "EntryGUID")]
        [Category("2.Identification")]
        public Guid EntryGUID
        {
            get { return _entryGUID; }
            set { _entryGUID = value; }
        }

        [Category("2.Identification")]
        [DataMember(Name = "GameGUID")]
        public Guid GameGUID
        {
            get { return _gameGUID; }
            set { _gameGUID = value; }
        }

        [Category("2.Identification")]
        [DataMember(Name = "GameID")]
        public string GameID
        {
            get { return _gameID; }
            set { _gameID = value; }
        }

        /// <summary>
        /// Browsable(false) hides it from a property grid, yet DataMember still writes it to
        /// storage.
        /// </summary>
        [Browsable(false)]
        [DataMember(Name = "MachineID")]
        [Category("2.Identification")]
        public string MachineID
        {
            get { return _machineID; }
            set { _machineID = value; }
        }

        [Description("Optional parameters for launching the game")]
        [DataMember(Name = "LaunchParams")]
        [Category("3.Launch Info")]
        public string LaunchParams
        {
            get { return _launchParams; }
            set { _launchParams = value; }
        }

        [Category("3.Launch Info")]
        [Browsable(true)]
        [DataMember(Name = "LaunchExe")]
        [Description("Verified exe path of the game")]
        public string LaunchExe
        {
            get { return _launchExe; }
            set { _launchExe = value; }
        }

        [Description("Verified URL of the steam game")]
        [Category("3.Launch Info")]
        [Browsable(true)]
        [DataMember(Name = "LaunchUrl")]
        public string LaunchUrl
        {
            get { return _launchUrl; }
            set { _launchUrl = value; }
        }

        [Category("3.Launch Info")]
        [Description("Launch Helper for the game")]
        [Browsable(true)]
        [DataMember(Name = "LaunchHelper")]
        public string LaunchHelper
        {
            get { return _launchHelper; }
            set { _launchHelper = value; }
        }

        [Browsable(true)]
        [DataMember(Name = "LaunchHelperExcludables")]
        [Category("3.Launch Info")]
        [Description("Exclude these exes from Launch Helper's match criteria when manually adding games")]
        public string LaunchHelperExcludables
        {
            get { return _launchHelperExcludables; }
            set { _launchHelperExcludables = value; }
        }

        [DataMember(Name = "AlternativeExe")]
        [Category("4.Detect Info")]
        [Description("Alternative exe of the game")]
        public string AlternativeExe
        {
            get { return _alternativeExe; }
            set { _alternativeExe = value; }
        }


        [DataMember(Name = "DefaultExe")]
        [Category("4.Detect Info")]
        [Description("Default exe of the game")]
        public string DefaultExe
        {
            get { return _defaultExe; }
            set { _defaultExe = value; }
        }

        [DataMember(Name = "DefaultExe32")]
        [Description("Default 32bit exe of the game")]
        [Category("4.Detect Info")]
        public string DefaultExe32
        {
            get { return _defaultExe32; }
            set { _defaultExe32 = value; }
        }

        [Description("Default 64bit exe of the game")]
        [DataMember(Name = "DefaultExe64")]
        [Category("4.Detect Info")]
        public string DefaultExe64
        {
            get { return _defaultExe64; }
            set { _defaultExe64 = value; }
        }


        [DataMember(Name = "DefaultFolder")]
        [Category("4.Detect Info")]
        [Description("Default folder where the game can be found")]
        public string DefaultFolder
        {
            get { return _defaultFolder; }
            set { _defaultFolder = value; }
        }

        [Category("4.Detect Info")]
        [DataMember(Name = "DefaultFolder32")]
        [Description("Default folder where the game can be found")]
        public string DefaultFolder32
        {
            get { return _defaultFolder32; }
            set { _defaultFolder32 = value; }
        }

        [DataMember(Name = "DefaultFolderExe")]
        [Description("Default Parent Folder + Exe")]
        [Category("4.Detect Info")]
        public string DefaultFolderExe
        {
            get { return _defaultFolderExe; }
            set { _defaultFolderExe = value; }
        }

        [Description("Default Parent Folder + Exe")]
        [Category("4.Detect Info")]
        [DataMember(Name = "DefaultFolderExe32")]
        public string DefaultFolderExe32
        {
            get { return _defaultFolderExe32; }
            set { _defaultFolderExe32 = value; }
        }

        [DataMember(Name = "DefaultInfo01")]
        [Category("4.Detect Info")]
        [Description("File description")]
        public string DefaultInfo01
        {
            get { return _defaultInfo01; }
            set { _defaultInfo01 = value; }
        }

        [Description("File description")]
        [DataMember(Name = "DefaultInfo02")]
        [Category("4.Detect Info")]
        public string DefaultInfo02
        {
            get { return _defaultInfo02; }
            set { _defaultInfo02 = value; }
        }

        [Category("4.Detect Info")]
        [Description("Default Steam ID where the game can be found")]
        [DataMember(Name = "DefaultSteamID")]
        public string DefaultSteamID
        {
            get { return _defaultSteamID; }
            set { _defaultSteamID = value; }
        }


        [Description("The running executable of the game")]
        [DataMember(Name = "RunningExe")]
        [Category("4.Detect Info")]
        public string RunningExe
        {
            get { return _runningExe; }
            set { _runningExe = value; }
        }

        [DataMember(Name = "RegistryKey")]
        [Category("4.Detect Info")]
        [Description("Registry where the exe path of the game could be found")]
        public string RegistryKey
        {
            get { return _registryKey; }
            set { _registryKey = value; }
        }

        [Description("Registry key name where the exe path of the game could be found")]
        [DataMember(Name = "RegistryPathKeyName")]
        [Category("4.Detect Info")]
        public string RegistryPathKeyName
        {
            get { return _registryPathKeyName; }
            set { _registryPathKeyName = value; }
        }

        /// <summary>
        /// Holds DateTime.MinValue until assigned; CopySignature leaves it unchanged.
        /// </summary>
        [Category("1.Info")]
        [DataMember(Name = "LastInteractTime")]
        [Description("Time when the item interact with user")]
        public DateTime LastInteractTime
        {
            get { return _lastInteractTime; }
            set { _lastInteractTime = value; }
        }

        /// <summary>
        /// Stored by member name under DataContract serialization, so renaming a member stops saved
        /// signatures with that value from loading. A new instance starts at NONE.
        /// </summary>
        public enum DetectMethod
        {
            NONE,
            REGISTRY,
            REGISTRY_GAMEUX,
            REGISTRY_UNINSTALL,
            REGISTRY_DEFAULT,
            EXE_PATH,
            EXE_PATH_AUTODETECT,
            MANUAL,
            DEEP_SEARCH,
            STEAM_ID,
            STEAM_EXE,
            STEAM_REGISTRY
        }

        /// <summary>
        /// With no Category attribute, a property grid lists this member and the five that follow
        /// under its default Misc group.
        /// </summary>
        [DataMember(Name = "DetectingMethod")]
        [Browsable(true)]
        public DetectMethod DetectingMethod
        {
            get { return _detectMethod; }
            set { _detectMethod = value; }
        }

        /// <summary>
        /// Holds DateTime.MinValue until assigned; CopySignature transfers neither StartTime nor
        /// StopTime.
        /// </summary>
        [DataMember(Name = "StartTime")]
        [Browsable(true)]
        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        [Browsable(true)]
        [DataMember(Name = "StopTime")]
        public DateTime StopTime
        {
            get { return _stopTime; }
            set { _stopTime = value; }
        }

        [Browsable(true)]
        [DataMember(Name = "ProcessName")]
        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; }
        }

        /// <summary>
        /// An Icon is a disposable GDI object, and the getter returns the stored instance itself,
        /// so disposing it through any caller affects every holder. CopySignature does not copy it.
        /// </summary>
        [DataMember(Name = "GameIcon")]
        [Browsable(true)]
        public Icon GameIcon
        {
            get { return _gameIcon; }
            set { _gameIcon = value; }
        }

        [DataMember(Name = "DisplayIconPath")]
        [Browsable(true)]
        public string DisplayIconPath
        {
            get { return _displayIconPath; }
            set { _displayIconPath = value; }
        }

        [DataMember(Name = "GameRenders")]
        [Category("4.Detect Info")]
        [Description("The render method used in the game")]
        public string GameRenders
        {
            get { return _gameRenders; }
            set { _gameRenders = value; }
        }

        /// <summary>
        /// Overwrites this instance with most of another signature's values. DisplayName,
        /// MachineID, LaunchExe, LaunchUrl, DetectingMethod, LastInteractTime, StartTime, StopTime,
        /// ProcessName, GameIcon and DisplayIconPath are not copied and keep this instance's
        /// values. Every copied member is a string, bool, Guid or enum, so the two objects share no
        /// mutable state afterwards. A null argument throws NullReferenceException at the first
        /// line.
        /// </summary>
        public void CopySignature(GameSignature otherSignature)
        {
            AlternativeExe = otherSignature.AlternativeExe;
            BlackListOption = otherSignature.BlackListOption;
            DefaultExe = otherSignature.DefaultExe;
            DefaultExe32 = otherSignature.DefaultExe32;
            DefaultExe64 = otherSignature.DefaultExe64;
            DefaultFolder = otherSignature.DefaultFolder;
            DefaultFolder32 = otherSignature.DefaultFolder32;
            DefaultFolderExe = otherSignature.DefaultFolderExe;
            DefaultFolderExe32 = otherSignature.DefaultFolderExe32;
            DefaultInfo01 = otherSignature.DefaultInfo01;
            DefaultInfo02 = otherSignature.DefaultInfo02;
            EntryGUID = otherSignature.EntryGUID;
            GameGUID = otherSignature.GameGUID;
            GameID = otherSignature.GameID;
            // this. selects the string property; GameInfo alone could also name the GameInfo class
            // declared in this namespace.
            this.GameInfo = otherSignature.GameInfo;
            GameInfoRIG = otherSignature.GameInfoRIG;
            GameRenders = otherSignature.GameRenders;
            HWBoostEnabled = otherSignature.HWBoostEnabled;
            DefaultSteamID = otherSignature.DefaultSteamID;
            LaunchHelper = otherSignature.LaunchHelper;
            LaunchHelperExcludables = otherSignature.LaunchHelperExcludables;
            LaunchParams = otherSignature.LaunchParams;
            Manufacturer = otherSignature.Manufacturer;
            OverlayDefault = otherSignature.OverlayDefault;
            OverlayEnabled = otherSignature.OverlayEnabled;
            OverlayTrackingOption01 = otherSignature.OverlayTrackingOption01;
            PlatForm = otherSignature.PlatForm;
            RegistryKey = otherSignature.RegistryKey;
            RegistryPathKeyName = otherSignature.RegistryPathKeyName;
            RenderOptionDx9 = otherSignature.RenderOptionDx9;
            RunningExe = otherSignature.RunningExe;
            Source = otherSignature.Source;
            // Reads through the other signature's SourceEx getter, so a source held only in its
            // Source is converted and written as text. For example, another signature with Source
            // ORIGIN and no stored text gives this._sourceEx "ORIGIN", after which this getter no
            // longer falls back.
            SourceEx = otherSignature.SourceEx;
            Version = otherSignature.Version;
        }

        /// <summary>
        /// Stored by member name; a new signature starts at NONE.
        /// </summary>
        public enum BlacklistOptions
        {
            NONE,
            IGNORED
        }

        public enum OverlayDefaultSetting
        {
            TRUE,
            FALSE
        }

        /// <summary>
        /// A new signature starts at WINDOWS, ordinal 0.
        /// </summary>
        public enum GamePlatform
        {
            WINDOWS,
            OSX,
            LINUX,
            OTHER
        }
    }


    /// <summary>
    /// Holds only a version string, serialized as the GameListInfo element inside a
    /// GameSignatureList.
    /// </summary>
    [DataContract(Name = "GameListInfo", Namespace = "")]
    public class GameListInfo
    {
        private string _version;


        [Browsable(true)]
        [DataMember(Name = "Version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }


    /// <summary>
    /// Serialized root that holds an optional GameListInfo and the signatures. It is the only
    /// signature container here with its own Save and Load.
    /// </summary>
    [DataContract(Name = "GameSignatureList", Namespace = "")]
    public class GameSignatureList : IxtelinStorable
    {
        /// <summary>
        /// The constructor leaves Info null, so check it before reading Version.
        /// </summary>
        [DataMember(Name = "GameListInfo")]
        public GameListInfo Info { get; set; }

        [DataMember(Name = "GameSignatureList")]
        public List<GameSignature> SignatureList { get; set; }


        public GameSignatureList()
            : base()
        {
            // Created here so Add works on a fresh list.
            SignatureList = new List<GameSignature>();
        }


        /// <summary>
        /// Appends ".xml" unconditionally, so "signatures" saves as "signatures.xml". Unlike
        /// GameSettingsList, no lock guards this call.
        /// </summary>
        public void Save(string filename, StorageSpecification spec)
        {
            SaveStorage(spec, filename + ".xml");
        }


        /// <summary>
        /// Any exception is swallowed, and the as cast turns an object of another type into null,
        /// so callers receive null on every failure and must check before use.
        /// </summary>
        public static GameSignatureList Load(string filename, StorageSpecification spec)
        {
            GameSignatureList gameList = null;
            try
            {
                gameList = LoadObject(typeof(GameSignatureList), spec, filename + ".xml") as GameSignatureList;
            }
            catch
            {
            }

            return gameList;
        }
    }

    /// <summary>
    /// ScanCompleted defaults to false, and the list stays null until a caller assigns one.
    /// </summary>
    [DataContract(Name = "ScannedGameSignatureList", Namespace = "")]
    public class ScannedGameSignatureList : IxtelinStorable
    {

        [DataMember(Name = "ScanCompleted")]
        public bool ScanCompleted { get; set; }

        [DataMember(Name = "GameSignatureList")]
        public List<GameSignature> GameSignatureList { get; set; }

        /// <summary>
        /// Runs only the base constructor. GameSignatureList stays null, unlike SignatureList in
        /// GameSignatureList, so a caller must assign a list before adding.
        /// </summary>
        public ScannedGameSignatureList()
            : base()
        {
           
        }
    }

    #endregion


    #region Game Settings Data


    /// <summary>
    /// Carries a single path value and has no Save or Load of its own.
    /// </summary>
    [DataContract(Name = "GameScannerConfig", Namespace = "")]
    public class GameScannerConfig : IxtelinStorable
    {

        [DataMember(Name = "MasterGameListPath")]
        public string MasterGameListPath { get; set; }

    }

    /// <summary>
    /// this structure is done for a seperation of concern.
    /// GameSignature is meant to hold the most information about game. It is dynamicaly updated at various time
    /// GameSettings/Info is meant to hold quickinformation for rendering game list and activity logging for quick launch
    /// GameSettingAttribute is meant to hold personalized and customized information by user, it overrides huge string information if exists
    /// 
    /// GameSignature - big, global, updated
    /// GameSettings/Info - small, local, needed frequently
    /// GameSettingAttribute - local, user set, override global info
    /// </summary>

    [DataContract(Name = "GameSettings", Namespace = "")]
    public class GameSettings
    {

        /// <summary>
        /// These four mirror GameInfo in the same namespace, member for member, with identical
        /// DataMember names.
        /// </summary>
        [DataMember(Name = "INFO_DisplayName")]
        public string INFO_DisplayName { get; set; }

        [DataMember(Name = "INFO_EntryGUID")]
        public Guid INFO_EntryGUID { get; set; }

        [DataMember(Name = "INFO_GameID")]
        public string INFO_GameID { get; set; }

        [DataMember(Name = "INFO_LaunchExe")]
        public string INFO_LaunchExe { get; set; }

      
        /// <summary>
        /// The ATT_ values start at false, 0, null or DateTime.MinValue on a new instance. An unset
        /// override therefore looks the same as an explicit false or 0 for the bool and int
        /// members.
        /// </summary>
        [DataMember(Name = "ATT_DisplayAlias")]
        public string ATT_DisplayAlias { get; set; }

        [DataMember(Name = "ATT_IsFavorite")]
        public bool ATT_IsFavorite { get; set; }

        [DataMember(Name = "ATT_IsOverlayON")]
        public bool ATT_IsOverlayON { get; set; }

        [DataMember(Name = "ATT_IsHidden")]
        public bool ATT_IsHidden { get; set; }

        [DataMember(Name = "ATT_IsHWBoostON")]
        public bool ATT_IsHWBoostON { get; set; }

        [DataMember(Name = "ATT_WorkingDirectory")]
        public string ATT_WorkingDirectory { get; set; }

        [DataMember(Name = "ATT_UserTotalPlayedTime")]
        public int ATT_UserTotalPlayedTime { get; set; }

        [DataMember(Name = "ATT_UserLastInteractTime")]
        public DateTime ATT_UserLastInteractTime { get; set; }

        [DataMember(Name = "ATT_UserLaunchParams")]
        public string ATT_UserLaunchParams { get; set; }

    }

    /// <summary>
    /// Root container for per-user settings, and the only class here whose file access is locked.
    /// </summary>
    [DataContract(Name = "GameSettingsList", Namespace = "")]
    public class GameSettingsList : IxtelinStorable
    {

        [DataMember(Name = "SettingsList")]
        public List<GameSettings> SettingsList { get; set; }

        public GameSettingsList()
            : base()
        {
            // Created here so a new list accepts Add right away.
            SettingsList = new List<GameSettings>();
        }


        /// <summary>
        /// Static, so one lock covers every instance and every filename: a save to one file also
        /// blocks loads of another.
        /// </summary>
        private static ReaderWriterLockSlim settingListLock = new ReaderWriterLockSlim();
        public void Save(string filename, StorageSpecification spec)
        {
            // The write lock is exclusive. It waits for running loads to release their read locks
            // and blocks new ones until the save ends; finally releases it even if SaveStorage
            // throws.
            settingListLock.EnterWriteLock();
            try
            {
                SaveStorage(spec, filename + ".xml");
            }
            finally { settingListLock.ExitWriteLock(); }
        }


        /// <summary>
        /// Takes the shared static lock in read mode, so several loads can run together but none
        /// overlaps a Save in this process. Any exception is swallowed and null is returned, as it
        /// is for a non-GameSettingsList object through the as cast.
        /// </summary>
        public static GameSettingsList Load(string filename, StorageSpecification spec)
        {
            GameSettingsList gameList = null;
            // The lock uses the default no-recursion policy, so calling Load or Save on a thread
            // that already holds it throws LockRecursionException.
            settingListLock.EnterReadLock();
            try
            {
                gameList = LoadObject(typeof(GameSettingsList), spec, filename + ".xml") as GameSettingsList;
            }
            catch
            {
            }
            finally
            {
                // Released in finally, after the empty catch, so a failed read never leaves the
                // lock held.
                settingListLock.ExitReadLock();
            }

            return gameList;
        }

    }


    #endregion
}
