using System;
using System.Management;
using System.Runtime.InteropServices;

namespace ShortcutsWin
{
    internal static class DisplayHelper
    {
        private const uint SdcTopologyExtend = 0x00000004;
        private const uint SdcApply = 0x00000080;

        [DllImport("user32.dll")]
        private static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

        /// <summary>
        /// Counts the monitors that WMI knows. On a WMI failure the count read so far is returned.
        /// </summary>
        public static int GetConnectedMonitorCount()
        {
            var count = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Monitor'"))
                {
                    foreach (ManagementObject monitor in searcher.Get())
                    {
                        count++;
                    }
                }
            }
            catch
            {
                return count;
            }

            return count;
        }

        /// <summary>
        /// Sets the display topology to Extend. Returns the Windows result code; 0 is success.
        /// </summary>
        public static int SetExtendMode()
        {
            return SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SdcTopologyExtend | SdcApply);
        }
    }
}
