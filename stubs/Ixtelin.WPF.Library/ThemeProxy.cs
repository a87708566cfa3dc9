// Stand-in for the maker's WPF library (Ixtelin.WPF.Library): turns the system's visual styles off
// for this process, so the windows draw only the program's own styles.
using System;
using System.Runtime.InteropServices;

namespace Ixtelin.WPF.Library
{
    public static class ThemeProxy
    {
        [DllImport("uxtheme.dll")]
        private static extern void SetThemeAppProperties(int flags);

        public static void Disable()
        {
            try
            {
                SetThemeAppProperties(0);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
