/*
 * Binds a Steam app-info record and picks the launch entry that best fits a given OS and
 * architecture. GetLaunchData walks every property of Config.Launch by reflection and prefers an
 * entry that matches both OS and architecture. Failing that, it falls back to OS-only, then
 * architecture-only, then any-entry matches. It returns null when there is no config, no launch
 * block or no non-null entry.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract(Name = "AppInfo", Namespace = "")]
    public class SteamAppInfo
    {
        [DataMember(Name = "common")]
        public SteamAppInfoCommon Common { get; set; }

        [DataMember(Name = "config")]
        public SteamAppInfoConfig Config { get; set; }

        /// <summary>
        /// os is compared with each entry's OSList, and osArch with its OSArch; when osArch is null
        /// or empty, the machine's bitness is used as "64" or "32". Both comparisons ignore case.
        /// E.g. on a 64-bit OS with osArch omitted, an entry {windows, no arch} matches by OS only,
        /// while {windows, 64} matches both and is returned at once.
        /// </summary>
        public SteamAppInfoLaunchData GetLaunchData(string os, string osArch = null)
        {
            string binaryType = osArch;

            if (string.IsNullOrEmpty(osArch))
            {
                binaryType = System.Environment.Is64BitOperatingSystem ? "64" : "32";
            }

            SteamAppInfoLaunchData launchData = null;
            SteamAppInfoLaunchData launchDataAnyLinux = null;
            List<SteamAppInfoLaunchData> osMatchedLaunchDatas = new List<SteamAppInfoLaunchData>();
            List<SteamAppInfoLaunchData> archMatchedLaunchDatas = new List<SteamAppInfoLaunchData>();

            if (this.Config != null && this.Config.Launch != null)
            {
                PropertyInfo[] properties = this.Config.Launch.GetType().GetProperties();


                foreach (PropertyInfo pInfo in properties)
                {
                    try
                    {
                        // Any failure in an iteration, such as a non-null property value of
                        // another type or a null os, is swallowed by the catch below, and that
                        // entry takes no part in matching.
                        SteamAppInfoLaunchData tempLaunchData = (SteamAppInfoLaunchData)pInfo.GetValue(this.Config.Launch, null);

                        // Keeps the first non-null entry whatever its config, as the last
                        // fallback.
                        if (launchDataAnyLinux == null && tempLaunchData != null)
                        {
                            launchDataAnyLinux = tempLaunchData;
                        }

                        if (tempLaunchData != null)
                        {
                            if (tempLaunchData.Config != null)
                            {
                                // Save LaunchData results for later processing
                                if (os.Equals(tempLaunchData.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // An entry with no OSArch counts as 32-bit, so it satisfies a
                                    // "32" request but never a "64" one.
                                    if (binaryType.Equals(tempLaunchData.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) ||
                                        (binaryType.Equals("32") && String.IsNullOrEmpty(tempLaunchData.Config.OSArch)))
                                    {
                                        launchData = tempLaunchData;
                                        // The first full match ends the search, and later entries
                                        // are not examined.
                                        break;
                                    } 
                                }
                                // Reached only when the entry is not a full match, so these lists
                                // hold partial matches for the fallback below.
                                if (os.Equals(tempLaunchData.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    osMatchedLaunchDatas.Add(tempLaunchData);
                                }
                                if (binaryType.Equals(tempLaunchData.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) ||
                                        (binaryType.Equals("32") && String.IsNullOrEmpty(tempLaunchData.Config.OSArch)))
                                {
                                    archMatchedLaunchDatas.Add(tempLaunchData);
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Continue
                    }
                }


                // Without an entry matching both OS and architecture, take the first OS match,
                // then the first architecture match, then the first launch data found at all
                if (launchData == null)
                {
                    launchData = osMatchedLaunchDatas.FirstOrDefault() ?? archMatchedLaunchDatas.FirstOrDefault() ?? launchDataAnyLinux;
                }

            }
            return launchData;
        }
    }
}
