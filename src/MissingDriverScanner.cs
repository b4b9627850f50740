/*
 * Reads Plug and Play data from WMI through System.Management. One method collects devices
 * reporting problem code 28, and the other lists every signed driver with its provider, version
 * and INF. Both dispose each returned object as it is visited. Both also catch any failure and
 * return whatever rows were gathered before it rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace ShortcutsWin
{
    internal static class MissingDriverScanner
    {
        public static List<MissingDriverInfo> GetMissingDrivers()
        {
            var results = new List<MissingDriverInfo>();
            try
            {
                // The WQL filter already drops devices without a problem code; the loop still
                // checks each code itself.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID, HardwareID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode != 0"))
                using (var devices = searcher.Get())
                {
                    foreach (ManagementObject device in devices)
                    using (device)
                    {
                        var code = 0;
                        try
                        {
                            // A missing value becomes 0 and an unconvertible one is caught and
                            // also treated as 0, so such devices are skipped.
                            code = Convert.ToInt32(device["ConfigManagerErrorCode"] ?? 0);
                        }
                        catch
                        {
                            code = 0;
                        }

                        if (code == 0)
                        {
                            continue;
                        }

                        // Only problem code 28 is kept, which Windows reports when a device's
                        // driver is not installed; other problem codes are skipped.
                        if (code != 28)
                        {
                            continue;
                        }

                        var name = Convert.ToString(device["Name"]) ?? "";
                        var pnpId = Convert.ToString(device["PNPDeviceID"]) ?? "";
                        var hardwareId = "";
                        try
                        {
                            // HardwareID is an array and only its first entry is stored; a
                            // missing, empty or non-array value leaves an empty string.
                            var hardwareIds = device["HardwareID"] as string[];
                            if (hardwareIds != null && hardwareIds.Length > 0)
                            {
                                hardwareId = hardwareIds[0];
                            }
                        }
                        catch
                        {
                            hardwareId = "";
                        }

                        results.Add(new MissingDriverInfo
                        {
                            Name = name,
                            HardwareId = hardwareId,
                            PnpDeviceId = pnpId,
                            ProblemCode = code
                        });
                    }
                }
            }
            catch
            {
                // A WMI failure partway through returns the devices found so far, possibly none,
                // so callers never see the exception.
                return results;
            }

            return results;
        }

        public static List<InstalledDriverInfo> GetInstalledDrivers()
        {
            var results = new List<InstalledDriverInfo>();
            try
            {
                // Every row is kept unfiltered; properties WMI leaves null end up as empty
                // strings, so callers need no null checks.
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceName, DriverProviderName, DriverVersion, InfName, Manufacturer FROM Win32_PnPSignedDriver"))
                using (var drivers = searcher.Get())
                {
                    foreach (ManagementObject driver in drivers)
                    using (driver)
                    {
                        results.Add(new InstalledDriverInfo
                        {
                            DeviceName = Convert.ToString(driver["DeviceName"]) ?? "",
                            Provider = Convert.ToString(driver["DriverProviderName"]) ?? "",
                            Version = Convert.ToString(driver["DriverVersion"]) ?? "",
                            InfName = Convert.ToString(driver["InfName"]) ?? "",
                            Manufacturer = Convert.ToString(driver["Manufacturer"]) ?? ""
                        });
                    }
                }
            }
            catch
            {
                // As above, errors yield the partial list, which the form reports as a lower
                // count.
                return results;
            }

            return results;
        }
    }
}
