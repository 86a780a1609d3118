using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Xunit;

// The plug-in's singletons and its one base folder are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightWeightIntegration.Tests
{
    /// <summary>
    /// Starts each test on a machine without the plug-in's settings or temp files, captures what the
    /// plug-in logs, and plays the server: the feature zip and the configuration messages.
    /// </summary>
    public abstract class AgentTest
    {
        protected const string InstallConfig = "{\"agent_version\":\"23.4.1\",\"console_url\":\"https://console.test\"}";
        protected const string UninstallConfig = "{\"passphrase\":\"uninstall-secret\"}";
        protected const string PendingRebootVariable = "EDR_MODULE_PENDING_REBOOT";
        protected static readonly string ConfigFolder = Path.Combine(Utility.ApplianceBaseDirectory, "config");
        protected static readonly string TempFolder = Path.Combine(Utility.ApplianceBaseDirectory, "Temp");
        private static readonly string ServerFolder = Path.Combine(Utility.ApplianceBaseDirectory, "server");
        private static readonly MemoryAppender LogCapture = new MemoryAppender();

        static AgentTest()
        {
            BasicConfigurator.Configure(LogCapture);
            ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.All;
        }

        protected AgentTest()
        {
            Environment.SetEnvironmentVariable(PendingRebootVariable, null);
            foreach (string folder in new[] { ConfigFolder, TempFolder, ServerFolder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            LogCapture.Clear();
        }

        /// <summary>
        /// Everything the plug-in logged since the test began, one message a line.
        /// </summary>
        protected static string Logged()
        {
            return string.Join("\n", LogCapture.GetEvents().Select(e => e.RenderedMessage));
        }

        protected static T_Config Entry(string key, string value)
        {
            return new T_Config { Key1 = key, Values = new[] { value } };
        }

        /// <summary>
        /// The MSP_LWT_S1 entry as the server sends it: toggle, installer metadata, install and
        /// uninstall configs, check-status flag.
        /// </summary>
        protected static T_Config[] Message(bool enabled, string metadata, bool checkStatus = false)
        {
            T_Config[] values =
            {
                Entry(LWTKeys.LWTS1ConfigKey, enabled ? "true" : "false"),
                Entry(LWTKeys.LwtInstallerMetaData, metadata),
                Entry(LWTKeys.LwtS1InstallerConfig, InstallConfig),
                Entry(LWTKeys.LwtS1UninstallerConfig, UninstallConfig),
                Entry(LWTKeys.LwtCheckStatus, checkStatus ? "true" : "false")
            };
            return new[] { new T_Config { Key1 = LWTKeys.LWTS1ConfigKey, Values = new[] { LWTKeys.LWTS1ConfigKey }, ComplexValues = values } };
        }

        /// <summary>
        /// A message whose Windows module is a feature zip of the EDR module stand-in, made in the
        /// test's server folder, with its size and hashes (or the given SHA-256).
        /// </summary>
        protected static T_Config[] FeatureMessage(bool enabled, string sha256 = null, bool checkStatus = false)
        {
            string zipPath = Path.Combine(Directory.CreateDirectory(ServerFolder).FullName, "msp-lwt-edr-module.zip");
            if (!File.Exists(zipPath))
            {
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LWTKeys.LwtInstaller), LWTKeys.LwtInstaller);
                }
            }
            byte[] data = File.ReadAllBytes(zipPath);
            var module = new
            {
                FileName = Path.GetFileName(zipPath),
                OS = LWTKeys.WindowsOS,
                Sha256checksum = sha256 ?? Hex(SHA256.Create().ComputeHash(data)),
                Sha1checksum = Hex(SHA1.Create().ComputeHash(data)),
                SizeInBytes = data.Length,
                DownloadUrl = new Uri(zipPath).AbsoluteUri
            };
            return Message(enabled, JsonConvert.SerializeObject(new { version = "1", integration = "edr", modules = new[] { module } }), checkStatus);
        }

        /// <summary>
        /// Records a reboot request made an hour before this machine's boot, as after a reboot.
        /// </summary>
        protected static void SetRebootRequestTimeBeforeBoot()
        {
            ApplianceConfig.Instance.lwtS1RebootRequestTime = SystemTicks.GetSystemStartupTime().AddHours(-1).ToString(LWTKeys.DateFormat, CultureInfo.InvariantCulture);
        }

        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }
}
