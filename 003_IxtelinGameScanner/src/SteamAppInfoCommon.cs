/*
 * Binds the app's common fields, namely client icon, game id and name, all as strings.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "common", Namespace = "")]
    public class SteamAppInfoCommon
    {
        [DataMember(Name = "clienticon")]
        public string ClientIcon { get; set; }

        [DataMember(Name = "gameid")]
        public string GameId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
