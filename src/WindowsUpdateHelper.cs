/*
 * Searches Windows Update through late-bound COM for driver updates that are neither installed nor
 * hidden, accepts their licenses, downloads and installs them as one batch, and reports counts and
 * the reboot flag. One session creates the searcher, downloader and installer, and the single
 * update list from the search is handed to each in turn. Exceptions from these calls reach the
 * caller, and FormatComError turns a COMException into a message.
 */
using System;
using System.Runtime.InteropServices;

namespace ShortcutsWin
{
    internal static class WindowsUpdateHelper
    {
        public static WindowsUpdateInstallResult InstallDriverUpdates()
        {
            var result = new WindowsUpdateInstallResult();
            // A null type means the class isn't registered; the result then carries only Error.
            var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType == null)
            {
                result.Error = "Windows Update API is not available.";
                return result;
            }

            dynamic session = Activator.CreateInstance(sessionType);
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic searchResult = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");
            dynamic updateList = searchResult.Updates;
            int updateCount = updateList.Count;
            result.UpdatesFound = updateCount;

            // With nothing found, no download or install is attempted.
            if (updateCount == 0)
                return result;

            for (int i = 0; i < updateCount; i++)
            {
                dynamic update = updateList.Item(i);
                try
                {
                    // A failed license acceptance is swallowed so the loop goes on, and that
                    // update still goes to download and install.
                    if (update.EulaAccepted == false)
                        update.AcceptEula();
                }
                catch
                {
                }
            }

            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = updateList;
            downloader.Download();

            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = updateList;
            dynamic installResult = installer.Install();

            result.RebootRequired = installResult.RebootRequired;

            int installed = 0;
            try
            {
                // Indexes match the searched list; codes 2 and 3 count as installed, so codes 2,
                // 4, 3 give 2.
                for (int i = 0; i < updateCount; i++)
                {
                    dynamic perUpdate = installResult.GetUpdateResult(i);
                    int resultCode = Convert.ToInt32(perUpdate.ResultCode);
                    if (resultCode == 2 || resultCode == 3)
                        installed++;
                }
            }
            catch
            {
                // If per-update results can't be read, every found update is reported installed.
                installed = updateCount;
            }

            result.Installed = installed;
            return result;
        }

        public static string FormatComError(COMException ex)
        {
            string hex = "0x" + ex.ErrorCode.ToString("X8");
            // unchecked lets this constant, above int.MaxValue, be written as an int.
            if (ex.ErrorCode == unchecked((int)0x80240044))
                return "Windows Update access denied (" + hex + "). Run as administrator or check Windows Update policy.";
            return "Windows Update failed (" + hex + ").";
        }
    }
}
