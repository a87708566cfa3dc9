/*
 * Defines data contracts for a list of last-played games and for game import entries. GameInfo
 * carries four identifying values, and GameLastPlayedInfo pairs one GameInfo with a timestamp.
 * GameLastPlayedList holds those pairs and saves or loads them through its IxtelinStorable base
 * under a name ending in ".xml". ImportGameInfo pairs a GameInfo with an ActionType. Every
 * contract uses an empty XML namespace, so element names are exactly the Name values given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ixtelin.Storage;


namespace Ixtelin.GameScanner
{
    #region Import List Data

        /// <summary>
        /// Its DataMember names match the INFO_ members of GameSettings, so values copy across one
        /// to one.
        /// </summary>
        [DataContract(Name = "GameInfo", Namespace = "")]
        public class GameInfo
        {
            [DataMember(Name = "INFO_DisplayName")]
            public string INFO_DisplayName { get; set; }

            [DataMember(Name = "INFO_EntryGUID")]
            public Guid INFO_EntryGUID { get; set; }

            [DataMember(Name = "INFO_GameID")]
            public string INFO_GameID { get; set; }

            [DataMember(Name = "INFO_LaunchExe")]
            public string INFO_LaunchExe { get; set; }
        };

        [DataContract(Name = "GameLastPlayedInfo", Namespace = "")]
        public class GameLastPlayedInfo 
        {
            public GameLastPlayedInfo()
            {
                GameInfo = new GameInfo();
                // new DateTime() is DateTime.MinValue, so an entry reads as that value until a
                // real time is assigned.
                this.LastPlayedDateTime = new DateTime();
            }

            [DataMember(Name = "GameInfo")]
            public GameInfo GameInfo { get; set; }

            [DataMember(Name = "LastPlayedDateTime")]
            public DateTime LastPlayedDateTime { get; set; }
        };

        [DataContract(Name = "GameLastPlayedList", Namespace = "")]
        public class GameLastPlayedList : IxtelinStorable
        {
            [DataMember(Name = "LastPlayedList")]
            public List<GameLastPlayedInfo> LastPlayedList { get; set; }

            public GameLastPlayedList()
                : base()
            {
                LastPlayedList = new List<GameLastPlayedInfo>();
            }

            public void Save(string filename, StorageSpecification spec)
            {
                // The suffix is appended unconditionally: "recent" becomes "recent.xml", and
                // "recent.xml" becomes "recent.xml.xml".
                SaveStorage(spec, filename + ".xml");
            }


            public static GameLastPlayedList Load(string filename, StorageSpecification spec)
            {
                GameLastPlayedList gameList = null;
                try
                {
                    // Any exception is swallowed, and the as cast yields null for an object of
                    // another type, so callers get null on every failure and must check it.
                    gameList = LoadObject(typeof(GameLastPlayedList), spec, filename + ".xml") as GameLastPlayedList;
                }
                catch
                {
                }

                return gameList;
            }

        };


        [DataContract(Name = "ImportGameInfo", Namespace = "")]
        public class ImportGameInfo
        {
            /// <summary>
            /// Serialized by member name, so renaming a member stops stored entries from reading
            /// back.
            /// </summary>
            public enum ActionType
            {
                NONE,
                ADD,
                REMOVE,
                CLEAR_ALL,
                OVL_ON,
                OVL_OFF
            };
			
            public ImportGameInfo()
            {
                GameInfo = new GameInfo();
                Action = ActionType.NONE;
            }

            [DataMember(Name = "GameInfo")]
            public GameInfo GameInfo { get; set; }

            [DataMember(Name = "Action")]
            public ActionType Action { get; set; }
        };

    
    #endregion
}
