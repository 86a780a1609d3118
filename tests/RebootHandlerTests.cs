/*
 * Tests LwtExecutionManager.RebootHandler from three starting points: no stored request time, a
 * time after the last boot, and a time before it. With no time stored, the handler records one and
 * queues the MSP_LWT_S1 step. With a time after the boot, it queues the step again and logs that
 * it did so. With a time before the boot, it queues nothing.
 */
using dradaria.agent.Reboot;
using Xunit;

namespace LightWeightIntegration.Tests
{
    public class RebootHandlerTests : AgentTest
    {
        private const string RebootStep = "MSP_LWT_S1";
        private readonly LwtUtil lwtUtil = new LwtUtil();

        [Fact]
        public void ANewRequestRecordsTheTimeAndQueuesTheStep()
        {
            new LwtExecutionManager().RebootHandler();

            Assert.False(string.IsNullOrEmpty(lwtUtil.GetRebootRequestTime()));
            Assert.True(RebootManager.Instance.IsRebootPending(RebootStep));
        }

        [Fact]
        public void ARequestSinceTheBootThatTheRebootManagerLostIsQueuedAgain()
        {
            // Only a request time is stored; the step is not queued first, so the handler itself
            // must queue it again.
            lwtUtil.SetRebootRequestTime(true);

            new LwtExecutionManager().RebootHandler();

            Assert.True(RebootManager.Instance.IsRebootPending(RebootStep));
            Assert.Contains("re-asserted the reboot request", Logged());
        }

        [Fact]
        public void ARequestOlderThanTheBootQueuesNothing()
        {
            // A request older than the boot counts as already satisfied.
            SetRebootRequestTimeBeforeBoot();

            new LwtExecutionManager().RebootHandler();

            Assert.False(RebootManager.Instance.IsRebootPending(RebootStep));
        }
    }
}
