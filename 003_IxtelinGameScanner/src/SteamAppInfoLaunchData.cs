/*
 * Binds one launch entry: its OS and architecture config, a description and the executable path.
 * After deserialization, forward slashes in the executable path are rewritten as backslashes.
 */
using System;
using System.Runtime.Serialization;
using System.Linq;

namespace Ixtelin.GameScanner
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Name = "LaunchData", Namespace = "")]
    public class SteamAppInfoLaunchData
    {
        [DataMember(Name = "config")]
        public SteamAppInfoLaunchConfig Config { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "executable")]
        public string Executable { get; set; }

        /// <summary>
        /// A null, empty or slash-free Executable is left unchanged.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (!string.IsNullOrEmpty(this.Executable) && this.Executable.Contains("/"))
            {
                this.Executable = this.Executable.Replace("/", "\\\\");
            }
        }


    }
}
