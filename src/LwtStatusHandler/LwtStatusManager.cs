/*
 * Helpers for LWT status reporting. One runs a command line through a process launcher and returns
 * its standard output. The other logs each entry of a component status payload and forwards the
 * payload to the server through ServerProxy.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;

namespace LightWeightIntegration.LwtStatusHandler
{
    public class LwtStatusManager
    {
        private IProcessLauncher _processLauncher;
        protected static IAgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ILwtStatusHandler)));
        public LwtStatusManager()
        {
            _processLauncher = new ProcessLauncher();
        }
        /// <summary>
        /// Runs cmd with the default LWT timeout. A failed launch returns an empty string;
        /// otherwise the output is returned whatever the exit code, which is only logged.
        /// </summary>
        public string ExecuteGolangCmd(string cmd, IAgentLog logger)
        {
            ProcessLauncher.ProcessExecutionResult result = _processLauncher.LaunchProcess(null, cmd, LWTKeys.DefaultExecutionTimeOutInSeconds, logger, true);
            if (result == null)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failing Execution task. Launch process failed for {0}.", cmd);
                }

                return string.Empty;
            }
            if (logger.IsInfoEnabled)
            {
                logger.TraceFormat("Check LWT status: {0}, Exit code: {1}", cmd, result.ExitCode);
                logger.TraceFormat("Check LWT status: {0} ProcessOutput:{1}, ProcessErrorOutput:{2}", cmd, result.ProcessOutput, result.ProcessErrorOutput);
            }
            return result.ProcessOutput;
        }
        /// <summary>
        /// Never throws. A null payload raises ArgumentNullException inside the try, and that error
        /// and any send failure are caught and logged with the exception message only.
        /// </summary>
        public void SendComponentStatusUpdate(OneDeepComplexTConfig componentUpdateData, IAgentLog logger)
        {
            logger.InfoFormat("SendComponentStatusUpdate - begin");
            try
            {
                logger.InfoFormat("Component Status Update Data:");
                if (componentUpdateData == null)
                {
                    throw new ArgumentNullException("componentUpdateData", "componentUpdateData cannot be null.");
                }
                foreach (var dictionaryObj in componentUpdateData.GetValues())
                {
                    logger.InfoFormat("    {0} = {1}", dictionaryObj.Key, dictionaryObj.Value);
                }

                // Entries are logged before sending, so the log shows the data even when the send
                // fails.
                ServerProxy.Instance.ComponentStatusUpdate(componentUpdateData.ToArray());
                logger.InfoFormat("Component status update data sent.");
            }
            catch (Exception e)
            {
                logger.ErrorFormat("SendComponentStatusUpdate - Exception:{0}", e.Message);
            }
            finally
            {
                logger.InfoFormat("SendComponentStatusUpdate - end");
            }
        }
    }
}
