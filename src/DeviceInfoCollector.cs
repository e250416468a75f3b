/*
 * Gathers the OS version, bitness, processor count, UI culture, time zone and primary screen size
 * on a thread-pool thread. The results go into a dictionary keyed by camel-case names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeTo
{
    /// <summary>
    /// Plain facts about this computer for the page's getDeviceInfo().
    /// </summary>
    internal static class DeviceInfoCollector
    {
        public static Task<Dictionary<string, object>> GetSnapshotAsync()
        {
            // Task.Run keeps the lookups off the caller's thread.
            return Task.Run(() =>
            {
                // Bounds covers the whole primary screen in pixels, including the taskbar area.
                var screen = Screen.PrimaryScreen.Bounds;
                return new Dictionary<string, object>
                {
                    ["osVersion"] = Environment.OSVersion.VersionString,
                    ["is64BitOperatingSystem"] = Environment.Is64BitOperatingSystem,
                    ["processorCount"] = Environment.ProcessorCount,
                    ["language"] = CultureInfo.CurrentUICulture.Name,
                    ["timeZone"] = TimeZoneInfo.Local.Id,
                    ["screenWidth"] = screen.Width,
                    ["screenHeight"] = screen.Height
                };
            });
        }
    }
}
