/*
 * Describes one game's catalogue data as an XML data contract: genre, languages, links, player
 * counts, preferred devices and DirectX, play-time totals, purchase model, achievements and age
 * ratings. GameExtInfoList wraps a list of these entries and stores or reloads it through the
 * SaveStorage and LoadObject calls of its IxtelinStorable base. The DataMember names, not the C#
 * property names, set the XML element names, and the empty namespace keeps the elements
 * unqualified. Stored files therefore survive a property rename, but not a change to a DataMember
 * name.
 */
namespace Ixtelin.GameScanner
{
    using Ixtelin.Storage;
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    /// <summary>
    /// There is no constructor, so a new instance starts with null lists, Guid.Empty GUIDs,
    /// DateTime.MinValue and zero-valued enums. DataContractSerializer does not run constructors
    /// either, so any element missing from a file leaves these defaults in place.
    /// </summary>
    [DataContract(Namespace = "", Name = "GameExtendedInfo")]
    public class GameExtendedInfo
    {
        #region "Enums"

        /// <summary>
        /// DataContractSerializer writes enum values by member name. Renaming a member therefore
        /// makes stored files that use the old name fail to load. Each enum numbers its members
        /// from 0 upward, so inserting or reordering members shifts the integer values of every
        /// member after the change. Because 0 is the default, an entry whose genre was never set
        /// reads as ACTION, not OTHER.
        /// </summary>
        public enum GameGenre_T : int
        {
            ACTION = 0,
            ACTION_ADVENTURE,
            ADVENTURE,
            ROLE_PLAYING,
            SIMULATION,
            STRATEGY,
            MMO_ROLE_PLAYING,
            OTHER
        };

        /// <summary>
        /// An unset PaymentModel is 0, which reads as PURCHASE_REQUIRED.
        /// </summary>
        public enum PaymentModel_T : int
        {
            PURCHASE_REQUIRED = 0,
            FREE_TO_PLAY,
            SUBSCRIPTION_REQUIRED
        };

        /// <summary>
        /// UNKNOWN = 0 is the value an unset rating property holds.
        /// </summary>
        public enum RatingESRB_T : int
        {
            UNKNOWN = 0,
            EARLY_CHILDHOOD,
            EVERYONE,
            EVERYONE_10,
            TEEN,
            MATURE,
            ADULTS_ONLY,
            RATING_PENDING
        };

        public enum RatingPEGIAge_T : int
        {
            UNKNOWN = 0,
            THREE,
            SEVEN,
            TWELVE,
            SIXTEEN,
            EIGHTEEN
        };

        public enum RatingPEGIDesc_T : int
        {
            UNKNOWN = 0,
            VIOLENCE,
            BAD_LANGUAGE,
            FEAR,
            SEX,
            DRUGS,
            GAMBLING,
            DISCRIMINATION,
            ONLINE
        };

        /// <summary>
        /// ControlDevices_T and SupportingDevices_T each have a STEERING_WHEEL and a FLIGHT_STICK
        /// member, but they are separate types and are not interchangeable. SuggestingDevices and
        /// PreferControlDevice use ControlDevices_T, while SupportingDevices uses
        /// SupportingDevices_T.
        /// </summary>
        public enum ControlDevices_T : int
        {
            UNKNOWN = 0,
            GAMEPAD,
            KEYBOARD_MOUSE,
            STEERING_WHEEL,
            FLIGHT_STICK,
            TOUCH_SCREEN
        };

        public enum SupportingDevices_T : int
        {
            UNKNOWN = 0,
            X_INPUT,
            DIRECT_INPUT,
            STEERING_WHEEL,
            FLIGHT_STICK,
            R_INPUT
        };

        public enum DirectX_T : int
        {
            UNKNOWN = 0,
            DX9,
            DX10,
            DX11
        };
        #endregion enums

        #region "Game Info Properties (based on spec)"

