/*
 * Fetches the feature zip named in the LWT configuration and confirms it with a SHA-256 hash
 * against the configured value. A local copy is reused when its FileDescription reports it valid;
 * otherwise it is deleted and downloaded again. A process-wide lock serializes calls, so two
 * callers never download or delete the file at the same time. The download itself is handed to the
 * shared AbstractDownloader. The file path comes back through an out parameter, which stays empty
 * when the URL is missing or an exception occurs.
 */
using System;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication;
using dradaria.agent.framework.Communication.DataStructures;
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography;
using LightWeightIntegration.Interfaces;
namespace LightWeightIntegration
{
    public class LwtDownloader : ILwtDownloader
    {
        /// <summary>
        /// Static and set by every constructor call, so all instances log through the logger passed
        /// most recently.
        /// </summary>
        private static IAgentLog _logger;
        /// <summary>
        /// Static, so one lock is shared by every downloader instance in the process.
        /// </summary>
        private static readonly object DownloadLock = new object();
        private ILwtConfig _ilwtConfig;
        public LwtDownloader(IAgentLog logger)
        {
            _logger = logger;
            _ilwtConfig = LwtConfig.Instance;
            

        }
        /// <summary>
        /// Returns true only when the file passes both FileDescription.IsValid and the SHA-256
        /// comparison. Any exception is logged as a warning and yields false with an empty path.
        /// </summary>
        public bool DownloadFeatureZip(out string downloadedContentLocation)
        {
            lock (DownloadLock)
            {
                downloadedContentLocation = String.Empty;
                _logger.WarnFormat("LWTFeatureZipDownloader -- DownloadContent -- start");
                try
                {
                    if (String.IsNullOrEmpty(_ilwtConfig.DownloadUrl))
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error("DownloadFeatureZip: Invalid download location - unable to execute download step.");
                        }
                        return (false);
                    }
                    var fileDescription = new FileDescription(_ilwtConfig.DownloadUrl);
                    // The expected SHA-1 and size are set on the description before IsValid is
                    // first read.
                    fileDescription.Checksum = _ilwtConfig.Sha1checksum;
                    fileDescription.Size = _ilwtConfig.SizeInBytes;

                    if (!File.Exists(fileDescription.LocalPath))
                    {
                        _logger.Info("FeatureZip is not present on local machine, needs to be downloaded");
                        if (PerformDownload(fileDescription))
                        {
                            downloadedContentLocation = fileDescription.LocalPath;

                            return fileDescription.IsValid && ValidateSha256Checksum(fileDescription.LocalPath, _ilwtConfig.Sha256checksum);

                        }
                    }
                    else
                    {
                        // When a redownload of an invalid file fails, control falls through to the
                        // shared final check below instead of returning early.
                        if (!fileDescription.IsValid)
                        {
                            _logger.ErrorFormat("FeatureZip is not valid, deleting existing file: {0} and re-downloading again", fileDescription.LocalPath);
                            File.Delete(fileDescription.LocalPath);

                            if (PerformDownload(fileDescription))
                            {
                                downloadedContentLocation = fileDescription.LocalPath;
                                return fileDescription.IsValid && ValidateSha256Checksum(fileDescription.LocalPath, _ilwtConfig.Sha256checksum);
                            }
                        }
                        _logger.Info("S1Installer file is already presented on local machine, not downloading again");
                        downloadedContentLocation = fileDescription.LocalPath;
                    }

                    // Reached for an existing file, whose path was set just above. It is also
                    // reached when a first-time download failed, in which case the out path stays
                    // empty.
                    return fileDescription.IsValid && ValidateSha256Checksum(fileDescription.LocalPath, _ilwtConfig.Sha256checksum);

                }
                catch (Exception e)
                {
                    if (_logger.IsWarnEnabled)
                    {
                        _logger.Warn("DownloadFeatureZip: Caught Exception in download.", e);
                    }
                    downloadedContentLocation = String.Empty;
                    return (false);
                }

            }
        }

        private bool PerformDownload(FileDescription fileDescription)
        {
            WorkPayload payload = new WorkPayload();
            return AbstractDownloader.Instance.GetResource(payload, fileDescription, DownloadType.ScriptDependency, false, false);
        }
        /// <summary>
        /// Hashes the whole file and compares hex digests case-insensitively. A missing or
        /// unreadable file is caught and reported as false instead of thrown.
        /// </summary>
        private bool ValidateSha256Checksum(string filePath, string expectedSha256Value)
        {
            string shaFile = string.Empty;
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                    {
                        byte[] fileHash = sha.ComputeHash(fs);
                        // BitConverter writes uppercase hex pairs joined by dashes. For example,
                        // bytes 0xAB, 0x01 become "AB-01" and then "AB01".
                        shaFile = BitConverter.ToString(fileHash).Replace("-", String.Empty);
                        // A null expected value makes Equals return false.
                        return shaFile.Equals(expectedSha256Value, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("DownloadFeatureZip : ValidateSha256Checksum: SHA256 value do not match {0}", ex.Message);
                }
                return false;
            }

        }
    }
}
