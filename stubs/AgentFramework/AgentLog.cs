// Stand-in for the agent's framework: its logger, forwarding to log4net.
using System;
using System.Globalization;
using log4net;
using log4net.Core;

namespace dradaria.agent.framework
{
    public interface IAgentLog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        void Trace(object message, Exception exception = null);
        void TraceFormat(string format, params object[] args);
        void Debug(object message, Exception exception = null);
        void DebugFormat(string format, params object[] args);
        void Info(object message, Exception exception = null);
        void InfoFormat(string format, params object[] args);
        void Warn(object message, Exception exception = null);
        void WarnFormat(string format, params object[] args);
        void Error(object message, Exception exception = null);
        void ErrorFormat(string format, params object[] args);
    }

    public class AgentLog : IAgentLog
    {
        private readonly ILog log;

        /// <summary>
        /// The plug-in passes null for the last two arguments; the stand-in does not use them.
        /// </summary>
        public AgentLog(ILog log, object unusedContext = null, object unusedOwner = null)
        {
            this.log = log;
        }

        public bool IsDebugEnabled => log.IsDebugEnabled;
        public bool IsInfoEnabled => log.IsInfoEnabled;
        public bool IsWarnEnabled => log.IsWarnEnabled;
        public bool IsErrorEnabled => log.IsErrorEnabled;

        public void Trace(object message, Exception exception = null)
        {
            log.Logger.Log(typeof(AgentLog), Level.Trace, message, exception);
        }

        public void TraceFormat(string format, params object[] args)
        {
            if (log.Logger.IsEnabledFor(Level.Trace))
            {
                Trace(string.Format(CultureInfo.InvariantCulture, format, args));
            }
        }

        public void Debug(object message, Exception exception = null) { log.Debug(message, exception); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
        public void Info(object message, Exception exception = null) { log.Info(message, exception); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void Warn(object message, Exception exception = null) { log.Warn(message, exception); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void Error(object message, Exception exception = null) { log.Error(message, exception); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
    }
}
