/*
 * Binds Steam's library-folder list, in which extra libraries appear under the keys "1" to "7",
 * and flattens them into one list.
 */
using System.Collections.Generic;

namespace Ixtelin.GameScanner
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Name = "libraryfolders")]
    public class SteamLibraryFolders
    {
        [DataMember(Name = "contentstatsid")]
        public string ContentStatsID { get; set; }

        [DataMember(Name = "1")]
        public string LibraryFolder1 { get; set; }

        [DataMember(Name = "2")]
        public string LibraryFolder2 { get; set; }

        [DataMember(Name = "3")]
        public string LibraryFolder3 { get; set; }

        [DataMember(Name = "4")]
        public string LibraryFolder4 { get; set; }

        [DataMember(Name = "5")]
        public string LibraryFolder5 { get; set; }

        [DataMember(Name = "6")]
        public string LibraryFolder6 { get; set; }

        [DataMember(Name = "7")]
        public string LibraryFolder7 { get; set; }

        /// <summary>
        /// Has no DataMember, so it is not filled from the data, and it is left out of
        /// GetLibraryFolders1To7's result.
        /// </summary>
        public string MainLibraryFolder { get; set; }

        [DataMember(Name = "timenextstatsreport")]
        public string TimeNextStatsReport { get; set; }

        /// <summary>
        /// Returns folders 1 to 7 in key order, skipping null or empty ones and keeping duplicates;
        /// e.g. with 1 and 3 set and 2 empty, the list holds folder 1 and then folder 3. It never
        /// returns null, and with no folders set the list is empty.
        /// </summary>
        public ICollection<string> GetLibraryFolders1To7()
        {
            List<string> list = new List<string>();
            if(!string.IsNullOrEmpty(this.LibraryFolder1))
            {
                list.Add(this.LibraryFolder1);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder2))
            {
                list.Add(this.LibraryFolder2);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder3))
            {
                list.Add(this.LibraryFolder3);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder4))
            {
                list.Add(this.LibraryFolder4);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder5))
            {
                list.Add(this.LibraryFolder5);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder6))
            {
                list.Add(this.LibraryFolder6);
            }
            if (!string.IsNullOrEmpty(this.LibraryFolder7))
            {
                list.Add(this.LibraryFolder7);
            }
            return list;
        }

    }
}
