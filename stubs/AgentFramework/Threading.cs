// Stand-in for the agent's framework: its worker thread and its timer.
using System;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A named worker thread that runs ExecuteTask for each trigger queued to it, until stopped.
    /// The plug-in queues no triggers of its own, so the stand-in's thread only waits for Stop.
    /// </summary>
    public class TriggeredThreadUsingDelegates
    {
        private readonly string name;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private Thread thread;

        public TriggeredThreadUsingDelegates(string name)
        {
            this.name = name;
        }

        public IAgentLog Logger { get; set; }

        public int MaxQueueSize { get; set; }

#pragma warning disable 67
        public event Action<object> ExecuteTask;
#pragma warning restore 67

        public void Start()
        {
            stopped.Reset();
            thread = new Thread(() => stopped.WaitOne()) { Name = name, IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopped.Set();
            thread?.Join();
        }
    }

    /// <summary>
    /// Raises Elapsed every interval while enabled; the next interval starts when the handlers return.
    /// </summary>
    public class TimerReplacement
    {
        private readonly string name;
        private readonly IAgentLog logger;
        private readonly int intervalMs;
        private readonly Timer timer;
        private bool enabled;

        public TimerReplacement(string name, IAgentLog logger, int intervalMs)
        {
            this.name = name;
            this.logger = logger;
            this.intervalMs = intervalMs;
            timer = new Timer(OnTimer);
        }

        public event Action Elapsed;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                timer.Change(value ? intervalMs : Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnTimer(object state)
        {
            try
            {
                Elapsed?.Invoke();
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0}: Elapsed handler failed: {1}", name, e);
                }
            }
            if (enabled)
            {
                timer.Change(intervalMs, Timeout.Infinite);
            }
        }
    }
}
