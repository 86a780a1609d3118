/*
 * Tests the install and uninstall runs that config messages start. Each test feeds a message
 * through LwtConfigReader and then checks the saved execution state, the temp folder, the logged
 * status lines or the reboot queue. The cases cover a clean install, an uninstall after an
 * install, an installer failure, a checksum mismatch and an install that needs a reboot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.Reboot;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace LightWeightIntegration.Tests
{
    public class LwtExecutionTests : AgentTest
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test reads state through its
        /// own LwtUtil.
        /// </summary>
        private readonly LwtUtil lwtUtil = new LwtUtil();

        [Fact]
        public void ToggleOnInstallsSavesTheStateAndSendsTheStatus()
        {
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));

            Assert.Equal(LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired, lwtUtil.GetCurrentState());
            // A successful install leaves the discovery JSON in the temp folder.
            Assert.True(File.Exists(Path.Combine(TempFolder, LWTKeys.lwtDiscoveryJson)));
            Assert.Contains("install_status = Installed", Logged());
        }

        [Fact]
        public void ToggleOffAfterAnInstallUninstallsAndCleansTemp()
        {
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(false));

            Assert.Equal(LwtUtil.LwtExecutionStatus.UninstallSuccessful, lwtUtil.GetCurrentState());
            Assert.Contains("install_status = NotInstalled", Logged());
            // Matches file names beginning with msp-lwt, msp_lwt or s1_; for example,
            // msp-lwt-edr-module.zip left in temp would fail the check.
            Regex lwtFiles = new Regex("^(msp-lwt|msp_lwt|s1_)");
            Assert.DoesNotContain(Directory.GetFiles(TempFolder), f => lwtFiles.IsMatch(Path.GetFileName(f)));
        }

        [Fact]
        public void AnInstallThatExitsWithTheFailureCodeIsSavedAsFailed()
        {
            T_Config[] message = FeatureMessage(true);
            // Replaces the installer config with text that is not a config, which the test expects
            // to make the install fail.
            message[0].ComplexValues.Single(v => v.Key1 == LWTKeys.LwtS1InstallerConfig).Values[0] = "not a config";

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(message);

            Assert.Equal(LwtUtil.LwtExecutionStatus.InstallationFailed, lwtUtil.GetCurrentState());
            Assert.Contains("install_status = InstallationFailed", Logged());
        }

        [Fact]
        public void AZipWhoseSha256DoesNotMatchIsNotInstalled()
        {
            // The Sha256 is 64 characters long and is expected not to match the zip; the module
            // must not be unpacked, and lwtState must stay empty, so no state is saved at all.
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true, new string('0', 64)));

            Assert.False(File.Exists(Path.Combine(TempFolder, LWTKeys.LwtInstaller)));
            Assert.False(File.Exists(Path.Combine(TempFolder, LWTKeys.lwtDiscoveryJson)));
            Assert.Equal(string.Empty, ApplianceConfig.Instance.lwtState);
        }

        [Fact]
        public void ARebootAfterInstallIsSavedAndQueued()
        {
            // These tests set PendingRebootVariable to "after" to make the install end in a needed
            // reboot.
            Environment.SetEnvironmentVariable(PendingRebootVariable, "after");

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));

            Assert.Equal(LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall, lwtUtil.GetCurrentState());
            // The reboot is queued under the step name MSP_LWT_S1.
            Assert.True(RebootManager.Instance.IsRebootPending("MSP_LWT_S1"));
        }
    }
}
