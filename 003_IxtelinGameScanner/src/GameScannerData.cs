/*
 * Declares an application table keyed by the AppName enum, plus two contracts that pair a
 * GameSignature with either a process id or a file path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Ixtelin.Storage;


namespace Ixtelin.GameScanner
{
    #region Application Manager Data





    public class AppManager
    {
        public enum AppName
        {
            Emily,
            Heidi,
            IxtelinComms,
            Mel,
            Kel,
            RzCloudInstaller,
            SBApps,
            Kel2,
            GameScanner,
            Rig,
            /// <summary>
            /// Custom is fixed at 255, clear of the 0 to 9 range the other members take.
            /// </summary>
            Custom = 255
        }

        /// <summary>
        /// AppParams is a struct, so AppObj[key] returns a copy; to change a folder, assign a whole
        /// new AppParams to that key.
        /// </summary>
        public struct AppParams
        {
            public String app_PerUserFolder;
            public String app_AllUserFolder;
            public String uniqueID;
        }

        // You can access your parameters like this:
        // MyManager.AppObj[AppManager.AppName.Emily].app_PerUserFolder

        public Dictionary<AppName, AppParams> AppObj = new Dictionary<AppName, AppParams>();
        public String app_PerUserFolderLast;
        public String app_AllUserFolderLast;
        public String uniqueIDLast;
    }

    #endregion


    #region GameManagerServer Game List Data
    [DataContract(Name = "GameSignatureWithPid", Namespace = "")]
    public class GameSignatureWithPid
    {
        [DataMember(Name = "signature")]
        public GameSignature signature { get; set; }
        [DataMember(Name = "pid")]
        public uint pid { get; set; }
    }

    [DataContract(Name = "GameSignatureWithPath", Namespace = "")]
    public class GameSignatureWithPath
    {
        [DataMember(Name = "signature")]
        public GameSignature signature { get; set; }
        [DataMember(Name = "path")]
        public string path { get; set; }
    }
    #endregion
}
