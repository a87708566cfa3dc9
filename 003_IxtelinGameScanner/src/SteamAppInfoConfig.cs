/*
 * Binds the app-info config, with its install folder and launch block; once deserialized, forward
 * slashes in InstallDir are rewritten as backslashes.
 */
using System;
using System.Linq;

namespace Ixtelin.GameScanner
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Name = "config", Namespace = "")]
    public class SteamAppInfoConfig
    {
        [DataMember(Name = "installdir")]
        public string InstallDir { get; set; }

        [DataMember(Name = "launch")]
        public SteamAppInfoLaunch Launch { get; set; }

        /// <summary>
        /// Runs after the members are filled; a null, empty or slash-free InstallDir is left as it
        /// is.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (!string.IsNullOrEmpty(this.InstallDir) && this.InstallDir.Contains("/"))
            { 
                this.InstallDir = this.InstallDir.Replace("/", "\\\\");
            }
        }
    }
}
