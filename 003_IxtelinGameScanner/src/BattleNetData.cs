/*
 * Top-level Battle.net record; its resource member wraps the game data.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class BattleNetData
    {
        [DataMember(Name = "resource")]
        public BattleNetResource Resource { get; set; }
    }
}
