/*
 * Maps the running system's platform and version numbers onto OSVersion; SystemVersion reads
 * Environment.OSVersion afresh on each access.
 */
using System;
using Ixtelin.Kel.Model.System;

namespace Ixtelin.Kel.Services.WindowsSystem
{
    public static class SystemInfo
    {
        public static OSVersion SystemVersion
        {
            get { return GetSystemVersion(Environment.OSVersion); }
        }

        /// <summary>
        /// 5.1 and 5.2 XP, 6.0 Vista, 6.1 Seven, 6.2 Eight, 6.3 EightPointOne, 10 Ten; anything
        /// else, and any system but Windows NT, is Unknown.
        /// </summary>
        public static OSVersion GetSystemVersion(OperatingSystem os)
        {
            // Checked first, so version numbers from other platforms are never read as Windows
            // releases.
            if (os.Platform != PlatformID.Win32NT)
            {
                return OSVersion.Unknown;
            }
            Version version = os.Version;
            switch (version.Major)
            {
                case 5:
                    // For example, 5.0 gives Unknown, while both 5.1 and 5.2 give XP.
                    return version.Minor >= 1 ? OSVersion.XP : OSVersion.Unknown;
                case 6:
                    switch (version.Minor)
                    {
                        case 0: return OSVersion.Vista;
                        case 1: return OSVersion.Seven;
                        case 2: return OSVersion.Eight;
                        case 3: return OSVersion.EightPointOne;
                    }
                    // A minor of 4 or higher falls out of the inner switch to here.
                    return OSVersion.Unknown;
                case 10:
                    // Any minor counts, so both 10.0 and 10.5 give Ten.
                    return OSVersion.Ten;
                default:
                    return OSVersion.Unknown;
            }
        }
    }
}
