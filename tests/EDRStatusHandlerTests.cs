/*
 * Tests the EDR status handler in two cases. A check-status message sent after an enabling message
 * should log the agent's install details. While one handler instance holds a pending installation,
 * a separate instance should report that stored status without running a fresh check.
 */
using LightWeightIntegration.LwtStatusHandler;
using Xunit;

namespace LightWeightIntegration.Tests
{
    public class EDRStatusHandlerTests : AgentTest
    {
        [Fact]
        public void ACheckStatusRequestSendsTheAgentsDetails()
        {
            // The first message turns the toggle on and installs the module, so the later status
            // check has details to report.
            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(true));

            new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(FeatureMessage(false, checkStatus: true));

            // The assertions search the whole log, which also holds the output of the first
            // message.
            string logged = Logged();
            Assert.Contains("install_status = Installed", logged);
            Assert.Contains("third_party_version = 23.4.1", logged);
            // The agent id is checked only by shape: 36 characters of lowercase hex digits and
            // hyphens.
            Assert.Matches("third_party_agent_id = [0-9a-f-]{36}", logged);
            Assert.Matches(@"go_module_version = \d", logged);
            Assert.Contains("reboot_required = false", logged);
            Assert.Contains("console_url = https://console.test", logged);
        }

        [Fact]
        public void WhileAnInstallIsPendingAnotherHandlersCheckReturnsTheStoredStatus()
        {
            var installing = new EDRStatusHandler();
            // The pending status is set on one instance and read from a second one, so the status
            // outlives a single handler object.
            installing.UpdateAndSendStatusData(LwtUtil.LwtInstallStatus.PendingInstallation, "installing");
            try
            {
                var checking = new EDRStatusHandler();

                Assert.Equal(LwtUtil.LwtInstallStatus.PendingInstallation, checking.CheckInstallStatus());
                Assert.Equal(LwtUtil.LwtInstallStatus.PendingInstallation, checking.CheckAndSendStatusData());
                Assert.DoesNotContain("Check LWT status", Logged());
            }
            finally
            {
                // Resets the status to Unknown even if an assertion fails.
                installing.UpdateAndSendStatusData(LwtUtil.LwtInstallStatus.Unknown);
            }
        }
    }
}
