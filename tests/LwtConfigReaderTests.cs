/*
 * Tests how LwtConfigReader applies a configuration message from N-central. It writes the config
 * file and takes every module field from the Windows entry in the installer metadata. When the
 * metadata is missing, it keeps the stored module and still acts on the toggle. When the metadata
 * lists no Windows module, it neither downloads nor runs anything. The install config is written
 * out as given, while the uninstall config must not appear in plain text.
 */
using System;
using System.IO;
using System.Linq;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace LightWeightIntegration.Tests
{
    public class LwtConfigReaderTests : AgentTest
    {
        [Fact]
        public void AppliesTheWindowsModuleTheToggleAndTheAgentConfigs()
        {
            // Two modules are listed, and only the Windows one may be applied, so every value
            // asserted below comes from it; none comes from the Linux entry, whose Version is
            // 9.9.9 and SizeInBytes is 1.
            string metadata = "{\"version\":\"1\",\"integration\":\"edr\",\"modules\":["
                + "{\"FileName\":\"msp-lwt-edr-module.zip\",\"Architecture\":\"64\",\"Version\":\"2.1.0\",\"OS\":\"Windows\","
                + "\"Sha256checksum\":\"AA11\",\"Sha1checksum\":\"BB22\",\"SizeInBytes\":4096,\"DownloadUrl\":\"file:///nowhere/msp-lwt-edr-module.zip\"},"
                + "{\"FileName\":\"msp-lwt-edr-module\",\"Architecture\":\"64\",\"Version\":\"9.9.9\",\"OS\":\"Linux\",\"SizeInBytes\":1}]}";

            // The CheckStatus assertion shows that the third argument sets the check-status flag.
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(Message(true, metadata, true));

            Assert.True(File.Exists(Path.Combine(ConfigFolder, "LightWeightConfig.xml")));
            LwtConfig config = LwtConfig.Instance;
            // Enabled is compared through its serialized text, so the expected value is the string
            // "True".
            Assert.Equal("True", config.Enabled.Serialized);
            Assert.True(config.CheckStatus);
            Assert.Equal("Windows", config.OS);
            Assert.Equal("2.1.0", config.Version);
            Assert.Equal("msp-lwt-edr-module.zip", config.FileName);
            Assert.Equal("AA11", config.Sha256checksum);
            Assert.Equal("BB22", config.Sha1checksum);
            Assert.Equal(4096, config.SizeInBytes);
            Assert.Equal("file:///nowhere/msp-lwt-edr-module.zip", config.DownloadUrl);

            Assert.Equal(InstallConfig, File.ReadAllText(Path.Combine(TempFolder, LWTKeys.LwtS1InstallConfig)));
            // The uninstall config must not contain the secret text and must decode as non-empty
            // Base64, so it is stored in an encoded form rather than as written.
            string encrypted = File.ReadAllText(Path.Combine(TempFolder, LWTKeys.LwtS1UninstallConfigEncrypted));
            Assert.DoesNotContain("uninstall-secret", encrypted);
            Assert.NotEmpty(Convert.FromBase64String(encrypted));
        }

        [Fact]
        public void AMessageWithoutInstallerMetadataKeepsTheStoredModuleAndActsOnTheToggle()
        {
            // The first message stores a module in LwtConfig, which the metadata-free message
            // below must leave in place.
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            T_Config[] message = FeatureMessage(false);
            // Removes the installer metadata entry, so the second message carries only the
            // toggle-off setting.
            message[0].ComplexValues = message[0].ComplexValues.Where(v => v.Key1 != LWTKeys.LwtInstallerMetaData).ToArray();

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(message);

            // The uninstall still runs, and FileName still names the module stored by the first
            // message.
            Assert.Equal(LwtUtil.LwtExecutionStatus.UninstallSuccessful, new LwtUtil().GetCurrentState());
            Assert.Equal("msp-lwt-edr-module.zip", LwtConfig.Instance.FileName);
        }

        [Fact]
        public void InstallerMetadataWithoutAWindowsModuleDownloadsAndRunsNothing()
        {
            T_Config[] message = FeatureMessage(true);
            T_Config metadata = message[0].ComplexValues.First(v => v.Key1 == LWTKeys.LwtInstallerMetaData);
            // Changing the only Windows entry to Linux leaves the metadata with no Windows module.
            metadata.Values[0] = metadata.Values[0].Replace("\"OS\":\"Windows\"", "\"OS\":\"Linux\"");

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(message);

            // The state stays unknown and no installer file exists in temp, which shows that
            // nothing was downloaded or run.
            Assert.Equal(LwtUtil.LwtExecutionStatus.unknown, new LwtUtil().GetCurrentState());
            Assert.False(File.Exists(Path.Combine(TempFolder, LWTKeys.LwtInstaller)));
        }
    }
}
