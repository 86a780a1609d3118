// Stand-in for the agent's reboot manager: keeps the steps that asked for a reboot in
// config/PendingReboots.txt, so its queue outlives a restart of the agent. It logs each request
// and never reboots the machine.
using System.IO;
using System.Linq;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.Reboot
{
    public class RebootManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RebootManager));
        private static readonly object QueueLock = new object();

        public static RebootManager Instance { get; } = new RebootManager();

        private static string QueueFile => Path.Combine(Utility.ApplianceBaseDirectory, "config", "PendingReboots.txt");

        public bool IsRebootPending(string step)
        {
            lock (QueueLock)
            {
                return File.Exists(QueueFile) && File.ReadAllLines(QueueFile).Contains(step);
            }
        }

        public void SetPendingReboot(string step)
        {
            lock (QueueLock)
            {
                Log.WarnFormat("Reboot requested by step {0}; queued, the machine is not rebooted.", step);
                if (!IsRebootPending(step))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
                    File.AppendAllLines(QueueFile, new[] { step });
                }
            }
        }
    }
}
