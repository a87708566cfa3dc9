/*
 * Data contract pairing a process id and path with a second id and path, serialized under the
 * lowercase names given in each DataMember attribute.
 */
namespace Ixtelin.GameScanner
{
    using System.Runtime.Serialization;

    [DataContract(Name = "ChildStartPathPid", Namespace = "")]
    public class ChildStartPathPid
    {
        [DataMember(Name = "pid")]
        public uint pid { get; set; }

        [DataMember(Name = "path")]
        public string path { get; set; }

        [DataMember(Name = "gamePid")]
        public uint gamePid { get; set; }

        [DataMember(Name = "gamePath")]
        public string gamePath { get; set; } 
    }
}
