/*
 * Tracks the install status of a lightweight EDR agent, keeps it in ApplianceConfig through
 * CurrentInstallStatus, and reports it as an MSP_LWT_S1 component status update. A status check
 * builds a command with GetCheckStatusCmd and runs it through ExecuteGolangCmd. It then reads the
 * discovery JSON from the temp folder with GetDiscoveryData and derives Installed, NotInstalled,
 * RebootRequired or Unknown. UpdateAndSendStatusData either records and sends a transitional
 * status directly or falls through to CheckAndSendStatusData. PendingInstallation and Uninstalling
 * clear NewInstallationInfoAvailable, which makes both check methods return the stored status
 * without running the command.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using Newtonsoft.Json;

namespace LightWeightIntegration.LwtStatusHandler
{
    using static LwtUtil;

    public class EDRStatusHandler : LwtStatusManager, ILwtStatusHandler, ILwtEDRStatusHandler
    {
        /// <summary>
        /// Static but assigned in the constructor, so each new instance replaces the logger shared
        /// by all instances.
        /// </summary>
        private static AgentLog _logger;

        /// <summary>
        /// The getter never reads this field; reads always come from the string persisted in
        /// ApplianceConfig.
        /// </summary>
        private LwtInstallStatus _installStatus;
        private static readonly object _statusLock = new object();
        private readonly object lockNewInstallationInfoAvailable = new object();
        /// <summary>
        /// Starts true so checks run until an install or uninstall status is recorded; static, so
        /// the flag is shared across instances.
        /// </summary>
        private static bool _newInstallationInfoAvailable = true;

        public EDRStatusHandler()
        {
            _logger = new AgentLog(log4net.LogManager.GetLogger(typeof(EDRStatusHandler)), null, null);
        }


        public LwtInstallStatus CurrentInstallStatus
        {
            // Parses the stored name on every read; a null or non-member string makes Enum.Parse
            // throw, which callers inside try blocks turn into Unknown.
            get => (LwtInstallStatus)Enum.Parse(typeof(LwtInstallStatus), ApplianceConfig.Instance.LwtS1Status);
            set
            {
                _installStatus = value;
                // Stored as the enum name so the getter's Enum.Parse can read it back.
                ApplianceConfig.Instance.LwtS1Status = _installStatus.ToString();
            }

        }



        public bool NewInstallationInfoAvailable
        {
            // Read without taking the lock that the setter uses.
            get => _newInstallationInfoAvailable;
            set
            {
                lock (lockNewInstallationInfoAvailable)
                {
                    _newInstallationInfoAvailable = value;
                }
            }
        }

        /// <summary>
        /// Returns true only when the file's SHA-1 differs from the stored hash, and it stores the
        /// new hash at that point. A second call on an unchanged file therefore returns false. A
        /// missing file or any other error is logged and yields false.
        /// </summary>
        public bool IsChangedDiscoveryFile()
        {
            try
            {
                var isChanged = false;
                string sha1 = string.Empty;
                using (var stream = File.OpenRead(Path.Combine(Utility.GetTempFolder(), "msp_lwt_edr_discovery.json")))
                using (var sha1Provider = new SHA1CryptoServiceProvider())
                {
                    var hash = sha1Provider.ComputeHash(stream);
                    // Upper-case hex with dashes removed, e.g. bytes 0A 1B become "0A1B"; the
                    // comparison below ignores case.
                    sha1 = BitConverter.ToString(hash).Replace("-", string.Empty);
                    isChanged = !sha1.Equals(LwtConfig.Instance.DiscoveryDataHash, StringComparison.OrdinalIgnoreCase);
                }

                if (isChanged)
                {
                    _logger.TraceFormat("IsChangedDiscoveryFile: msp_lwt_edr_discovery.json was rewrited, going to update DiscoveryDataHash");
                    LwtConfig.Instance.DiscoveryDataHash = sha1;
                }

                return isChanged;
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to compare discovery file. Error: {0}", e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs under a static lock, so concurrent calls record and send statuses one at a time.
        /// Any exception is logged and yields Unknown without sending an update.
        /// </summary>
        public LwtInstallStatus UpdateAndSendStatusData(LwtInstallStatus newStatusValue = LwtInstallStatus.CheckStatus, string statusDetails = "", bool isDiscoverAction = true)
        {
            try
            {
                lock (_statusLock)
                {
                    // Only PendingInstallation and Uninstalling set the flag to false. Any other
                    // value, such as InstallationFailed or Unknown, sets it back to true and so
                    // allows checks again.
                    NewInstallationInfoAvailable = !(newStatusValue == LwtInstallStatus.PendingInstallation || newStatusValue == LwtInstallStatus.Uninstalling);

                    switch (newStatusValue)
                    {
                        case LwtInstallStatus.Unknown:
                        case LwtInstallStatus.PendingInstallation:
                        case LwtInstallStatus.InstallationFailed:
                        case LwtInstallStatus.Uninstalling:
                            // The second argument is read before the assignment below, so the log
                            // shows the old stored status.
                            _logger.InfoFormat("Current installation status set to [ {0} ] from [ {1} ]", newStatusValue, CurrentInstallStatus);
                            CurrentInstallStatus = newStatusValue;
                            var oneDeepComplexT = new OneDeepComplexTConfig("MSP_LWT_S1");
                            // Reads the status back from config, so the value sent is the parsed
                            // stored value.
                            oneDeepComplexT.AddComplexValue("install_status", CurrentInstallStatus);
                            oneDeepComplexT.AddComplexValue("status_details", statusDetails);
                            SendComponentStatusUpdate(oneDeepComplexT, _logger);
                            return CurrentInstallStatus;
                        default:
                            // Covers CheckStatus, the default, and any other value; the requested
                            // value is not stored here, and the check derives the status itself.
                            return CheckAndSendStatusData(isDiscoverAction);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.ErrorFormat("UpdateAndSendStatusData(): Failed to get s1 agent status: {0}", ex.ToString());
                return LwtInstallStatus.Unknown;
            }
        }

        /// <summary>
        /// Derives the status the same way as CheckAndSendStatusData but sends no update, and only
        /// the stored status is changed.
        /// </summary>
        public LwtInstallStatus CheckInstallStatus()
        {
            try
            {
                if (!_newInstallationInfoAvailable)
                {
                    _logger.TraceFormat("CheckStatus process cannot be initiated. The Lwt EDR is currently in the process of being installed/uninstalled. The S1 installation status currently is: {0}", CurrentInstallStatus);
                    return CurrentInstallStatus;
                }

                // Passing false picks the isinstalled action whenever the discovery file already
                // exists.
                var cmd = GetCheckStatusCmd(out var golangLocation, false);
                if (string.IsNullOrEmpty(cmd))
                {
                    CurrentInstallStatus = LwtInstallStatus.Unknown;
                    return CurrentInstallStatus;
                }

                var output = ExecuteGolangCmd(cmd, _logger);
                if (output == null)
                {
                    CurrentInstallStatus = LwtInstallStatus.Unknown;
                    return CurrentInstallStatus;
                }

                var json = GetDiscoveryData(golangLocation);
                // Installed needs both the marker text in the command output and a non-empty agent
                // id from the discovery data.
                var isInstalled = output.Contains("SentinelOne is installed") && !string.IsNullOrEmpty(json.third_party_agent_id);

                // A reboot_required value of exactly "true" wins over the installed check, so the
                // status is RebootRequired even when the agent id is empty. Any other value,
                // including null or "True", falls through to Installed or NotInstalled.
                CurrentInstallStatus = json.reboot_required == "true" ? LwtInstallStatus.RebootRequired : isInstalled ? LwtInstallStatus.Installed : LwtInstallStatus.NotInstalled;
            }
            catch (Exception ex)
            {
                _logger?.ErrorFormat("*** ERROR *** Failed to get s1 agent status: {0}", ex.ToString());
                CurrentInstallStatus = LwtInstallStatus.Unknown;
            }

            return CurrentInstallStatus;
        }

        /// <summary>
        /// Each path, including the catch, ends by sending an update before it returns the stored
        /// status.
        /// </summary>
        public LwtInstallStatus CheckAndSendStatusData(bool isDiscoverAction = true, bool checkStatus = false)
        {
            // Created before the try so the catch block can still send an update.
            var oneDeepComplexT = new OneDeepComplexTConfig("MSP_LWT_S1");
            try
            {
                if (!_newInstallationInfoAvailable)
                {
                    _logger.TraceFormat("CheckStatus process cannot be initiated. The Lwt EDR is currently in the process of being installed/uninstalled. The S1 installation status currently is: {0}", CurrentInstallStatus);
                    oneDeepComplexT.AddComplexValue("install_status", CurrentInstallStatus);
                    oneDeepComplexT.AddComplexValue("status_details", "CheckStatus process cannot be initiated. The Lwt EDR is currently in the process of being installed/uninstalled.");
                    SendComponentStatusUpdate(oneDeepComplexT, _logger);
                    return CurrentInstallStatus;
                }

                var cmd = GetCheckStatusCmd(out var golangLocation, isDiscoverAction);
                if (string.IsNullOrEmpty(cmd))
                {
                    CurrentInstallStatus = LwtInstallStatus.Unknown;
                    oneDeepComplexT.AddComplexValue("install_status", CurrentInstallStatus);
                    oneDeepComplexT.AddComplexValue("status_details", "Failed to get command line to check S1 status.");
                    SendComponentStatusUpdate(oneDeepComplexT, _logger);
                    return CurrentInstallStatus;
                }

                var output = ExecuteGolangCmd(cmd, _logger);
                if (output == null)
                {
                    CurrentInstallStatus = LwtInstallStatus.Unknown;
                    oneDeepComplexT.AddComplexValue("install_status", CurrentInstallStatus);
                    oneDeepComplexT.AddComplexValue("status_details", "Launch process failed for S1 installation status. Failing Execution task.");
                    SendComponentStatusUpdate(oneDeepComplexT, _logger);
                    return CurrentInstallStatus;
                }

                var json = GetDiscoveryData(golangLocation);

                var isInstalled = output.Contains("SentinelOne is installed") && !string.IsNullOrEmpty(json.third_party_agent_id);
                CurrentInstallStatus = json.reboot_required == "true" ? LwtInstallStatus.RebootRequired : isInstalled ? LwtInstallStatus.Installed : LwtInstallStatus.NotInstalled;

                // The status is always sent; the extra fields below depend on the installed check
                // and the flags.
                oneDeepComplexT.AddComplexValue("install_status", CurrentInstallStatus);

                // Example: marker present, agent id set, reboot_required "true" gives
                // RebootRequired with "Reboot required after install" plus the version fields. The
                // same output with reboot_required "false" sends those fields only when
                // checkStatus is true.
                if (isInstalled)
                {
                    if (CurrentInstallStatus == LwtInstallStatus.RebootRequired || checkStatus)
                    {
                        if (CurrentInstallStatus == LwtInstallStatus.RebootRequired)
                        {
                            oneDeepComplexT.AddComplexValue("status_details", "Reboot required after install");
                        }

                        // The discovery values are copied as read, so null properties are added as
                        // null values.
                        oneDeepComplexT.AddComplexValue("third_party_version", json.third_party_version);
                        oneDeepComplexT.AddComplexValue("third_party_agent_id", json.third_party_agent_id);
                        oneDeepComplexT.AddComplexValue("go_module_version", json.go_module_version);
                        oneDeepComplexT.AddComplexValue("reboot_required", json.reboot_required);
                        oneDeepComplexT.AddComplexValue("console_url", json.console_url);
                    }
                }
                else
                {
                    // Reached when not installed but reboot_required is "true", which is read here
                    // as a pending uninstall reboot.
                    if (CurrentInstallStatus == LwtInstallStatus.RebootRequired)
                    {
                        oneDeepComplexT.AddComplexValue("status_details", "Reboot required after uninstall");
                    }
                }

                SendComponentStatusUpdate(oneDeepComplexT, _logger);
            }
            catch (Exception ex)
            {
                _logger?.ErrorFormat("*** ERROR *** Failed to get s1 agent status: {0}", ex.ToString());
                CurrentInstallStatus = LwtInstallStatus.Unknown;
                oneDeepComplexT.AddComplexValue("install_status", LwtInstallStatus.Unknown);
                // Details carry the full exception text, including the stack trace.
                oneDeepComplexT.AddComplexValue("status_details", "Failed to get s1 agent status: " + ex.ToString());
                SendComponentStatusUpdate(oneDeepComplexT, _logger);
            }

            return CurrentInstallStatus;
        }

        public DiscoveryJson GetDiscoveryData(string golangLocation)
        {
            // Stays at the default if the file is missing or unreadable, or if deserialization
            // fails; the error is logged and not rethrown.
            var json = default(DiscoveryJson);
            try
            {
                var path = Path.Combine(golangLocation, "msp_lwt_edr_discovery.json");
                using (var sr = new StreamReader(path))
                {
                    var text = sr.ReadToEnd();
                    sr.Close();
                    json = JsonConvert.DeserializeObject<DiscoveryJson>(text);
                }
            }
            catch (Exception ex)
            {
                _logger?.ErrorFormat(" *** ERROR *** Failed to read discovery file: {0}", ex.ToString());
            }
            return json;
        }

        /// <summary>
        /// Builds an argument string that changes into the temp folder and runs the module. For
        /// example, folder T with discovery true gives "/c cd T &amp;&amp; msp-lwt-edr-module.exe
        /// status --action=discover". golangLocation is set so callers can find the discovery file
        /// in the same folder.
        /// </summary>
        public string GetCheckStatusCmd(out string golangLocation, bool isDiscoverAction = true)
        {
            try
            {
                golangLocation = Utility.GetTempFolder();
                // The isinstalled action needs an existing discovery file and isDiscoverAction
                // false; otherwise discover runs.
                var isStatusAction = File.Exists(Path.Combine(golangLocation, "msp_lwt_edr_discovery.json")) && !isDiscoverAction;
                return string.Join(
                    " ",
                    "/c cd",
                    golangLocation,
                    "&&",
                    isStatusAction ? "msp-lwt-edr-module.exe  status --action=isinstalled" : "msp-lwt-edr-module.exe status --action=discover");
            }
            catch (Exception ex)
            {
                // The out parameter must be assigned on every path; an empty command tells callers
                // to record Unknown.
                golangLocation = "";
                _logger?.ErrorFormat(" *** ERROR *** Failed to get cmd string: {0}", ex.ToString());
            }
            return string.Empty;
        }
    }
}
