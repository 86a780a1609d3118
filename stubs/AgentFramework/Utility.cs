// Stand-in for the agent's framework: its folders, the feature zip's extraction and the boot time.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        /// <summary>
        /// The parent of the bin folder that holds the agent's assemblies.
        /// </summary>
        public static string ApplianceBaseDirectory => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

        /// <summary>
        /// ApplianceBaseDirectory/Temp, created when missing.
        /// </summary>
        public static string GetTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(ApplianceBaseDirectory, "Temp")).FullName;
        }

        /// <summary>
        /// Extracts the zip into the temp folder, overwriting what is there; false, logged, on any failure.
        /// </summary>
        public static bool ExtractS1FeatureZip(string zipPath, IAgentLog logger)
        {
            try
            {
                string tempFolder = GetTempFolder();
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.Length > 0))
                    {
                        string target = Path.Combine(tempFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ExtractS1FeatureZip: failed to extract {0}: {1}", zipPath, e.Message);
                }
                return false;
            }
        }
    }

    public static class SystemTicks
    {
        /// <summary>
        /// This machine's boot time in local time, from the kernel's btime line in /proc/stat.
        /// </summary>
        public static DateTime GetSystemStartupTime()
        {
            string bootLine = File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ", StringComparison.Ordinal));
            long bootSeconds = long.Parse(bootLine.Substring("btime ".Length).Trim(), CultureInfo.InvariantCulture);
            return DateTimeOffset.FromUnixTimeSeconds(bootSeconds).LocalDateTime;
        }
    }
}
