/*
 * Binds a Steam app manifest's id, install folder, name and user config; unlike the app-info
 * contracts, it sets no empty Namespace.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "appstate")]
    public class SteamAppManifest
    {
        [DataMember(Name = "appid")]
        public string AppId { get; set; }

        [DataMember(Name = "installdir")]
        public string InstallDirectory { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "userconfig")]
        public SteamUserConfig UserConfig { get; set; }
    }
}
