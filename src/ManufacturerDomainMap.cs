/*
 * Maps a free-text manufacturer name to vendor web domains, returning a one-element array on a
 * match and an empty array, never null, otherwise.
 */
using System;

namespace ShortcutsWin
{
    internal static class ManufacturerDomainMap
    {
        public static string[] GetDomains(string manufacturer)
        {
            // Null, empty or whitespace input yields an empty array before any lowercasing.
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return new string[0];
            }

            // Matching is a case-insensitive substring search in a fixed order, and the first hit
            // wins. For example, "Hewlett-Packard Company" lowercases, contains "hewlett" and
            // returns hp.com. A name holding two keywords gets whichever is checked first.
            var normalized = manufacturer.ToLowerInvariant();
            if (normalized.Contains("dell"))
            {
                return new[] { "dell.com" };
            }

            if (normalized.Contains("hewlett") || normalized.Contains("hp"))
            {
                return new[] { "hp.com" };
            }

            if (normalized.Contains("lenovo"))
            {
                return new[] { "lenovo.com" };
            }

            if (normalized.Contains("asus"))
            {
                return new[] { "asus.com" };
            }

            if (normalized.Contains("acer"))
            {
                return new[] { "acer.com" };
            }

            if (normalized.Contains("msi"))
            {
                return new[] { "msi.com" };
            }

            if (normalized.Contains("samsung"))
            {
                return new[] { "samsung.com" };
            }

            if (normalized.Contains("toshiba"))
            {
                return new[] { "toshiba.com" };
            }

            if (normalized.Contains("microsoft"))
            {
                return new[] { "microsoft.com" };
            }

            if (normalized.Contains("gigabyte"))
            {
                return new[] { "gigabyte.com" };
            }

            if (normalized.Contains("huawei"))
            {
                return new[] { "huawei.com" };
            }

            // Names matching no keyword fall through to an empty array.
            return new string[0];
        }
    }
}
