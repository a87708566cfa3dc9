/*
 * Binds the user config nested in an app manifest, namely game id, language and name; its contract
 * sets no empty Namespace.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "userconfig")]
    public class SteamUserConfig
    {
        [DataMember(Name = "gameid")]
        public string GameId { get; set; }

        [DataMember(Name = "language")]
        public string Language { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