        #region "Standard Game Properties"
        /// <summary>
        /// Browsable(true) and Description make each property appear in a System.ComponentModel
        /// property grid with this help text. They do not affect serialization.
        /// </summary>
        [DataMember(Name = "_DisplayName")]
        [Description("Display name of the game")]
        [Browsable(true)]
        public string _DisplayName { get; set; }

        /// <summary>
        /// Stays Guid.Empty until assigned. Expansion and special-edition entries point at other
        /// entries through GUIDs of this kind.
        /// </summary>
        [DataMember(Name = "_EntryGUID")]
        [Description("Entry GUID of the game")]
        [Browsable(true)]
        public Guid _EntryGUID { get; set; }

        [DataMember(Name = "_GameID")]
        [Description("Game ID of the game")]
        [Browsable(true)]
        public string _GameID { get; set; }

        [DataMember(Name = "Genre")]
        [Description("Genre of the game")]
        [Browsable(true)]
        public GameGenre_T Genre { get; set; }

        [DataMember(Name = "ReleaseDate")]
        [Description("Release date")]
        [Browsable(true)]
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Null until assigned. A list that is null when saved comes back null after loading, so
        /// readers must check before iterating.
        /// </summary>
        [DataMember(Name = "LangSupported")]
        [Description("Languages supported")]
        [Browsable(true)]
        public List<string> LangSupported { get; set; }

        [DataMember(Name = "LanguagesSupportedWithFullAudio")]
        [Description("Languages supported with full audio support")]
        [Browsable(true)]
        public List<string> LanguagesSupportedWithFullAudio { get; set; }

        [DataMember(Name = "URLHelpFiles")]
        [Description("Storage of the electronic documentation such as game manuals and help files")]
        [Browsable(true)]
        public string URLHelpFiles { get; set; }

        [DataMember(Name = "URLDocuments")]
        [Description("Links to a web-based location for all electronic documentation if the electronic documentation is not directly stored within the database")]
        [Browsable(true)]
        public string URLDocuments { get; set; }

        [DataMember(Name = "URLGameInstaller")]
        [Description("Link to a location for downloading the game installer")]
        [Browsable(true)]
        public string URLGameInstaller { get; set; }

        [DataMember(Name = "NumOfPlayers")]
        [Description("Number of players")]
        [Browsable(true)]
        public int NumOfPlayers { get; set; }

        [DataMember(Name = "OnLineMultiplayer")]
        [Description("Online multiplayer")]
        [Browsable(true)]
        public bool OnLineMultiplayer { get; set; }

        [DataMember(Name = "OfflineMultiplayer")]
        [Description("Offline multiplayer (mode requiring no internet connection for multi-player gaming)")]
        [Browsable(true)]
        public bool OfflineMultiplayer { get; set; }

        /// <summary>
        /// The enum members inside the list are also written by name.
        /// </summary>
        [DataMember(Name = "SupportingDevices")]
        [Description("Devices that are supported")]
        [Browsable(true)]
        public List<SupportingDevices_T> SupportingDevices { get; set; }

        [DataMember(Name = "SuggestingDevices")]
        [Description("Suggesting Devices")]
        [Browsable(true)]
        public List<ControlDevices_T> SuggestingDevices { get; set; }

        [DataMember(Name = "IxtelinCoreSupported")]
        [Description("Ixtelin Core in-game overlay supported")]
        [Browsable(true)]
        public bool IxtelinCoreSupported { get; set; }

        [DataMember(Name = "IxtelinVirtualKeyboardSupported")]
        [Description("Ixtelin virtual keyboard supported")]
        [Browsable(true)]
        public bool IxtelinVirtualKeyboardSupported { get; set; }

        [DataMember(Name = "IxtelinVirtualGamepadSupported")]
        [Description("Ixtelin virtual gamepad supported")]
        [Browsable(true)]
        public bool IxtelinVirtualGamepadSupported { get; set; }

        /// <summary>
        /// The XML element is PreferGameModeEnabled, while the property is PreferGameModeEnable.
        /// Files contain the element name, so only the DataMember name matters for compatibility.
        /// </summary>
        [DataMember(Name = "PreferGameModeEnabled")]
        [Description("Game Mode enabled")]
        [Browsable(true)]
        public bool PreferGameModeEnable { get; set; }

