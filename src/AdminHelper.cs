using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace ShortcutsWin
{
    internal static class AdminHelper
    {
        public static bool IsRunningAsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Starts this program again through the UAC prompt. False when the prompt was declined or
        /// the start failed.
        /// </summary>
        public static bool TryRelaunchAsAdmin()
        {
            try
            {
                var startInfo = new ProcessStartInfo(Application.ExecutablePath)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
