/*
 * Tests one maintenance pass of LwtMaint, run by starting and then stopping it, for several saved
 * execution states. After a reboot-after-install, the pass moves on to the installed state if the
 * reboot is no longer needed; if it is still needed, the pass requests it again. Failed installs
 * and uninstalls are retried, and an install whose toggle is now off is uninstalled. After a
 * successful uninstall, the pass clears LWT files from temp. Each test sets its starting state
 * through a config message, the in-memory config or SaveLwtState.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using dradaria.agent.framework.util;
using LightWeightIntegration.LwtStatusHandler;
using Xunit;

namespace LightWeightIntegration.Tests
{
    public class LwtMaintTests : AgentTest
    {
        private readonly LwtUtil lwtUtil = new LwtUtil();

        [Fact]
        public void ARebootAfterInstallThatHasHappenedMovesOnThroughDiscovery()
        {
            Environment.SetEnvironmentVariable(PendingRebootVariable, "after");
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            // Clearing the variable means no reboot is needed any more, and the request time is
            // moved before the boot, so the pass treats the reboot as done.
            Environment.SetEnvironmentVariable(PendingRebootVariable, null);
            SetRebootRequestTimeBeforeBoot();

            RunMaintenancePass();

            Assert.Equal(LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired, lwtUtil.GetCurrentState());
            Assert.Contains("install_status = Installed", Logged());
        }

        [Fact]
        public void ARebootStillNeededAfterTheRebootIsRequestedAgain()
        {
            Environment.SetEnvironmentVariable(PendingRebootVariable, "after");
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            // The variable stays at "after" here, so the reboot is still needed even though the
            // request predates the boot.
            SetRebootRequestTimeBeforeBoot();

            RunMaintenancePass();

            Assert.Equal(LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall, lwtUtil.GetCurrentState());
            // The stored time is text in LWTKeys.DateFormat; a value later than system startup
            // shows a fresh request was made.
            DateTime requestTime = DateTime.ParseExact(lwtUtil.GetRebootRequestTime(), LWTKeys.DateFormat, CultureInfo.InvariantCulture);
            Assert.True(requestTime > SystemTicks.GetSystemStartupTime());
        }

        [Fact]
        public void AFailedInstallIsRetried()
        {
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            // Overwrites the successful install's state to look failed, so the pass has something
            // to retry.
            lwtUtil.SaveLwtState(LwtUtil.LwtExecutionStatus.InstallationFailed);

            RunMaintenancePass();

            Assert.Contains("ReAttemptS1Install(): Attempting Reinstall", Logged());
            Assert.Equal(LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired, lwtUtil.GetCurrentState());
        }

        [Fact]
        public void AFailedUninstallIsRetried()
        {
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            // The toggle is off only in memory, so the retry must be an uninstall.
            LwtConfig.Instance.Enabled = false;
            lwtUtil.SaveLwtState(LwtUtil.LwtExecutionStatus.UninstallFailed);

            RunMaintenancePass();

            Assert.Equal(LwtUtil.LwtExecutionStatus.UninstallSuccessful, lwtUtil.GetCurrentState());
        }

        [Fact]
        public void AnInstallWhoseToggleIsNowOffIsUninstalled()
        {
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));
            LwtConfig.Instance.Enabled = false;

            RunMaintenancePass();

            Assert.Contains("install_status = Uninstalling", Logged());
            // A new EDRStatusHandler reads NotInstalled, so the status set by the pass is visible
            // outside it.
            Assert.Equal(LwtUtil.LwtInstallStatus.NotInstalled, new EDRStatusHandler().CurrentInstallStatus);
            Assert.Equal(LwtUtil.LwtExecutionStatus.UninstallSuccessful, lwtUtil.GetCurrentState());
        }

        [Fact]
        public void ASuccessfulUninstallCleansTemp()
        {
            // Sets up a logs folder, three LWT-named files and other.txt; only other.txt may
            // survive the pass.
            Directory.CreateDirectory(Path.Combine(TempFolder, "logs"));
            foreach (string file in new[] { LWTKeys.LwtInstaller, LWTKeys.lwtDiscoveryJson, LWTKeys.LwtS1InstallConfig, "other.txt" })
            {
                File.WriteAllText(Path.Combine(TempFolder, file), "left over");
            }
            lwtUtil.SaveLwtState(LwtUtil.LwtExecutionStatus.UninstallSuccessful);

            RunMaintenancePass();

            Assert.Equal(new[] { "other.txt" }, Directory.GetFiles(TempFolder).Select(Path.GetFileName));
            Assert.False(Directory.Exists(Path.Combine(TempFolder, "logs")));
        }

        /// <summary>
        /// The tests assert right after Stop returns, so they rely on the pass having finished by
        /// then.
        /// </summary>
        private static void RunMaintenancePass()
        {
            LwtMaint.Instance.Start();
            LwtMaint.Instance.Stop();
        }
    }
}
