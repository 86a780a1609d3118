/*
 * Tracks and drives an install and uninstall flow for a module run from the temp folder, keeping
 * progress in ApplianceConfig.Instance as the name of an LwtExecutionStatus and a reboot request
 * time string. Progress is recorded with SaveLwtState and SetRebootRequestTime, and after a
 * restart PostRebootAction compares that time with the system startup time before running the
 * installer again. Outcomes are read from a discovery JSON file, either directly by IsInstalled or
 * after SendDiscoveryCmd launches the module's discover command. ValidateUnknownFailedStatus
 * combines these checks with LwtConfig.Instance.Enabled to choose a retried install or a retried
 * uninstall, and RemoveLwtFilesAndDirs deletes the module's files from the Temp directory. Most
 * methods log and return a fallback status instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using LightWeightIntegration.Interfaces;
using Newtonsoft.Json;

namespace LightWeightIntegration
{
    /// <summary>
    /// Every instance creates its own process launcher and lock objects, while the logger is static
    /// and shared, so the locks only serialize calls made on the same instance.
    /// </summary>
    public class LwtUtil
    {
        #region enums

        /// <summary>
        /// Steps and outcomes of the install flow; SaveLwtState stores the member name and
        /// GetCurrentState parses it back by name, so renaming a member makes previously stored
        /// values fail to parse and read back as unknown.
        /// </summary>
        public enum LwtExecutionStatus
        {
            NullState,
            CheckIfRebootRequired,
            RebootRequiredBeforeInstall,
            RebootRequiredAfterInstall,
            RebootRequiredUninstall,
            PostRebootAction,
            InstallationFailed,
            InstallationFailedWillNotReattempt,
            InstallationSuccessful,
            InstallationSuccessfulNoRebootRequired,
            UninstallSuccessful,
            UninstallFailed,
            UninstallFailedWillNotReAttempt,
            DiscoveryFileNotFound,
            unknown
        };

        /// <summary>
        /// Install state returned by ILwtAction.UninstallS1Agent and used by the status handlers;
        /// ReAttemptS1Uninstall maps RebootRequired, Unknown and NotInstalled to execution
        /// statuses.
        /// </summary>
        public enum LwtInstallStatus
        {
            Unknown,
            NotInstalled,
            PendingInstallation,
            Installed,
            InstallationFailed,
            Uninstalling,
            RebootRequired,
            CheckStatus
        }
        #endregion enums

        #region private properties

        /// <summary>
        /// Launches the discover command in SendDiscoveryCmd; set once by the constructor.
        /// </summary>
        private IProcessLauncher _iProcessLauncher;
        /// <summary>
        /// Each lock guards one method only: StatusLock is taken by SaveLwtState and
        /// GetCurrentStateLock by GetCurrentState, so a save and a read of the state do not exclude
        /// each other; the two reboot time locks are split the same way.
        /// </summary>
        object StatusLock = new object();
        object RebootRequestTimeLock = new object();
        object GetRebootRequestTimeLock = new object();
        object GetCurrentStateLock = new object();
        #endregion private properties

        #region Constructor

        public LwtUtil()
        {
            _iProcessLauncher = new ProcessLauncher();
        }

        #endregion Constructor

        #region public methods

        /// <summary>
        /// Writes the member name, for example "RebootRequiredUninstall", to appliance config; a
        /// failure is only logged, so the caller cannot tell that the state was not stored.
        /// </summary>
        public void SaveLwtState(LwtExecutionStatus state)
        {
            lock (StatusLock)
            {
                try
                {
                    ApplianceConfig.Instance.lwtState = state.ToString();
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("SaveLwtState:Failed to save state:{0}", ex);
                }
            }
        }

        /// <summary>
        /// Parses the stored name back into LwtExecutionStatus; a null, empty or unrecognized name
        /// makes Enum.Parse throw, which is logged at debug level and turned into unknown.
        /// </summary>
        public LwtExecutionStatus GetCurrentState()
        {
            lock (GetCurrentStateLock)
            {
                try
                {
                    string state = string.Empty;
                    state = ApplianceConfig.Instance.lwtState;
                    logger.DebugFormat("GetCurrentState: The current LWT state: {0}", state);

                    // This Enum.Parse overload is case-sensitive and also accepts a numeric string
                    // such as "3", which yields the member with that value.
                    return (LwtExecutionStatus)Enum.Parse(typeof(LwtExecutionStatus), state);
                }
                catch (Exception ex)
                {
                    logger.DebugFormat("GetCurrentState: Failed to retrieve the current state: {0}", ex);
                    return LwtExecutionStatus.unknown;
                }
            }
        }
        /// <summary>
        /// Runs the installer again once the machine has started after the recorded reboot request.
        /// An empty or null request time returns unknown without doing anything, and a request time
        /// later than system startup means no restart has happened yet. Otherwise both the
        /// installer and s1_install.json must exist in the temp folder, or InstallationFailed is
        /// returned.
        /// </summary>
        public LwtExecutionStatus PostRebootAction()
        {
            string tempFolder = string.Empty;
            string installerPath = string.Empty;
            string installjson = string.Empty;
            string rebootTime = string.Empty;

            if (logger != null && logger.IsWarnEnabled) { logger.WarnFormat(" PostRebootAction(): Attempting install after reboot"); }

            try
            {
                DateTime systemStartUpTime = SystemTicks.GetSystemStartupTime();
                rebootTime = GetRebootRequestTime();

                if (!string.IsNullOrEmpty(rebootTime))
                {
                    // The format must match the one written by SetRebootRequestTime; any other
                    // text makes ParseExact throw, and the catch returns unknown.
                    var requestTime = DateTime.ParseExact(rebootTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                    // Example: a request stored as 10:15:00 with startup at 09:40:00 on the same
                    // day is later than startup, so the install waits; startup at 10:20:00 lets it
                    // proceed, and equal times also proceed.
                    if (requestTime > systemStartUpTime)
                    {
                        if (logger != null) { logger.Trace("PostRebootAction():Reboot request still pending, checking RebootManager queue."); }
                        return LwtExecutionStatus.RebootRequiredBeforeInstall;
                    }

                    // Installer files are looked up only after the reboot check, so a pending
                    // reboot returns before the temp folder is read.
                    tempFolder = Utility.GetTempFolder();
                    installerPath = Path.Combine(tempFolder, "msp-lwt-edr-module.exe");
                    installjson = Path.Combine(tempFolder, "s1_install.json");

                    if (!File.Exists(installerPath) || !File.Exists(installjson))
                    {
                        if (logger != null) { logger.Trace("PostRebootAction():Installer File Not available, Installtion failed"); }

                        return LwtExecutionStatus.InstallationFailed;
                    }

                    // A new installer module is created for each attempt and gets this class's
                    // static logger.
                    ILwtAction module = new LwtInstallerModule(logger);
                    LwtExecutionStatus status = module.InstallS1Agent();

                    if (logger != null) { logger.Trace("PostRebootAction():Executed Install after reboot"); }

                    // Every status from InstallS1Agent, including InstallationFailed and reboot
                    // requests, is returned to the caller; the failure case only adds an error
                    // log.
                    if (status == LwtExecutionStatus.InstallationFailed)
                    {
                        if (logger != null)
                        {
                            logger.ErrorFormat("PostRebootAction(): Installation failed with exit code 1 ");
                        }
                        return LwtExecutionStatus.InstallationFailed;
                    }

                    return status;
                }

                // Reached when no reboot request time is stored.
                return LwtExecutionStatus.unknown;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("PostRebootAction(): failed to re-execute install: {0}", ex.ToString());
                }
                return LwtExecutionStatus.unknown;
            }
        }
        /// <summary>
        /// Launches the discover command in the temp folder and then reads its outcome with
        /// IsInstalled. The installed flag only selects the fallback on failure: true, the default,
        /// reports RebootRequiredAfterInstall and false reports unknown, which is what
        /// ValidateUnknownFailedStatus passes. A missing installer returns NullState whatever the
        /// flag.
        /// </summary>
        public LwtExecutionStatus SendDiscoveryCmd(bool installed = true)
        {
            try
            {
                string discoveryCmd = string.Empty;
                string tempPath = string.Empty;
                if (logger != null && logger.IsWarnEnabled) { logger.WarnFormat(" SendDiscoveryCmd(): Attempting to send discovery cmd post installation after reboot"); }

                discoveryCmd = GetDiscoveryCmd(out tempPath);

                // GetDiscoveryCmd returns a null command and an empty path when building the
                // command throws; either empty value stops here.
                if (string.IsNullOrEmpty(discoveryCmd) || string.IsNullOrEmpty(tempPath))
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat("SendDiscoveryCmd(): failed to get disocverycmd");
                    }
                    return installed ? LwtExecutionStatus.RebootRequiredAfterInstall : LwtExecutionStatus.unknown;
                }
               
                if (File.Exists(Path.Combine(tempPath, "msp-lwt-edr-module.exe")))
                {
                    // Only a null result counts as a launch failure; the result is not inspected
                    // further, and the outcome comes from the discovery JSON read by IsInstalled.
                    ProcessLauncher.ProcessExecutionResult executionResult = _iProcessLauncher.LaunchProcess(null, discoveryCmd, LWTKeys.executionTimeOutInSeconds, logger, true);

                    if (executionResult == null)
                    {
                        if (logger != null)
                        {
                            logger.ErrorFormat("SendDiscoveryCmd(): failed to execute disocverycmd");
                        }
                        return installed ? LwtExecutionStatus.RebootRequiredAfterInstall : LwtExecutionStatus.unknown;
                    }

                    return IsInstalled(tempPath);
                }
                else
                {
                    if (logger != null) logger.WarnFormat("SendDiscoveryCmd(): LwtInstaller not available cannot send discovery cmd");
                    return LwtExecutionStatus.NullState;
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("SendDiscoveryCmd(): failed to execute discovery cmd: {0}", ex.ToString());
                }
                return installed ? LwtExecutionStatus.RebootRequiredAfterInstall : LwtExecutionStatus.unknown;
            }
        }

        /// <summary>
        /// Maps the discovery JSON in tempPath to a status from reboot_required and whether
        /// third_party_agent_id is set: "true" with an id gives RebootRequiredAfterInstall, "true"
        /// without one gives RebootRequiredBeforeInstall, and "false" with an id gives
        /// InstallationSuccessfulNoRebootRequired.
        /// </summary>
        public LwtExecutionStatus IsInstalled(string tempPath)
        {
            try
            {
                string data = string.Empty;
                string discoveryJsonPath = Path.Combine(tempPath, "msp_lwt_edr_discovery.json");

                if (File.Exists(discoveryJsonPath))
                {
                    data = File.ReadAllText(discoveryJsonPath); //get discovery json

                    DiscoveryJson discoveryStatus = JsonConvert.DeserializeObject<DiscoveryJson>(data);

                    // Comparisons are exact and case-sensitive, so "True", a missing field that
                    // deserializes as null, or "false" without an agent id all reach the final
                    // else and give unknown.
                    if (discoveryStatus.reboot_required == "true" && !string.IsNullOrEmpty(discoveryStatus.third_party_agent_id))
                    {
                        if (logger.IsWarnEnabled) { logger.WarnFormat("IsInstalled(): Successfuly Installed S1 Reboot required."); }
                        return LwtExecutionStatus.RebootRequiredAfterInstall;
                    }
                    if (discoveryStatus.reboot_required == "true" && (string.IsNullOrEmpty(discoveryStatus.third_party_agent_id)))
                    {
                        if (logger.IsWarnEnabled) { logger.WarnFormat("GetRebootStatus(): Reboot required before install."); }
                        return LwtExecutionStatus.RebootRequiredBeforeInstall;
                    }

                    if (discoveryStatus.reboot_required == "false" && !string.IsNullOrEmpty(discoveryStatus.third_party_agent_id))
                    {
                        if (logger.IsWarnEnabled) { logger.WarnFormat("IsInstalled(): S1 Installation successful no reboot required."); }
                        return LwtExecutionStatus.InstallationSuccessfulNoRebootRequired;
                    }
                    else
                    {
                        if (logger.IsWarnEnabled) { logger.ErrorFormat("IsInstalled(): Unable to retrieve install status"); }
                        return LwtExecutionStatus.unknown;
                    }
                }
                else
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat("IsInstalled(): Discover Json file not found");
                    }
                    // A missing file is kept apart from unknown so ValidateUnknownFailedStatus can
                    // respond by sending the discover command.
                    return LwtExecutionStatus.DiscoveryFileNotFound;
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("IsInstalled(): failed to get disocveryjson: {0}", ex.ToString());
                }
                // Unreadable or malformed JSON lands here and reports unknown.
                return LwtExecutionStatus.unknown;
            }

        }

        /// <summary>
        /// Builds the argument string for the discover command and returns the temp folder through
        /// tempPath, which SendDiscoveryCmd uses to find the installer and the discovery JSON.
        /// Example: with a temp folder of C:\Work\Temp the result is "/c cd C:\Work\Temp &amp;&amp;
        /// msp-lwt-edr-module.exe status --action=discover".
        /// </summary>
        public string GetDiscoveryCmd(out string tempPath)
        {
            try
            {

                string discoveryCmd = string.Empty;
                string cdStartpath = "/c cd";
                tempPath = Utility.GetTempFolder();
                string preCmdConjunc = "&&";
                discoveryCmd = "msp-lwt-edr-module.exe status --action=discover";

                return string.Join(" ", cdStartpath, tempPath, preCmdConjunc, discoveryCmd);
            }
            catch (Exception ex)
            {
                // The out parameter must be assigned on every path; on failure it is empty and the
                // command is null, and SendDiscoveryCmd checks both.
                tempPath = string.Empty;
                if (logger != null)
                {
                    logger.ErrorFormat("GetDiscoveryCmd(): failed to get disocverycmd: {0}", ex.ToString());
                }
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a stored reboot request time is earlier than system startup,
        /// meaning the machine has started since the request. Equal times give false, and an empty
        /// or malformed stored time makes ParseExact throw, which also gives false.
        /// </summary>
        public bool CheckSystemRebootStatus()
        {
            try
            {
                DateTime systemStartUpTime = SystemTicks.GetSystemStartupTime();
                string rebootTime = ApplianceConfig.Instance.lwtS1RebootRequestTime;
                var requestTime = DateTime.ParseExact(rebootTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                if (requestTime < systemStartUpTime)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("CheckSystemRebootStatus(): failed to get reboot status: {0}", ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Stores the current local time in the fixed format read by PostRebootAction and
        /// CheckSystemRebootStatus; passing false stores an empty string, which clears the request
        /// so PostRebootAction returns unknown and CheckSystemRebootStatus returns false.
        /// </summary>
        public void SetRebootRequestTime(bool rebootRequired = true)
        {
            lock (RebootRequestTimeLock)
            {
                try
                {
                    string rebootTime = string.Empty;
                    if (rebootRequired) { rebootTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
                    ApplianceConfig.Instance.lwtS1RebootRequestTime = rebootTime;
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("SetRebootRequestTime() :Failed tosave time:{0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns the stored text unparsed: empty when nothing is set, null only when reading the
        /// config throws; PostRebootAction treats both alike.
        /// </summary>
        public string GetRebootRequestTime()
        {
            lock (GetRebootRequestTimeLock)
            {
                try
                {
                    string rebootTime = string.Empty;
                    rebootTime = ApplianceConfig.Instance.lwtS1RebootRequestTime;
                    logger.DebugFormat("GetRebootRequestTime(): Reboot requested time: {0}", rebootTime);

                    return rebootTime;
                }
                catch (Exception ex)
                {
                    logger.DebugFormat("GetRebootRequestTime(): Failed to retrieve the Reboot requested time: {0}", ex);
                    return null;
                }
            }

        }

        /// <summary>
        /// True once more than five minutes have passed since system startup. Example: startup at
        /// 09:00:00 and now 09:05:30 gives true, while now exactly 09:05:00 gives false. An error
        /// reading the startup time also gives false.
        /// </summary>
        public bool CheckSytemBootUpPlusFiveMinutes()
        {
            try
            {
                DateTime systemStartUpTimePlusFiveMinutes = SystemTicks.GetSystemStartupTime().AddMinutes(5);

                DateTime now = DateTime.Now;
                if (now > systemStartUpTimePlusFiveMinutes)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("CheckSytemBootUpPlusTenMinutes(): failed to get reboot status", ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Reports whether a completed action now contradicts configuration: true after
        /// InstallationSuccessfulNoRebootRequired when LwtConfig.Instance.Enabled is false, or
        /// after UninstallSuccessful when it is true. Any other status, including
        /// InstallationSuccessful, and any exception give false.
        /// </summary>
        public bool CheckReverseActionRequest(LwtExecutionStatus status)
        {
            try
            {
                if (status == LwtExecutionStatus.InstallationSuccessfulNoRebootRequired)
                {
                    logger.DebugFormat("CheckReverseActionRequest(): Checking after successful install");
                    return LwtConfig.Instance.Enabled ? false : true;
                }

                else if (status == LwtExecutionStatus.UninstallSuccessful)
                {
                    logger.DebugFormat("CheckReverseActionRequest(): Checking after successful uninstall");
                    return LwtConfig.Instance.Enabled ? true : false;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("CheckReverseActionRequest(): Failed to check Reverse action request: {0}", ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Retries the install from the given folder. Unlike PostRebootAction, a missing installer
        /// or s1_install.json returns InstallationFailedWillNotReattempt, and an exception returns
        /// unknown; otherwise the status from InstallS1Agent is returned.
        /// </summary>
        public LwtExecutionStatus ReAttemptS1Install(string tempPath)
        {
            if (logger != null && logger.IsWarnEnabled) { logger.WarnFormat(" ReAttemptS1Install(): Attempting Reinstall"); }

            try
            {
                string installerPath = string.Empty;
                string installjson = string.Empty;
                installerPath = Path.Combine(tempPath, "msp-lwt-edr-module.exe");
                installjson = Path.Combine(tempPath, "s1_install.json");

                if (!File.Exists(installerPath) || !File.Exists(installjson))
                {
                    if (logger != null)
                    {
                        logger.Trace("ReAttemptS1Install():Installer File Not available, Installtion failed");
                    }
                    return LwtExecutionStatus.InstallationFailedWillNotReattempt;
                }

                ILwtAction module = new LwtInstallerModule(logger);
                LwtExecutionStatus status = module.InstallS1Agent();
                if (logger != null)
                {
                    logger.Trace("ReAttemptS1Install():Executed ReAttempt on Install");
                }
                if (status == LwtExecutionStatus.InstallationFailed)
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat("ReAttemptS1Install(): Installation failed with exit code 1 ");
                    }
                    return LwtExecutionStatus.InstallationFailed;
                }

                return status;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("ReAttemptS1Install(): failed to re-execute install: {0}", ex.ToString());
                }
                return LwtExecutionStatus.unknown;
            }
        }

        /// <summary>
        /// Retries the uninstall from the temp folder, which must hold both the installer and
        /// s1_uninstall_enc.txt. The LwtInstallStatus from UninstallS1Agent is mapped:
        /// RebootRequired becomes RebootRequiredUninstall, NotInstalled becomes
        /// UninstallSuccessful, and every other value, like an exception, becomes
        /// UninstallFailedWillNotReAttempt.
        /// </summary>
        public LwtExecutionStatus ReAttemptS1Uninstall()
        {
            if (logger != null && logger.IsWarnEnabled) { logger.WarnFormat(" ReAttemptS1UnInstall(): Attempting ReUninstall"); }

            try
            {
                string tempFolder = string.Empty;
                tempFolder = Utility.GetTempFolder();

                string installerPath = string.Empty;
                string uninstalljson = string.Empty;
                installerPath = Path.Combine(tempFolder, "msp-lwt-edr-module.exe");
                uninstalljson = Path.Combine(tempFolder, "s1_uninstall_enc.txt");

                if (!File.Exists(installerPath) || !File.Exists(uninstalljson))
                {
                    if (logger != null)
                    {
                        logger.Trace("ReAttemptS1UnInstall():Installer File Not available, UnInstalltion failed");
                    }
                    return LwtExecutionStatus.UninstallFailedWillNotReAttempt;
                }

                ILwtAction module = new LwtInstallerModule(logger);
                LwtInstallStatus uninstallstatus = module.UninstallS1Agent();
                if (logger != null)
                {
                    logger.Trace("ReAttemptS1UnInstall():Executed ReAttempt on UnInstall");
                }
                if (uninstallstatus == LwtInstallStatus.RebootRequired)
                {
                    LwtExecutionStatus executionStatus = LwtExecutionStatus.RebootRequiredUninstall;
                    // This is the only call to SaveLwtState in the class, so the pending reboot is
                    // recorded even if the caller does not save the result; other results are left
                    // for the caller.
                    SaveLwtState(executionStatus);
                    return executionStatus;
                }

                else if (uninstallstatus == LwtInstallStatus.Unknown)
                {
                    return LwtExecutionStatus.UninstallFailedWillNotReAttempt;
                }

                else if (uninstallstatus == LwtInstallStatus.NotInstalled)
                {
                    return LwtExecutionStatus.UninstallSuccessful;
                }

                return LwtExecutionStatus.UninstallFailedWillNotReAttempt;
            }

            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("ReAttemptS1Install(): failed to re-execute install: {0}", ex.ToString());
                }
                return LwtExecutionStatus.UninstallFailedWillNotReAttempt;
            }
        }
        /// <summary>
        /// Resolves an unknown or failed status into a concrete one. For unknown, the discovery
        /// JSON is checked first: a known install result is returned, a missing file triggers
        /// SendDiscoveryCmd(false), and a still unknown result retries the install when enabled.
        /// Then InstallationFailed with the integration enabled retries the install, any status
        /// while disabled retries the uninstall, and everything else gives unknown.
        /// </summary>
        public LwtExecutionStatus ValidateUnknownFailedStatus(LwtExecutionStatus status)
        {
            if (logger != null && logger.IsWarnEnabled) { logger.WarnFormat(" ValidateUnknownFailedStatus(): verify unknown status"); }

            string tempFolder = string.Empty;
            // Called outside the try block, so an exception from GetTempFolder reaches the caller
            // instead of becoming InstallationFailed.
            tempFolder = Utility.GetTempFolder();
            LwtExecutionStatus installstatus;
            LwtExecutionStatus executionstatus;
            LwtExecutionStatus uninstallstatus;
            LwtExecutionStatus finalstatus;

            try
            {
                if (status == LwtExecutionStatus.unknown)
                {
                    installstatus = IsInstalled(tempFolder);
                    switch (installstatus)
                    {
                        case LwtExecutionStatus.RebootRequiredAfterInstall:
                        case LwtExecutionStatus.RebootRequiredBeforeInstall:
                        case LwtExecutionStatus.InstallationSuccessfulNoRebootRequired:
                            {
                                if (logger != null) { logger.DebugFormat("ValidateUnknownFailedStatus():Updated state: {0}", installstatus.ToString()); }
                                return installstatus;
                            }

                        // Passing false makes a failed discovery report unknown rather than
                        // RebootRequiredAfterInstall; a missing installer still reports NullState.
                        case LwtExecutionStatus.DiscoveryFileNotFound:
                            {
                                installstatus = SendDiscoveryCmd(false);
                                if (logger != null) { logger.DebugFormat("ValidateUnknownFailedStatus():Updated state: {0}", installstatus.ToString()); }
                                return installstatus;
                            }
                    }

                    // IsInstalled returns only the cases handled above or unknown, so the status
                    // here is unknown; when disabled this block is skipped and control falls to
                    // the uninstall branch below.
                    if (installstatus == LwtExecutionStatus.unknown && LwtConfig.Instance.Enabled)
                    {
                        installstatus = ReAttemptS1Install(tempFolder);
                        if (logger != null) { logger.DebugFormat("ValidateUnknownFailedStatus():Updated state: {0}", installstatus.ToString()); }
                        return installstatus;
                    }
                }

                if (status == LwtExecutionStatus.InstallationFailed && LwtConfig.Instance.Enabled)
                {
                    executionstatus = ReAttemptS1Install(tempFolder);
                    if (logger != null) { logger.DebugFormat("ValidateUnknownFailedStatus():Updated state: {0}", executionstatus.ToString()); }
                    finalstatus = executionstatus;
                }
               
                else if (!LwtConfig.Instance.Enabled)
                {
                    // Reached for any input status while disabled, including InstallationFailed
                    // and an unknown status whose discovery check also came back unknown.
                    uninstallstatus = ReAttemptS1Uninstall();
                    if (logger != null) { logger.DebugFormat("ValidateUnknownFailedStatus():Updated state: {0}", uninstallstatus.ToString()); }
                    finalstatus = uninstallstatus;
                }

                else
                {
                    // Example: InstallationSuccessful with the integration enabled matches neither
                    // branch and comes back as unknown.
                    finalstatus = LwtExecutionStatus.unknown;
                }
            }
           
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("ValidateUnknownFailedStatus(): validate unknown status: {0}", ex.ToString());
                }
                // An exception not handled inside the called methods, such as one from reading
                // LwtConfig, reports InstallationFailed.
                finalstatus = LwtExecutionStatus.InstallationFailed;
            }

            return finalstatus;
            
        }

        /// <summary>
        /// Deletes every path returned by GetLwtFilesAndDirs; DeleteFileOrDirectory handles its own
        /// errors, so one failed deletion does not stop the rest.
        /// </summary>
        public void RemoveLwtFilesAndDirs()
        {
            // Called before the try, but GetLwtFilesAndDirs catches its own errors and returns
            // whatever it has gathered, possibly an empty list.
            List<string> lwtFilesAndDirsToRemove = GetLwtFilesAndDirs();
            try
            {
                if (lwtFilesAndDirsToRemove != null)
                {
                    foreach (string lwtFileOrDirToRemove in lwtFilesAndDirsToRemove)
                    {
                        DeleteFileOrDirectory(lwtFileOrDirToRemove);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to remove temp LWT directory. Error: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Lists the module's top-level files in the Temp folder under the appliance base
        /// directory, plus its logs subfolder; other subfolders are not included, and nothing is
        /// added when Temp does not exist.
        /// </summary>
        private List<string> GetLwtFilesAndDirs()
        {
            List<string> lwtFilesAndDirs = new List<string>();
            try
            {
                DirectoryInfo baseDirectory = new DirectoryInfo(Utility.ApplianceBaseDirectory);
                string tempFolder = Path.Combine(baseDirectory.FullName, "Temp");

                if (Directory.Exists(tempFolder) && Directory.GetFiles(tempFolder) != null)
                {
                    // Matches file names starting with msp-lwt, msp_lwt or s1_, case-sensitively:
                    // msp-lwt-edr-module.exe, msp_lwt_edr_discovery.json and s1_install.json
                    // match, while S1_install.json does not.
                    Regex setupFileFilter = new Regex("^(msp-lwt|msp_lwt|s1_)");
                    lwtFilesAndDirs.AddRange(Directory.GetFiles(tempFolder, "*.*").Where(f => setupFileFilter.IsMatch(Path.GetFileName(f))));

                    // Added whether or not the folder exists; DeleteFileOrDirectory skips a path
                    // that is neither a directory nor a file.
                    lwtFilesAndDirs.Add(Path.Combine(tempFolder, "logs"));
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Fail to get LWT files. Exception: {0}", e.ToString());
                }
            }
            return lwtFilesAndDirs;
        }

        /// <summary>
        /// Deletes a directory recursively or a single file, checking for a directory first; a path
        /// that is neither is ignored, and errors such as a locked file are logged and swallowed.
        /// </summary>
        private void DeleteFileOrDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Removed temp LWT directory. Path: {0}", path);
                    }
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Removed temp LWT file. Path: {0}", path);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("DeleteFile(): failed to delete file {0}: {1}", path, ex.ToString());
                }
            }
        }

        #endregion public methods

        #region private fields
        /// <summary>
        /// Static and initialized before any instance exists, so every method can reach it; it logs
        /// under the LwtExecutionManager category, and some methods still check it for null.
        /// </summary>
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LwtExecutionManager)), null, null);
        #endregion private fields
    }
}
