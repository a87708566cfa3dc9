/*
 * Binds one Battle.net game's fields: current version, install folder, a launch path plus a
 * separate launch path for the 64 binary, product, region and uid. CurrentVersion is bound as a
 * float, not as a string.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "game", Namespace = "")]
    public class BattleNetGameData
    {
        [DataMember(Name = "current_version")]
        public float CurrentVersion { get; set; }

        [DataMember(Name = "install_dir")]
        public string InstallDir { get; set; }

        [DataMember(Name = "binary_launch_path")]
        public string LaunchPath { get; set; }

        [DataMember(Name = "binary_launch_path64")]
        public string LaunchPath64 { get; set; }

        [DataMember(Name = "product")]
        public string Product { get; set; }

        [DataMember(Name = "region")]
        public string Region { get; set; }

        [DataMember(Name = "uid")]
        public string Uid { get; set; }
    }
}