        [DataMember(Name = "PreferDx")]
        [Description("Prefer Dx")]
        [Browsable(true)]
        public DirectX_T PreferDx { get; set; }

        [DataMember(Name = "PreferControlDevice")]
        [Description("Prefer Control Device")]
        [Browsable(true)]
        public ControlDevices_T PreferControlDevice { get; set; }

        [DataMember(Name = "StartTime")]
        [Description("Start Time")]
        [Browsable(true)]
        public int StartTime { get; set; }

        [DataMember(Name = "StopTime")]
        [Description("StopTime")]
        [Browsable(true)]
        public int StopTime { get; set; }
        #endregion Standard Game Properties

        #region "Ixtelin Gain Engine Game Statistics Properties"

        /// <summary>
        /// Each total is a 32-bit int, so its range is that of int.
        /// </summary>
        [DataMember(Name = "LastSessionDuration")]
        [Description("Last Session Duration")]
        [Browsable(true)]
        public int LastSessionDuration { get; set; }

        [DataMember(Name = "Last30DaysSessionTime")]
        [Description("Last 30 days session time total")]
        [Browsable(true)]
        public int Last30DaysSessionTime { get; set; }

        [DataMember(Name = "Last90DaysSessionTime")]
        [Description("Last 90 days session time total")]
        [Browsable(true)]
        public int Last90DaysSessionTime { get; set; }

        [DataMember(Name = "Last1YearSessionTime")]
        [Description("Last 1 year session time total")]
        [Browsable(true)]
        public int Last1YearSessionTime { get; set; }

        [DataMember(Name = "AllTimeSessionTime")]
        [Description("All time session time total")]
        [Browsable(true)]
        public int AllTimeSessionTime { get; set; }

        #endregion Ixtelin Gain Engine Game Statistics Properties

        #region "Purchase & Subscription Properties"

        /// <summary>
        /// Nothing here keeps Expansion and ExpansionOfGUID consistent. A true flag with
        /// Guid.Empty, or the reverse, is stored as given. The same applies to SpecialEdition and
        /// SpecialEditionOfGuid.
        /// </summary>
        [DataMember(Name = "Expansion")]
        [Description("Expansion pack – is the game an expansion of another title")]
        [Browsable(true)]
        public bool Expansion { get; set; }

        [DataMember(Name = "ExpansionOfGUID")]
        [Description("Expansion game signature – GUID to the game for which this game is an expansion")]
        [Browsable(true)]
        public Guid ExpansionOfGUID { get; set; }

        [DataMember(Name = "SpecialEdition")]
        [Description("Special edition – is the game a special edition of another title")]
        [Browsable(true)]
        public bool SpecialEdition { get; set; }

        [DataMember(Name = "SpecialEditionOfGuid")]
        [Description("Special edition – GUID to the game of which this game is a special edition)")]
        [Browsable(true)]
        public Guid SpecialEditionOfGuid { get; set; }

        [DataMember(Name = "PurchaseRequired")]
        [Description("Purchase required flag (must the user pay an up-front cost to license the title))")]
        [Browsable(true)]
        public bool PurchaseRequired { get; set; }

        [DataMember(Name = "SubscriptionRequired")]
        [Description("Subscription required flag (must the user pay a recurring subscription to play the title)")]
        [Browsable(true)]
        public bool SubscriptionRequired { get; set; }

        [DataMember(Name = "InGameTransaction")]
        [Description("In-game transactions flag (does the game support in-game transactions)")]
        [Browsable(true)]
        public bool InGameTransaction { get; set; }

        [DataMember(Name = "InGameVirtualCurrency")]
        [Description("In-game virtual currency flag (does the game support in-game virtual currency)")]
        [Browsable(true)]
        public bool InGameVirtualCurrency { get; set; }

