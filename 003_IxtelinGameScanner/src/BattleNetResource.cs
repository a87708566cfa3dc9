/*
 * Middle layer between BattleNetData and the game fields, bound under "game".
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "resource", Namespace = "")]
    public class BattleNetResource
    {
        [DataMember(Name = "game")]
        public BattleNetGameData GameData { get; set; }
    }
}
