// Stand-in for the maker's WPF library (Ixtelin.WPF.Library): string resources, the Windows start
// entry and the installed Internet Explorer version.
using System;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace Ixtelin.WPF.Library
{
    public static class UtilityHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>The string that the application resources hold under key; null when none does.</summary>
        public static string GetStringResources(string key)
        {
            return Application.Current == null ? null : Application.Current.TryFindResource(key) as string;
        }

        /// <summary>Adds or removes the current user's Run entry that starts this exe with the StartWithWindows argument.</summary>
        public static void StartWithWindows(bool start)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                string name = entry.GetName().Name;
                if (start)
                {
                    key.SetValue(name, string.Format("\"{0}\" StartWithWindows", entry.Location));
                }
                else
                {
                    key.DeleteValue(name, false);
                }
            }
        }

        /// <summary>The major version of the installed Internet Explorer; 0 when none is found.</summary>
        public static int GetCurrentIEMajorVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                if (key == null)
                {
                    return 0;
                }
                // IE 10 and later keep their version in svcVersion; Version then reads 9.x.
                string version = (key.GetValue("svcVersion") ?? key.GetValue("Version")) as string;
                Version parsed;
                return version != null && Version.TryParse(version, out parsed) ? parsed.Major : 0;
            }
        }
    }
}