        [DataMember(Name = "URLSignUp")]
        [Description("URL to sign up for and manage a game account")]
        [Browsable(true)]
        public string URLSignUp { get; set; }

        [DataMember(Name = "URLGameTime")]
        [Description("URL to add game time")]
        [Browsable(true)]
        public string URLGameTime { get; set; }

        [DataMember(Name = "URLAddVirtualCurrency")]
        [Description("URL to add virtual currency")]
        [Browsable(true)]
        public string URLAddVirtualCurrency { get; set; }

        /// <summary>
        /// PaymentModel is stored independently of PurchaseRequired and SubscriptionRequired. No
        /// code here derives one from the others.
        /// </summary>
        [DataMember(Name = "PaymentModel")]
        [Description("Payment model including “Free to play”, “Subscription-based”, and “Purchase”")]
        [Browsable(true)]
        public PaymentModel_T PaymentModel { get; set; }

        #endregion Purchase & Subscription

        #region "Achievements"

        [DataMember(Name = "AchievementsSupported")]
        [Description("Achievements support")]
        [Browsable(true)]
        public bool AchievementsSupported { get; set; }

        [DataMember(Name = "AchievementsType")]
        [Description("Type of achievements supported (by 3rd party service) ")]
        [Browsable(true)]
        public string AchievementsType { get; set; }

        #endregion Achievements

        #region "Rating"

        [DataMember(Name = "Rating_ESRB")]
        [Description("ESRB Rating")]
        [Browsable(true)]
        public RatingESRB_T Rating_ESRB { get; set; }

        [DataMember(Name = "Rating_ESRB_Reason")]
        [Description("ESRB Rating reason")]
        [Browsable(true)]
        public string Rating_ESRB_Reason { get; set; }

        [DataMember(Name = "Rating_PEGI_Age")]
        [Description("PEGI Rating Age")]
        [Browsable(true)]
        public RatingPEGIAge_T Rating_PEGI_Age { get; set; }

        /// <summary>
        /// Not a flags enum, so this property holds exactly one descriptor.
        /// </summary>
        [DataMember(Name = "Rating_PEGI_Desc")]
        [Description("PEGI Rating ")]
        [Browsable(true)]
        public RatingPEGIDesc_T Rating_PEGI_Desc { get; set; }

        [DataMember(Name = "Rating_PEGI_Reason")]
        [Description("PEGI Rating reason")]
        [Browsable(true)]
        public string Rating_PEGI_Reason { get; set; }

        #endregion Rating
        #endregion Game Info Properties (based on spec)
    }

    /// <summary>
    /// Wraps the entries in a single root so the whole collection is saved and loaded as one XML
    /// document.
    /// </summary>
    [DataContract(Namespace = "", Name = "GameExtInfoList")]
    public class GameExtInfoList : IxtelinStorable
    {
        [DataMember(Name = "ExtInfoList")]
        public List<GameExtendedInfo> ExtInfoList { get; set; }

        /// <summary>
        /// Only new instances get the empty list. Loading bypasses this constructor, so a file
        /// without an ExtInfoList element yields a null list.
        /// </summary>
        public GameExtInfoList()
        {
            ExtInfoList = new List<GameExtendedInfo>();
        }

        /// <summary>
        /// Appends ".xml" to the name, so callers pass the name without an extension; "games.xml"
        /// would be written as "games.xml.xml". Load appends the same extension, which keeps the
        /// two calls symmetric.
        /// </summary>
        public void Save(string filename, StorageSpecification spec)
        {
            this.SaveStorage(spec, filename + ".xml");
        }

        /// <summary>
        /// Returns null both when LoadObject throws and when the loaded object is not a
        /// GameExtInfoList, because of the "as" cast. A missing file and a corrupt file therefore
        /// look the same to the caller.
        /// </summary>
        public static GameExtInfoList Load(string filename, StorageSpecification spec)
        {
            try
            {
                return LoadObject(typeof(GameExtInfoList), spec, filename + ".xml") as GameExtInfoList;
            }
            catch
            {
                return null;
            }
        }
    }



}
