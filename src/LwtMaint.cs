/*
 * Drives the lightweight integration's state machine after the initial run. A single shared
 * instance reads the persisted execution state, performs the step that state calls for, saves the
 * next state and reports any install-status change to the server. DoWork runs once synchronously
 * when Start is called, and again every fifteen minutes from the timer's Elapsed handler. The
 * transition table lives in advanceToNextState and status reporting in HandleSendingInstallStatus.
 * When the saved state is UninstallSuccessful at the end of a pass, the integration's files and
 * directories are removed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.Reboot;

namespace LightWeightIntegration
{
    public class LwtMaint
    {
        /// <summary>
        /// 15 × 60 × 1000 = 900000 milliseconds, used as the maintenance timer interval.
        /// </summary>
        private const int FIFTEEN_MIN_MS = 15*60*1000;

        /// <summary>
        /// Static, and replaced by an equivalent logger when the singleton is constructed.
        /// </summary>
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LwtMaint)));
        /// <summary>
        /// Created eagerly on first use of the type, so the timer, worker thread and execution
        /// manager all exist before Start is called.
        /// </summary>
        private static readonly LwtMaint instance = new LwtMaint();

        private TriggeredThreadUsingDelegates triggeredThreadUsingDelegates;
        private string lwtTimerName = "LwtMaintenanceTimer";
        private TimerReplacement lwtMaintenanceTimer;
        private string lwtMaintenanceThreadName = "LwtMaintenanceThread";
        private LwtUtil lwtUtil;
        private LwtExecutionManager executionManager;
        private LwtStatusHandler.ILwtEDRStatusHandler statusHandler = new LwtStatusHandler.EDRStatusHandler();
        private readonly object StatusLock = new object();
        
        private LwtMaint()
        {
            logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LwtMaint)));
            triggeredThreadUsingDelegates = new TriggeredThreadUsingDelegates(lwtMaintenanceThreadName);
            triggeredThreadUsingDelegates.Logger = logger;
            // A queue size of one keeps at most one pending task for the worker thread, whose task
            // is DoWork.
            triggeredThreadUsingDelegates.MaxQueueSize = 1;
            triggeredThreadUsingDelegates.ExecuteTask += DoWork;
            lwtMaintenanceTimer = new TimerReplacement(lwtTimerName, logger, FIFTEEN_MIN_MS);
            lwtMaintenanceTimer.Elapsed += MaintenanceTimerElapsed;
            lwtUtil = new LwtUtil();
            executionManager = new LwtExecutionManager();
        }

        public static LwtMaint Instance
        {
            get { return instance; }
        }

        #region Public Methods

        /// <summary>
        /// Runs DoWork on the caller's thread first, so the saved state is processed without
        /// waiting fifteen minutes. An exception escaping that call is not caught here; failures
        /// starting the worker thread or the timer are logged.
        /// </summary>
        public void Start()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("LightWeightMaintenance: Start - begin");
            }
           //Executing immediately in case of missing MI jobs, Timer will execute every 15 minutes
           DoWork(null);
            try
            {
                triggeredThreadUsingDelegates.Start();
                lwtMaintenanceTimer.Enabled = true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("LightWeightMaintenance: Start  *** ERROR: {0}", e.StackTrace);
            }
            finally
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("LightWeightMaintenance: Start - end");
                }
            }
        }

        /// <summary>
        /// Stops the worker thread before disabling the timer. Errors are logged and not rethrown.
        /// </summary>
        public void Stop()
        {
            if(logger.IsDebugEnabled)
            {
                logger.Debug("LightWeightMaintenance: Stop - begin");
            }

            try
            {
                triggeredThreadUsingDelegates.Stop();
                lwtMaintenanceTimer.Enabled = false;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("LightWeightMaintenance: Stop  *** ERROR: {0}", e.StackTrace);
            }
            finally
            {
                if(logger.IsDebugEnabled)
                {
                    logger.Debug("LightWeightMaintenance: Stop - end");
                }
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Triggered by the maintenance timer. Runs the state check.
        /// </summary>
        private void MaintenanceTimerElapsed()
        {
            if (logger.IsInfoEnabled)logger.Info("MaintenanceTimerElapsed - begin");

            try
            {
                DoWork(null);
            }
            catch (Exception exp)
            {
                if (logger.IsErrorEnabled)logger.Error("Exception caught in MaintenanceTimerElapsed:", exp);
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("MaintenanceTimerElapsed - end");
            }
        }


        /// <summary>
        /// The state is read once, before the switch. States with no case, such as
        /// InstallationSuccessful, do nothing inside it.
        /// </summary>
        private void DoWork(object arg)
        {
            LwtUtil.LwtExecutionStatus currentState = lwtUtil.GetCurrentState();
            try
            {
                if (logger != null && logger.IsInfoEnabled) logger.Info("DoWork - begin");
                if (logger != null && logger.IsDebugEnabled) logger.Debug("LwtMaint current state = " + currentState.ToString());

                switch (currentState)
                {
                    // Each reboot state re-runs RebootHandler, which records or re-queues the
                    // request. The state advances only once CheckSystemRebootStatus reports the
                    // reboot done; otherwise it waits for the next tick.
                    case LwtUtil.LwtExecutionStatus.RebootRequiredBeforeInstall:
                        executionManager.RebootHandler();
                        if (lwtUtil.CheckSystemRebootStatus())
                        {
                            advanceToNextState(currentState);
                        }
                        break;
                    case LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall:
                    case LwtUtil.LwtExecutionStatus.RebootRequiredUninstall:
                        executionManager.RebootHandler();
                        if (lwtUtil.CheckSystemRebootStatus())
                        {
                            advanceToNextState(currentState);
                        }
                        break;
                    // The post-reboot step returns a new state, which advanceToNextState then
                    // transforms and saves.
                    case LwtUtil.LwtExecutionStatus.PostRebootAction:
                        currentState = lwtUtil.PostRebootAction();
                        if (logger != null && logger.IsDebugEnabled) logger.Debug("LwtMaint current state = " + currentState.ToString());
                        advanceToNextState(currentState);
                        break;
                    // Validation may turn a failed or unknown state into another one. The result
                    // is saved unchanged unless it matches one of advanceToNextState's cases.
                    case LwtUtil.LwtExecutionStatus.InstallationFailed:
                    case LwtUtil.LwtExecutionStatus.unknown:
                        if (logger != null && logger.IsDebugEnabled) logger.Debug(" S1 Installation Failed or status unknown ");
                        currentState = lwtUtil.ValidateUnknownFailedStatus(currentState);
                        advanceToNextState(currentState);
                        break;
                    case LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired:
                        if (logger != null && logger.IsDebugEnabled) logger.Debug(" S1 Installation Successful No reboot required ");
                        advanceToNextState(currentState);
                        break;
                    // Retries the uninstall on each tick. A state is saved here only once it
                    // reaches UninstallFailedWillNotReAttempt.
                    case LwtUtil.LwtExecutionStatus.UninstallFailed:
                        currentState = lwtUtil.ReAttemptS1Uninstall();
                        if (currentState == LwtUtil.LwtExecutionStatus.UninstallFailedWillNotReAttempt)
                        {
                            advanceToNextState(currentState);
                        }
                        break;
                    case LwtUtil.LwtExecutionStatus.NullState:
                        break;
                    case LwtUtil.LwtExecutionStatus.CheckIfRebootRequired:
                        break;
                }
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled) logger.Error("Interrupted: ", e);
            }
            finally
            {
                // Runs even after an exception and rereads the saved state, so a transition to
                // UninstallSuccessful made during this pass triggers cleanup at once.
                if (lwtUtil.GetCurrentState() == LwtUtil.LwtExecutionStatus.UninstallSuccessful)
                {
                    lwtUtil.RemoveLwtFilesAndDirs();
                }
                if (logger != null && logger.IsInfoEnabled) logger.Info("DoWork - end");
            }
        }

        /// <summary>
        /// Maps a state to the next one, saves it and reports install status.
        /// RebootRequiredBeforeInstall moves to CheckIfRebootRequired while the switch is enabled,
        /// and to UninstallFailed otherwise, which the uninstall retry then handles.
        /// </summary>
        private LwtUtil.LwtExecutionStatus advanceToNextState(LwtUtil.LwtExecutionStatus currentState)
        {
            LwtUtil.LwtExecutionStatus execStatus = LwtUtil.LwtExecutionStatus.NullState;
            switch (currentState)
            {
                case LwtUtil.LwtExecutionStatus.RebootRequiredBeforeInstall:
                    execStatus = LwtConfig.Instance.Enabled ? LwtUtil.LwtExecutionStatus.CheckIfRebootRequired : LwtUtil.LwtExecutionStatus.UninstallFailed;
                    break;
                case LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall:
                    // A discovery run after the reboot decides the post-install state.
                    execStatus = lwtUtil.SendDiscoveryCmd(true);
                    if (execStatus == LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall)
                    {
                        // A discovery result that still needs a reboot records a new request time;
                        // any other result clears it.
                        lwtUtil.SetRebootRequestTime(true);
                    }
                    else
                    {
                        lwtUtil.SetRebootRequestTime(false);
                    }
                    break;
                case LwtUtil.LwtExecutionStatus.RebootRequiredUninstall:
                    // A reverse request found after an uninstall reboot installs the agent again,
                    // and the install result replaces UninstallSuccessful.
                    execStatus = LwtUtil.LwtExecutionStatus.UninstallSuccessful;
                    lwtUtil.SetRebootRequestTime(false);
                    if(lwtUtil.CheckReverseActionRequest(execStatus))
                    {
                        execStatus = executionManager.LwtAction.InstallS1Agent();
                    }
                    break;
                case LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired:
                    // Success keeps its state and clears the request time. A pending reverse
                    // request turns it into an uninstall.
                    execStatus = currentState;
                    lwtUtil.SetRebootRequestTime(false);
                    if(lwtUtil.CheckReverseActionRequest(execStatus))
                    {
                        // Any uninstall result other than RebootRequired or NotInstalled is saved
                        // as UninstallFailed, which the retry path then handles.
                        LwtUtil.LwtInstallStatus uninstallStatus = executionManager.LwtAction.UninstallS1Agent();
                        execStatus = uninstallStatus == LwtUtil.LwtInstallStatus.RebootRequired ? LwtUtil.LwtExecutionStatus.RebootRequiredUninstall : uninstallStatus == LwtUtil.LwtInstallStatus.NotInstalled ? LwtUtil.LwtExecutionStatus.UninstallSuccessful : LwtUtil.LwtExecutionStatus.UninstallFailed;
                    }
                    break;
                default:
                    execStatus = currentState;
                    break;
            }

            // The resulting state is saved even when it equals the state passed in.
            lwtUtil.SaveLwtState(execStatus);
            HandleSendingInstallStatus(execStatus);
            return execStatus;
        }
        /// <summary>
        /// Sends status only when discovery shows a change. A changed discovery file sends the full
        /// data; otherwise, a different install status before and after CheckInstallStatus sends
        /// just the new status. The status mapped from the execution state is used only in a debug
        /// log, and states not listed, such as RebootRequiredUninstall, leave it Unknown.
        /// </summary>
        private void HandleSendingInstallStatus(LwtUtil.LwtExecutionStatus executionStatus)
        {
            LwtUtil.LwtInstallStatus preDiscoveryStatus = statusHandler.CurrentInstallStatus;
            LwtUtil.LwtInstallStatus currentStatus = LwtUtil.LwtInstallStatus.Unknown;
            LwtUtil.LwtInstallStatus postDiscoveryStatus;
            switch (executionStatus)
            {
                case LwtUtil.LwtExecutionStatus.InstallationSuccessful:
                case LwtUtil.LwtExecutionStatus.InstallationSuccessfulNoRebootRequired:
                    currentStatus = LwtUtil.LwtInstallStatus.Installed;
                    break;
                case LwtUtil.LwtExecutionStatus.unknown:
                    currentStatus = LwtUtil.LwtInstallStatus.InstallationFailed;
                    break;
                case LwtUtil.LwtExecutionStatus.UninstallSuccessful:
                    currentStatus = LwtUtil.LwtInstallStatus.NotInstalled;
                    break;
                case LwtUtil.LwtExecutionStatus.RebootRequiredAfterInstall:
                case LwtUtil.LwtExecutionStatus.PostRebootAction:
                    currentStatus = LwtUtil.LwtInstallStatus.RebootRequired;
                    break;
                case LwtUtil.LwtExecutionStatus.RebootRequiredUninstall:
                case LwtUtil.LwtExecutionStatus.InstallationFailed:
                case LwtUtil.LwtExecutionStatus.InstallationFailedWillNotReattempt:
                    break;
            }

            // Read after preDiscoveryStatus, so the pair brackets this one discovery check.
            postDiscoveryStatus = statusHandler.CheckInstallStatus();
            if (statusHandler.IsChangedDiscoveryFile())
            {
                logger.DebugFormat("HandleSendingInstallStatus: msp_lwt_edr_discovery.json was updated, going to send new data with ComponentStatusUpdate");
                statusHandler.CheckAndSendStatusData(false, true);
            }
            else if (preDiscoveryStatus != postDiscoveryStatus)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("HandleSendingInstallStatus: preDiscoveryStatus - '{0}', postDiscoveryStatus - '{1}'", preDiscoveryStatus.ToString(), postDiscoveryStatus.ToString());
                statusHandler.UpdateAndSendStatusData(postDiscoveryStatus, "", false);
            }

            if (preDiscoveryStatus == postDiscoveryStatus && currentStatus != postDiscoveryStatus)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("HandleSendingInstallStatus: currentStatus - '{0}', postDiscoveryStatus - '{1}'", currentStatus.ToString(), postDiscoveryStatus.ToString());
            }
        }
        #endregion

    }
}
