// Stand-in for the agent's download from its server: copies a file:// URL, or http on this
// machine, to the file's local path in the temp folder.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.framework.Communication.DataStructures
{
    public class WorkPayload
    {
    }

    /// <summary>
    /// A file to download: its URL, expected size and SHA-1, and where it is kept.
    /// </summary>
    public class FileDescription
    {
        public FileDescription(string url)
        {
            Url = url;
            LocalPath = Path.Combine(Utility.GetTempFolder(), Path.GetFileName(new Uri(url).LocalPath));
        }

        internal string Url { get; }

        /// <summary>
        /// SHA-1 of the file, hex.
        /// </summary>
        public string Checksum { get; set; }

        public long Size { get; set; }

        public string LocalPath { get; }

        /// <summary>
        /// True when the file exists, has Size bytes and its SHA-1 is Checksum, case ignored.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!File.Exists(LocalPath) || new FileInfo(LocalPath).Length != Size)
                {
                    return false;
                }
                using (FileStream stream = File.OpenRead(LocalPath))
                using (SHA1 sha1 = SHA1.Create())
                {
                    return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty).Equals(Checksum, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}

namespace dradaria.agent.framework.Communication
{
    public enum DownloadType
    {
        ScriptDependency
    }

    public class AbstractDownloader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AbstractDownloader));

        public static AbstractDownloader Instance { get; } = new AbstractDownloader();

        /// <summary>
        /// Copies the file's URL to its LocalPath; false on failure. The payload, type and the two
        /// flags are not used by the stand-in.
        /// </summary>
        public bool GetResource(WorkPayload payload, FileDescription file, DownloadType type, bool flag1, bool flag2)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(file.Url, file.LocalPath);
                }
                Log.InfoFormat("Downloaded {0} to {1}", file.Url, file.LocalPath);
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to download {0}: {1}", file.Url, e.Message);
                return false;
            }
        }
    }
}
