/*
 * Holds the app-info launch block as sixteen fixed slots bound to the keys "0" through "15"; a key
 * outside that range has no property to bind to. GetLaunchData reads these slots by reflection
 * over all public properties, so any property added here becomes a candidate. A non-null value of
 * another type fails the cast there and is skipped.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "launch", Namespace = "")]
    public class SteamAppInfoLaunch
    {
        /// <summary>
        /// A slot may be null; GetLaunchData considers only the non-null ones.
        /// </summary>
        [DataMember(Name = "0")]
        public SteamAppInfoLaunchData LaunchData0 { get; set; }

        [DataMember(Name = "1")]
        public SteamAppInfoLaunchData LaunchData1 { get; set; }

        [DataMember(Name = "2")]
        public SteamAppInfoLaunchData LaunchData2 { get; set; }

        [DataMember(Name = "3")]
        public SteamAppInfoLaunchData LaunchData3 { get; set; }

        [DataMember(Name = "4")]
        public SteamAppInfoLaunchData LaunchData4 { get; set; }

        [DataMember(Name = "5")]
        public SteamAppInfoLaunchData LaunchData5 { get; set; }

        [DataMember(Name = "6")]
        public SteamAppInfoLaunchData LaunchData6 { get; set; }

        [DataMember(Name = "7")]
        public SteamAppInfoLaunchData LaunchData7 { get; set; }

        [DataMember(Name = "8")]
        public SteamAppInfoLaunchData LaunchData8 { get; set; }

        [DataMember(Name = "9")]
        public SteamAppInfoLaunchData LaunchData9 { get; set; }

        [DataMember(Name = "10")]
        public SteamAppInfoLaunchData LaunchData10 { get; set; }

        [DataMember(Name = "11")]
        public SteamAppInfoLaunchData LaunchData11 { get; set; }

        [DataMember(Name = "12")]
        public SteamAppInfoLaunchData LaunchData12 { get; set; }

        [DataMember(Name = "13")]
        public SteamAppInfoLaunchData LaunchData13 { get; set; }

        [DataMember(Name = "14")]
        public SteamAppInfoLaunchData LaunchData14 { get; set; }

        [DataMember(Name = "15")]
        public SteamAppInfoLaunchData LaunchData15 { get; set; }
    }
}
