using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing;
using Microsoft.Win32;
using System.Reflection;

#if LOG4NET
using Ixtelin.Emily.Common;
#endif

namespace Ixtelin.UpdateManagerUI
{
    public static class Utilities
    {
        static readonly Ixtelin.Emily.Common.ILogger _logger = new Ixtelin.Emily.Common.Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Retrieves the Icon from the executing assembly
        /// </summary>
        /// <returns>The applications icon</returns>
        public static System.Drawing.Icon GetAssemblyIcon()
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                return new System.Drawing.Icon(assembly.GetManifestResourceStream("Ixtelin.UpdateManagerUI.Resources.Ixtelin_Application.ico"));
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
                return null;
            }
        }
    
        public static bool InTabletMode
        {
            get
            {
                return ((int?) Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell", "TabletMode", 0) ?? 0) == 1;
            }
        }
    }
}
