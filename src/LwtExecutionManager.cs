/*
 * Runs one pass of the lightweight integration: it downloads the feature zip in up to three
 * attempts, extracts it, reads the persisted execution state, and installs or uninstalls the agent
 * according to the configured Enabled switch. Each outcome is saved through LwtUtil, so the
 * scheduled maintenance pass can resume from the recorded state. When an outcome needs a reboot,
 * RebootHandler stores a request time and queues a named reboot step with RebootManager. Later
 * calls to RebootHandler use that stored time to tell a still-pending request from one the system
 * has already rebooted through. Any exception in Execute saves the state as unknown.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;

using LightWeightIntegration.Interfaces;
using System.Globalization;
using dradaria.agent.framework.util;
using dradaria.agent.Reboot;

namespace LightWeightIntegration
{
    public class LwtExecutionManager
    {
        private readonly IAgentLog _logger;
        private ILwtConfigReader _ilwtconfigreader;
        private ILwtDownloader _ilwtdownloader;
        private ILwtAction _ilwtaction;
        private LwtUtil lwtUtil;
        /// <summary>
        /// Counts total download attempts per Execute call, not retries after the first, so three
        /// failures in a row end the pass.
        /// </summary>
        private const int maxReattempt = 3;
        /// <summary>
        /// Names the step under which reboot requests are queued and looked up in RebootManager.
        /// The pending check and the set call must use the same name.
        /// </summary>
        private const string RebootStepName = "MSP_LWT_S1";

        /// <summary>
        /// The downloader and installer share this class's logger. Either can be replaced through
        /// the properties below before Execute runs, because Execute reads them through those
        /// properties.
        /// </summary>
        public LwtExecutionManager()
        {
            _logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LwtExecutionManager)));
            _ilwtdownloader = new LwtDownloader(_logger);
            _ilwtaction = new LwtInstallerModule(_logger);
            lwtUtil = new LwtUtil();
        }
        
        public ILwtDownloader LwtDownloader
        {
            get { return _ilwtdownloader; }
            set { _ilwtdownloader = value; }
        }
        public ILwtAction LwtAction
        {
            get { return _ilwtaction; }
            set { _ilwtaction = value; }
        }
       

        /// <summary>
        /// Returns without extracting or acting when every download attempt fails. An extraction
        /// failure is only logged and also ends the pass with no state change.
        /// </summary>
        public void Execute()
        {
            if (_logger != null && _logger.IsWarnEnabled)
            {
                _logger.WarnFormat(" Execute(): Execute LWT Actions - begin");
            }
            try
            {
                string localContentPath = String.Empty;
                
                var attempt = 0;
                // With three failures, attempt goes 0→1 and 1→2 with a retry message each time.
                // The step from 2→3 takes the else branch and returns.
                while (attempt < maxReattempt)
                {
                    _logger.WarnFormat("Execute(): Attempting Feature Zip Download: Attempt Count: {0}", attempt + 1);
                    if (LwtDownloader.DownloadFeatureZip(out localContentPath))
                    {
                        break;
                    }
                    attempt = attempt + 1;

                    if (attempt < maxReattempt)
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error(" DealWithLightWeightIntegrationConfig: Failed to Download Feature Zip. Reattempting Download");
                        }
                    }
                    else
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.Error(" DealWithLightWeightIntegrationConfig: Failed to Download Feature Zip. Will-Not reattempt Download - Max retries reached");
                        }
                        return;
                    }
                }


                // The loop leaves normally only through break, so localContentPath here holds the
                // path from a successful download.
                if (Utility.ExtractS1FeatureZip(localContentPath, _logger))
                {
                    LwtUtil.LwtExecutionStatus currentStatus;

                    var statusHandler = new LwtStatusHandler.EDRStatusHandler();
                    /* 
                     * send Initial install status update when S1 install from LWT is ON
                     */
                    currentStatus = lwtUtil.GetCurrentState();
                    if (LwtConfig.Instance.CheckStatus)
                    {
                        statusHandler.CheckAndSendStatusData(true, true);
                    }

                    // The state was read before the optional initial report. Both states below
                    // mean an earlier pass is partway through a reboot cycle, so this pass only
                    // sends status and leaves the saved state for the maintenance pass to advance.
                    // Every other state goes on to install or uninstall.
                    switch (currentStatus)
                    {
                        case LwtUtil.LwtExecutionStatus.RebootRequiredBeforeInstall:
                        case LwtUtil.LwtExecutionStatus.PostRebootAction:
                            statusHandler.CheckAndSendStatusData(false, false);
                            if (_logger != null && _logger.IsWarnEnabled)
                            {
                                _logger.WarnFormat(" DealWithLightWeightIntegrationConfig: User attempted Install/Uninstall before previous execution completed.");
                            }
                            if (_logger != null && _logger.IsWarnEnabled)
                            {
                                _logger.WarnFormat(" DealWithLightWeightIntegrationConfig: Current status : {0}, toggle switch: {1}", currentStatus.ToString(), LwtConfig.Instance.Enabled);
                            }
                            break;

                        default:
                            var packageStatus = statusHandler.CurrentInstallStatus;
                            {
                                if (LwtConfig.Instance.Enabled)
                                {
                                    // The install result is saved as returned. A result that needs
                                    // a reboot then queues one, while an unknown or failed result
                                    // is validated and saved a second time with the validated
                                    // state.
                                    currentStatus = LwtAction.InstallS1Agent();
                                    if (_logger != null)
                                    {
                                        _logger.DebugFormat("Execute():Updated state after install: {0}", currentStatus.ToString());
                                    }
                                    lwtUtil.SaveLwtState(currentStatus);
                                    if (currentStatus == LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall || currentStatus == LwtUtil.LwtExecutionStatus.RebootRequiredBeforeInstall)
                                    {
                                        RebootHandler();
                                    }
                                    else if (currentStatus == LwtUtil.LwtExecutionStatus.unknown || currentStatus == LwtUtil.LwtExecutionStatus.InstallationFailed)
                                    {
                                        currentStatus = lwtUtil.ValidateUnknownFailedStatus(currentStatus);
                                        lwtUtil.SaveLwtState(currentStatus);
                                    }
                                }
                                else if (!LwtConfig.Instance.Enabled)
                                {
                                    // Uninstall results map to execution states as follows.
                                    // RebootRequired becomes RebootRequiredUninstall and queues a
                                    // reboot. InstallationFailed becomes UninstallFailed.
                                    // NotInstalled becomes UninstallSuccessful. Anything else is
                                    // saved as unknown.
                                    LwtUtil.LwtInstallStatus uninstallStatus = LwtAction.UninstallS1Agent();
                                    if (_logger != null)
                                    {
                                        _logger.DebugFormat("Execute():Updated state after uninstall: {0}", uninstallStatus.ToString());
                                    }
                                    if (uninstallStatus == LwtUtil.LwtInstallStatus.RebootRequired)
                                    {
                                        currentStatus = LwtUtil.LwtExecutionStatus.RebootRequiredUninstall;
                                        lwtUtil.SaveLwtState(currentStatus);
                                        RebootHandler();
                                    }
                                    else if (uninstallStatus == LwtUtil.LwtInstallStatus.InstallationFailed)
                                    {
                                        currentStatus = LwtUtil.LwtExecutionStatus.UninstallFailed;
                                        lwtUtil.SaveLwtState(currentStatus);
                                    }
                                    else if (uninstallStatus == LwtUtil.LwtInstallStatus.NotInstalled)
                                    {
                                        currentStatus = LwtUtil.LwtExecutionStatus.UninstallSuccessful;
                                        lwtUtil.SaveLwtState(currentStatus);
                                    }
                                    else
                                    {
                                        currentStatus = LwtUtil.LwtExecutionStatus.unknown;
                                        lwtUtil.SaveLwtState(currentStatus);
                                    }

                                    if (_logger != null)
                                    {
                                        _logger.DebugFormat("Execute():Updated state after uninstall: {0}", currentStatus.ToString());
                                    }

                                }
                            }

                            break;
                    }
                }
                else
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(" DealWithLightWeightIntegrationConfig: Failed to Extract Feature Zip.");
                    }
                }
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.ErrorFormat("Execute: failed to execute lwt download & install s1 agent: {0}", e.ToString());
                }
                // Saving unknown lets the maintenance pass validate the state again on its next
                // run.
                lwtUtil.SaveLwtState(LwtUtil.LwtExecutionStatus.unknown);
            }
        }
        /// <summary>
        /// Compares the stored request time with the system startup time. A request made after the
        /// current boot began is still pending; one made before it means the reboot has happened.
        /// Errors are caught and logged, including a stored time that does not match the expected
        /// pattern.
        /// </summary>
        public void RebootHandler()
        {
            string rebootRequestTime = string.Empty;

            try
            {
                if (_logger != null && _logger.IsWarnEnabled)
                {
                    _logger.WarnFormat(" Entered lwt Reboot Handler");
                }
                DateTime systemStartTime = SystemTicks.GetSystemStartupTime();
                if (_logger != null)
                {
                    _logger.TraceFormat("SystemStartupTime: {0}", systemStartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
                rebootRequestTime = lwtUtil.GetRebootRequestTime();
                if (!string.IsNullOrEmpty(rebootRequestTime))
                {
                    // The stored text must match this invariant-culture pattern exactly. Any other
                    // format throws and ends in the catch below.
                    DateTime requestTime =
                        DateTime.ParseExact(rebootRequestTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    if (_logger != null)
                    {
                        _logger.TraceFormat("RebootHandler(): RebootRequestTime: {0}", rebootRequestTime);
                    }
                    // A request stored after startup means no reboot has happened since, so the
                    // queue is checked. A startup later than the request means the machine has
                    // restarted since the request was made.
                    if (requestTime > systemStartTime)
                    {
                        if (_logger != null)
                        {
                            _logger.Trace("Reboot request still pending, checking RebootManager queue.");
                        }
                        // When the queue does not hold the step, the request time is refreshed and
                        // the step is queued again, so the pending reboot is kept.
                        if (!RebootManager.Instance.IsRebootPending(RebootStepName))
                        {
                            lwtUtil.SetRebootRequestTime(true);
                            RebootManager.Instance.SetPendingReboot(RebootStepName);
                            if (_logger != null && _logger.IsErrorEnabled)
                            {
                                _logger.Error("Reboot request should have been pending, but RebootManager did not have it - re-asserted the reboot request.");
                            }
                        }
                        if (_logger != null)
                        {
                            _logger.TraceFormat("A reboot request for {0} is in the RebootManager queue.", RebootStepName);
                        }
                    }
                    else
                    {
                        if (_logger != null)
                        {
                            _logger.TraceFormat("System Startup Time is newer than the reboot request time - marking complete.");
                        }
                    }
                }
                else
                {
                    if (_logger != null)
                    {
                        _logger.TraceFormat("New reboot request for step ({0}).", RebootStepName);
                    }
                    // No request is recorded yet, so a new time is stored. The queue is then
                    // checked so the step is not added to RebootManager twice.
                    lwtUtil.SetRebootRequestTime(true);
                    if (_logger != null)
                    {
                        _logger.TraceFormat("New reboot request time {0}.", rebootRequestTime);
                    }
                    if (RebootManager.Instance.IsRebootPending(RebootStepName))
                    {
                        if (_logger != null)
                        {
                            _logger.TraceFormat("RebootManager already has a queued reboot request for ({0}).", RebootStepName);
                        }
                    }
                    else
                    {
                        if (_logger != null)
                        {
                            _logger.TraceFormat("Add new pending reboot request in RebootManager Queue for ({0}).", RebootStepName);
                        }
                        RebootManager.Instance.SetPendingReboot(RebootStepName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.ErrorFormat("RebootHandler(): Unexpected exception at RebootHanlder(): {0}", ex.ToString());
                }
            }
        }
    }
}
