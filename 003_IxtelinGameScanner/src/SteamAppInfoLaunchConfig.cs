/*
 * Binds a launch entry's target architecture and OS list, which GetLaunchData compares ignoring
 * case.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "config", Namespace = "")]
    public class SteamAppInfoLaunchConfig
    {
        [DataMember(Name="osarch")]
        public string OSArch { get; set; }

        [DataMember(Name = "oslist")]
        public string OSList { get; set; }
    }

}
