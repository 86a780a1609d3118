/*
 * Installs and uninstalls an EDR module on Windows, driven by configuration sent from the server.
 * LwtConfigReader walks the received T_Config entries and writes the install json in plain text
 * and the uninstall json encrypted into the agent temp folder. It then persists the enable switch,
 * the check-status flag and the first Windows module's metadata through the LwtConfig singleton,
 * and hands off to LwtExecutionManager. LwtInstallerModule builds a command line that changes into
 * that temp folder and runs the module executable, decrypting the uninstall json just before use
 * and deleting the plain copy afterwards. The reader's encryption and the installer's decryption
 * must use the same entropy, scope and text encoding, and LwtConfig saves each property change to
 * its XML file at once and reloads the file whenever Instance is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using LightWeightIntegration.Interfaces;
using LightWeightIntegration.LwtStatusHandler;
using log4net;
using Newtonsoft.Json;
using static LightWeightIntegration.LwtUtil;

namespace LightWeightIntegration
{
  /// <summary>
  /// The configuration keys for the LWT installation.
  /// </summary>
  public class LWTKeys
  {
    /// <summary>
    /// Windows OS
    /// </summary>
    public const string WindowsOS = "Windows";

    /// <summary>
    /// Configuration key for LWT S1 installation.
    /// </summary>
    public const string LWTS1ConfigKey = "MSP_LWT_S1";

    /// <summary>
    /// Filename Key
    /// </summary>
    public const string LwtInstallerFileNameKey = "FileName";

    /// <summary>
    /// Architecture key
    /// </summary>
    public const string LwtInstallerArchitectureKey = "Architecture";

    /// <summary>
    /// Version key
    /// </summary>
    public const string LwtInstallerVersionKey = "Version";

    /// <summary>
    /// OS Name Key
    /// </summary>
    public const string LwtInstallerOSKey = "OS";    

    /// <summary>
    /// SHA Key
    /// </summary>
    public const string LwtDownloadContentSHA = "Sha256checksum";

    /// <summary>
    /// Filesize in bytes Key
    /// </summary>
    public const string LwtDownloadContentSize = "SizeInBytes";

    /// <summary>
    /// Download URL Key
    /// </summary>
    public const string LwtDownloadContentUrl = "DownloadUrl";

    /// <summary>
    /// LWT installation Filename
    /// </summary>
    public const string LwtInstaller = "msp-lwt-edr-module.exe";

    /// <summary>
    /// Configuration Key for LWT Installer Metadata Key
    /// </summary>
    public const string LwtInstallerMetaData = "LWT_S1_CFG";

    /// <summary>
    /// Configuration Key For s1_install.json
    /// </summary>
    public const string LwtS1InstallerConfig = "LWT_S1_AGENT_INSTALL_CONFIG";

    /// <summary>
    /// Configuration Key for s1_uninstall.json
    /// </summary>
    public const string LwtS1UninstallerConfig = "LWT_S1_AGENT_UNINSTALL_CONFIG";

    /// <summary>
    /// Configuration Key for Check Status
    /// </summary>
    public const string LwtCheckStatus = "LWT_S1_AGENT_CHECK_STATUS";

    /// <summary>
    /// Date format
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// s1 install config
    /// </summary>
    public const string LwtS1InstallConfig = "s1_install.json";

    /// <summary>
    /// S1 uninstall config
    /// </summary>
    public const string LwtS1UninstallConfig = "s1_uninstall.json";

    /// <summary>
    /// S1 encrypted uninstall config
    /// </summary>
    public const string LwtS1UninstallConfigEncrypted = "s1_uninstall_enc.txt";

    /// <summary>
    /// LWT discovery json Filename
    /// </summary>
    public const string lwtDiscoveryJson = "msp_lwt_edr_discovery.json";

    /// <summary>
    /// Default execution time out in seconds
    /// </summary>
    public const int DefaultExecutionTimeOutInSeconds = 300;

    /// <summary>
    /// Command process timeout in seconds
    /// </summary>
    public const int executionTimeOutInSeconds = 1800;

    /// <summary>
    /// lwt sucessful installation exit code
    /// </summary>
    public const int successfullInstall = 0;

    /// <summary>
    /// lwt reboot required before install exit code
    /// </summary>
    public const int rebootRequiredBeforeInstall = 3017;

    /// <summary>
    /// lwt reboot required after install exit code
    /// </summary>
    public const int rebootRequiredAfterInstall = 3010;

    /// <summary>
    /// lwt failed installation exit code
    /// </summary>
    public const int failedInstallation = 1;
  }
  /// <summary>
  /// The configuration keys for the EDR Status Json Struct.
  /// </summary>
  public class LwtEDRKeys
  {
    /// <summary>
    /// Lwt edr Installed
    /// </summary>
    public const string ProcessOutputLWTInstalled = "SentinelOne is installed";

    /// <summary>
    /// Lwt edr not Installed
    /// </summary>
    public const string ProcessOutputLWTNotInstalled = "SentinelOne is not installed";

    /// <summary>
    /// INSTALL_STATUS Key
    /// </summary>
    public const string INSTALL_STATUS = "install_status";

    /// <summary>
    /// STATUS_DETAILS Key
    /// </summary>
    public const string STATUS_DETAILS = "status_details";
  }

  /// <summary>
  /// The commands for the LWT installation.
  /// </summary>
  public class LWTActionCommand
  {
    /// <summary>
    /// The config paths here are relative, so these commands find s1_install.json or
    /// s1_uninstall.json only when run from the folder that holds them. GetCommandLine therefore
    /// prefixes a change into the agent temp folder, which is where the config reader writes those
    /// files.
    /// </summary>
    public const string LwtS1Installcmd = "msp-lwt-edr-module.exe install --configpath=s1_install.json";
    public const string LwtS1Installcmd32 = "msp-lwt-edr-module32.exe install --configpath=s1_install.json";
    public const string LwtS1Uninstallcmd = "msp-lwt-edr-module.exe uninstall --configpath=s1_uninstall.json";
    public const string LwtS1Uninstallcmd32 = "msp-lwt-edr-module32.exe uninstall --configpath=s1_uninstall.json";
    public const string LwtDiscovercmd = "msp-lwt-edr-module.exe status --action=discover";
    public const string LwtDiscovercmd32 = "msp-lwt-edr-module32.exe status --action=discover";
    public const string LwtStatus = "msp-lwt-edr-module.exe  status --action=isinstalled";
    public const string LwtStatus32 = "msp-lwt-edr-module32.exe  status --action=isinstalled";
  }
}

namespace LightWeightIntegration
{
  /// <summary>
  /// Installs and uninstalls the LWT EDR agent.
  /// </summary>
  /// <seealso cref="LightWeightIntegration.Interfaces.ILwtAction" />
  public class LwtInstallerModule : Interfaces.ILwtAction
  {
    private readonly IAgentLog _logger;
    /// <summary>
    /// Assigned only in the constructor in the code shown, so every launch goes through a
    /// ProcessLauncher created per module instance.
    /// </summary>
    private IProcessLauncher _iProcessLauncher;
    private LwtUtil lwtUtil;
    /// <summary>
    /// Every progress, failure and final report from both operations goes through this handler, and
    /// UninstallS1Agent's finally block reads back its CurrentInstallStatus.
    /// </summary>
    private ILwtEDRStatusHandler _statusHandler;
    /// <summary>
    /// installCmdArgument and executableLocation are instance fields, not locals. Each operation
    /// resets them at its start, and the uninstall finally block and background delete read
    /// executableLocation after the main body has finished, so overlapping operations on one
    /// instance would share them.
    /// </summary>
    private string installCmdArgument;
    private string executableLocation;

    /// <summary>
    /// Initializes a new instance of the <see cref="LwtInstallerModule"/> class.
    /// </summary>
    public LwtInstallerModule(IAgentLog logger)
    {
      // The launcher, util and status handler are built here rather than passed in, so their
      // concrete types are fixed for the life of this object.
      _logger = logger;
      _iProcessLauncher = new ProcessLauncher();
      lwtUtil = new LwtUtil();
      _statusHandler = new EDRStatusHandler();
    }

    /// <summary>
    /// Fetch install command and install s1 agent.
    /// </summary>
    /// <returns>A value indicating the status of the operation.</returns>
    public LwtUtil.LwtExecutionStatus InstallS1Agent()
    {
      // Steps: report PendingInstallation, build the command, require s1_install.json in the
      // command's folder, run it for up to 1800 seconds, and treat exit code 1 as the only failure
      // code. The final result is then read from the discovery json.
      try
      {
        string logMessage = string.Empty;
        installCmdArgument = string.Empty;
        executableLocation = string.Empty;
        if (_logger != null && _logger.IsWarnEnabled)
        {
          _logger.WarnFormat(" -- Install S1 Agent - Begin");
        }
        logMessage = "The Lwt EDR is currently in the process of being installed";
        // The progress report and each failure report pass true as the last argument; only the
        // final report after a completed run passes false.
        _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.PendingInstallation, logMessage, true);

        //Fetch run install command
        installCmdArgument = GetCommandLine(true, out executableLocation);
        // An empty command means GetCommandLine caught an exception. The install command names
        // s1_install.json by a relative path, so running it without that file could not succeed.
        if (string.IsNullOrEmpty(installCmdArgument) || !File.Exists(Path.Combine(executableLocation, LWTKeys.LwtS1InstallConfig)))
        {
          logMessage = "Install Command is null or missing config file.";
          if (_logger != null && _logger.IsErrorEnabled)
          {
            _logger.ErrorFormat(logMessage);
          }
          _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.InstallationFailed, logMessage, true);
          return LwtUtil.LwtExecutionStatus.InstallationFailed;
        }

        /// <summary>
        /// Launch Process
        /// </summary>
        var processResult = _iProcessLauncher.LaunchProcess(null, installCmdArgument, LWTKeys.executionTimeOutInSeconds, _logger, true);

        /// <summary>
        /// check if Launch process failed
        /// </summary>
        if (processResult == null)
        {
          // A null result means no process ran at all, which is handled apart from a process that
          // ran and returned an error code.
          logMessage = "Launch process failed for S1 install. Unable to launch a process with the given configuration. Failing Execution task.";
          if (_logger != null && _logger.IsErrorEnabled)
          {
            _logger.ErrorFormat(logMessage);
          }
          _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.InstallationFailed, logMessage, true);
          return LwtUtil.LwtExecutionStatus.InstallationFailed;
        }

        if (_logger != null)
        {
          // Exit code and both output streams are logged before any check, so a failing run still
          // leaves its output in the log.
          _logger.TraceFormat("Install S1 Agent: Exit code: {0}", processResult.ExitCode);
          _logger.TraceFormat("Install S1 Agent: ProcessOutput:{0}, ProcessErrorOutput:{1}", processResult.ProcessOutput, processResult.ProcessErrorOutput);
        }

        // Only exit code 1 stops here. Any other code, including the 3010 and 3017 values defined
        // in LWTKeys, falls through to the discovery json, which then decides the result.
        if (processResult.ExitCode == LWTKeys.failedInstallation)
        {
          logMessage = string.Format("S1 install failed with exit code {0}.", processResult.ExitCode);
          if (_logger != null && _logger.IsErrorEnabled)
          {
            _logger.ErrorFormat(logMessage);
          }
          _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.InstallationFailed, logMessage, true);
          return LwtUtil.LwtExecutionStatus.InstallationFailed;
        }
        
        /// <summary>
        /// Check for reboot requirements
        /// </summary>
        var rebootStatus = GetRebootStatus(Utility.GetTempFolder());
        // The status handler receives only Installed or Unknown, while the caller gets the
        // detailed value. Example: reboot_required "true" with both third-party fields set returns
        // RebootRequiredAfterInstall to the caller but reports Installed to the handler.
        _statusHandler.UpdateAndSendStatusData(rebootStatus == LwtUtil.LwtExecutionStatus.unknown ? LwtInstallStatus.Unknown : LwtInstallStatus.Installed, "", false);
        return rebootStatus;
      }
      catch (Exception ex)
      {
        if (_logger != null)
        {
          _logger.ErrorFormat("InstallS1Agent: failed to install s1 agent: {0}", ex.ToString());
        }
        // The handler is told Unknown while the caller receives InstallationFailed, so the two
        // sides hold different states for the same exception.
        _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.Unknown, string.Format("InstallS1Agent: failed to install s1 agent: {0}", ex.ToString()), true);
        return LwtUtil.LwtExecutionStatus.InstallationFailed;
      }
    }

    /// <summary>
    /// Fetch Uninstall command and uninstall s1 agent.
    /// </summary>
    /// <returns>A value indicating the status of the operation.</returns>
    public LwtInstallStatus UninstallS1Agent()
    {
      // Steps: report Uninstalling, build the command, and decrypt s1_uninstall_enc.txt into a
      // plain s1_uninstall.json in the same folder. Then run the command, queue a background
      // delete of the plain file, and report CheckStatus. The return value is whatever the status
      // handler returns for the last report, and the finally block runs on every path, including
      // the early returns.
      try
      {
        string logMessage = string.Empty;
        string encryptedJson = string.Empty;
        installCmdArgument = string.Empty;
        // Reset before GetCommandLine runs, so if an exception escapes earlier, the finally block
        // combines the file name with an empty folder.
        executableLocation = string.Empty;
        if (_logger != null && _logger.IsWarnEnabled)
        {
          _logger.WarnFormat(" -- Uninstall S1 Agent - Begin");
        }
        logMessage = "The Lwt EDR is currently in the process of being uninstalled";
        _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.Uninstalling, logMessage, true);
        //Fetch Uninstall command
        installCmdArgument = GetCommandLine(false, out executableLocation);

        // Fetch Encrypted Json
        string encryptedJsonFilePath = Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfigEncrypted);
        // The config reader writes this file when an uninstall config arrives. Without it there is
        // nothing to decrypt, and the method returns before launching anything.
        if (!File.Exists(encryptedJsonFilePath))
        {
          if(_logger != null)
          {
            _logger.ErrorFormat("UninstallS1Agent: Encrypted config file for uninstall is not available");
          }
          return _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.InstallationFailed, logMessage, true);
        }

        // Decrypt returns the input unchanged when it is empty and null when unprotecting fails.
        // Because of the LocalMachine scope, the file can only be read back on the machine that
        // wrote it.
        encryptedJson = File.ReadAllText(encryptedJsonFilePath);
        File.WriteAllText(Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfig), Decrypt(encryptedJson));

        // check If Uninstall config is available
        if (string.IsNullOrEmpty(installCmdArgument) || !File.Exists(Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfig)))
        {
          logMessage = "Uninstall Command is null or missing config file.";
          if (_logger != null && _logger.IsErrorEnabled)
          {
            _logger.ErrorFormat(logMessage);
          }
          return _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.Unknown, logMessage, true);
        }

        /// <summary>
        /// Launch Uninstall Process
        /// </summary>
        var processResult = _iProcessLauncher.LaunchProcess(null, installCmdArgument, LWTKeys.executionTimeOutInSeconds, _logger, true);

        /// <summary>
        /// Delete File in Background
        /// </summary>
        System.Action deleteConfigInBackground = () =>
        {
          // Reads the executableLocation field when the task runs, not when it is queued, and
          // tries up to three times with a 5 second pause after each failure.
          DeleteUninstallConfig(Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfig), 3);
          return;
        };
        // The task is not awaited, and the finally block below deletes the same file. Whichever
        // runs second finds the file gone, logs that, and stops.
        System.Threading.Tasks.Task.Run(deleteConfigInBackground);

        /// <summary>
        /// check if Launch uninstall process failed
        /// </summary>
        if (processResult == null)
        {
          logMessage = "Launch process failed for S1 uninstall. Unable to launch a process with the given configuration. Failing Execution task.";
          if (_logger != null && _logger.IsErrorEnabled)
          {
            _logger.ErrorFormat(logMessage);
          }
          return _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.Unknown, logMessage, true);
        }

        if (_logger != null)
        {
          _logger.TraceFormat("Uninstall S1 Agent: Exit code: {0}", processResult.ExitCode);
          _logger.TraceFormat("Uninstall S1 Agent: ProcessOutput:{0}, ProcessErrorOutput:{1}", processResult.ProcessOutput, processResult.ProcessErrorOutput);
        }

        // logMessage still holds the Uninstalling text set at the start, so this logs that text
        // again at warn level.
        if (_logger.IsWarnEnabled)
        {
          _logger.WarnFormat(logMessage);
        }
        // The exit code of a completed run is not examined. The handler is set to CheckStatus, and
        // the finally block then acts on whatever CurrentInstallStatus the handler holds.
        return _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.CheckStatus, "", true);
      }
      catch (Exception ex)
      {
        if (_logger != null)
        {
          _logger.ErrorFormat("UninstallS1Agent: failed to uninstall s1 agent: {0}", ex.ToString());
        }
        return _statusHandler.UpdateAndSendStatusData(LwtInstallStatus.Unknown, string.Format("InstallS1Agent: failed to uninstall s1 agent: {0}", ex.ToString()), true);
      }
      finally
      {
        
       // Removes the decrypted config on every exit path where it still exists, using the folder
       // that GetCommandLine placed in the field.
       if(File.Exists(Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfig)))
        {
          if (_logger.IsWarnEnabled)
          {
            _logger.WarnFormat("UninstallS1Agent():Finally block - Deleting the uninstall config file");
          }
          File.Delete(Path.Combine(executableLocation, LWTKeys.LwtS1UninstallConfig));
        }
        // Saving UninstallSuccessful and removing files happen only when the handler reports
        // NotInstalled. The CheckStatus set in the body is not enough, so this depends on the
        // handler's state at the moment the method exits.
        if (_statusHandler.CurrentInstallStatus == LwtInstallStatus.NotInstalled)
        {
          lwtUtil.SaveLwtState(LwtUtil.LwtExecutionStatus.UninstallSuccessful);
          lwtUtil.RemoveLwtFilesAndDirs();
        }
      }
    }

    /// <summary>
    /// Get command line to Install or Unistall 
    /// </summary>
    /// <returns>string with command line to install or uninstall.</returns>
    public string GetCommandLine(bool isInstallProcess, out string executableLocation)
    {
      // Builds an argument string in the form of a cmd /c line: change into the agent temp folder,
      // then run the module there. Example: with temp folder C:\Temp and isInstallProcess true,
      // the result is /c cd C:\Temp && msp-lwt-edr-module.exe install
      // --configpath=s1_install.json.
      try {
        string installcmdArgument = string.Empty;
        string cd = "/c cd";
        executableLocation = Utility.GetTempFolder();
        string concatOperator = "&&";
        if (isInstallProcess)
        {
          // Either branch picks a command name without the 32 suffix.
          installcmdArgument = LWTActionCommand.LwtS1Installcmd;
        }
        else
        {
          installcmdArgument = LWTActionCommand.LwtS1Uninstallcmd;
        }
        return string.Join(" ", new[] { cd, executableLocation, concatOperator, installcmdArgument });
      } catch (Exception ex) {
        // An out parameter must be assigned on every path. The empty string returned here is what
        // both callers test for to detect a failure.
        executableLocation = string.Empty;
        if (_logger != null)
        {
          _logger.ErrorFormat("getCommandLine: failed to get & concat strings: {0}", ex.ToString());
        }
        return string.Empty;
      }
    }

    /// <summary>
    /// Get reboot status from discovery json
    /// </summary>
    /// <param name="tempPath">The folder that holds the discovery json.</param>
    /// <returns>The reboot status read from the discovery json.</returns>
    public LwtExecutionStatus GetRebootStatus(string tempPath)
    {
      // Results: reboot_required "true" with both third_party_agent_id and third_party_version
      // empty gives RebootRequiredBeforeInstall; "true" with both set gives
      // RebootRequiredAfterInstall; "false" with both set gives
      // InstallationSuccessfulNoRebootRequired. Any other mix, such as "false" with empty fields
      // or only one field set, gives unknown, as do a missing file and any read or parse error.
      try
      {
        string discoveryJson = string.Empty;
        string jsonPath = Path.Combine(tempPath, LWTKeys.lwtDiscoveryJson);
        if (System.IO.File.Exists(jsonPath))
        {
          discoveryJson = System.IO.File.ReadAllText(jsonPath);
          // A file holding only null deserializes to null. The property access below then throws
          // into the catch, which returns unknown.
          DiscoveryJson discoveryStatus = JsonConvert.DeserializeObject<DiscoveryJson>(discoveryJson);
          // The comparisons are exact string matches, so "True" or "TRUE" match neither "true" nor
          // "false" and lead to unknown.
          if (discoveryStatus.reboot_required == "true" && string.IsNullOrEmpty(discoveryStatus.third_party_agent_id) && string.IsNullOrEmpty(discoveryStatus.third_party_version))
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("GetRebootStatus(): Reboot required before install.");
            }
            return LwtExecutionStatus.RebootRequiredBeforeInstall;
          }
          else if (discoveryStatus.reboot_required == "true" && !string.IsNullOrEmpty(discoveryStatus.third_party_agent_id) && !string.IsNullOrEmpty(discoveryStatus.third_party_version))
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("GetRebootStatus(): Reboot required after install.");
            }
            return LwtExecutionStatus.RebootRequiredAfterInstall;
          }
          else if (discoveryStatus.reboot_required == "false" && !string.IsNullOrEmpty(discoveryStatus.third_party_agent_id) && !string.IsNullOrEmpty(discoveryStatus.third_party_version))
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("GetRebootStatus(): Installation Successful No reboot required.");
            }
            return LwtExecutionStatus.InstallationSuccessfulNoRebootRequired;
          }
          if (_logger.IsWarnEnabled)
          {
            _logger.WarnFormat("GetRebootStatus(): Unable to fetch reboot information.");
          }
          return LwtExecutionStatus.unknown;
        }
        if (_logger != null)
        {
          _logger.ErrorFormat("GetRebootStatus: Discover Json file not found");
        }
        return LwtExecutionStatus.unknown;
      }
      catch (Exception ex)
      {
        if (_logger != null)
        {
          _logger.ErrorFormat("GetRebootStatus: failed to get disocveryjson: {0}", ex.ToString());
        }
        return LwtExecutionStatus.unknown;
      }
    }

    /// <summary>
    /// Reverses the reader's Encrypt in three steps: base64-decode, unprotect with DPAPI at
    /// LocalMachine scope using the entropy from IntArrayToString, then decode with
    /// Encoding.Default. A mismatch in any of these makes Unprotect throw, and the method then
    /// returns null.
    /// </summary>
    private string Decrypt(string data)
    {
      try
      {
        if (!string.IsNullOrEmpty(data))
        {
          byte[] byteData = Convert.FromBase64String(data);
          byte[] decryptByteData = ProtectedData.Unprotect(byteData, Encoding.Default.GetBytes(IntArrayToString()), DataProtectionScope.LocalMachine);
          return Encoding.Default.GetString(decryptByteData);
        }

        if (_logger.IsWarnEnabled)
        {
          _logger.WarnFormat("Decrypt(): Received empty string for uninstall values.");
        }
        return data;
      }
      catch (Exception ex)
      {
        if (_logger != null)
        {
          _logger.ErrorFormat("Decrypt: failed to decrypt uninstall json file: {0}", ex.ToString());
        }
        return null;
      }
    }

    /// <summary>
    /// Copies each of the four integers' BitConverter bytes into consecutive 4-byte slots of a
    /// 16-byte array, wraps the array in a Guid, and returns it upper-cased inside braces. The
    /// result is the DPAPI optional entropy, and the reader keeps a matching copy that must produce
    /// the same text.
    /// </summary>
    private static string IntArrayToString()
    {
      int[] intArr = new int[] {
                    0x00000000, 0x00000000, 0x00000000, 0x00000000
                };

      byte[] byteArr = new byte[16];
      for (int i = 0; i < 4; i++)
      {
        Array.Copy(BitConverter.GetBytes(intArr[i]), 0, byteArr, i * 4, 4);
      }

      Guid guid = new Guid(byteArr);
      return "{" + guid.ToString().ToUpper() + "}";
    }

    /// <summary>
    /// Retries only when File.Delete throws; a missing file is logged and ends the loop at once,
    /// and a successful delete breaks out. With maxReattempts 3, a file that stays locked gets
    /// three tries with two 5-second waits between them, then a final warning.
    /// </summary>
    private void DeleteUninstallConfig(string filePath, int maxReattempts)
    {
      int attempts = 0;
      while (attempts < maxReattempts)
      {
        try
        {
          if (System.IO.File.Exists(filePath))
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("DeleteUninstallConfig(): Deleting the uninstall config file");
            }
            File.Delete(filePath);
            break;
          }
          if (_logger.IsWarnEnabled)
          {
            _logger.WarnFormat("DeleteUninstallConfig(): uninstall config file does not exist");
          }
        }
        catch (Exception ex)
        {
          if (_logger != null)
          {
            _logger.ErrorFormat("DeleteUninstallConfig: failed to delete uninstall json file: {0}", ex.ToString());
          }
          attempts++;
          if (attempts < maxReattempts)
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("DeleteUninstallConfig(): delete failed, reattempting delete");
            }
            // Blocks the current thread for 5 seconds; in UninstallS1Agent this is the background
            // task, not the caller.
            Task.Delay(5000).Wait();
          }
          else
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("DeleteUninstallConfig(): Max retries reached unable to delete file");
            }
          }
          continue;
        }
        break;
      }
    }
  }
}

namespace LightWeightIntegration
{
  /// <summary>
  /// Configurations for LWT Installation
  /// </summary>
  [ConfigurationFileAttribute("LightWeightConfig.xml", @"../config")]
  public class LwtConfig : ConfigurationFile, ILwtConfig
  {
    /// <summary>
    /// Created when the type is first used, so its constructor's single Load runs once. Instance
    /// then reloads on each read.
    /// </summary>
    private static readonly LwtConfig instance = new LwtConfig();

    private static readonly object LwtConfigLock = new object();

    private LwtConfig()
    {
      // Using a private constructor to prevent instantiation of objects outside this class.
      Load(); // A singleton class, load once to load everything.
    }

    /// <summary>
    /// Each [ConfigurationItem] field is a persisted value of LightWeightConfig.xml, and the
    /// initializers are the values before Load fills them.
    /// </summary>
    [ConfigurationItem]
    private TriState enabled = TriState.UnknownState;

    [ConfigurationItem]
    private TriState checkStatus = TriState.UnknownState;

    [ConfigurationItem]
    private string fileName = string.Empty;

    [ConfigurationItem]
    private string architecture = string.Empty;

    [ConfigurationItem]
    private string version = string.Empty;

    [ConfigurationItem]
    private string os = string.Empty;

    [ConfigurationItem]
    private string sha256checksum = string.Empty;

    [ConfigurationItem]
    private string sha1checksum = string.Empty;

    /// <summary>
    /// Declared long, so installer sizes above the int range still fit.
    /// </summary>
    [ConfigurationItem]
    private long sizeInBytes = 0;

    [ConfigurationItem]
    private string downloadUrl = string.Empty;

    [ConfigurationItem]
    private string discoveryDataHash = string.Empty;

    /// <summary>
    /// Gets the single instance of the <see cref="LwtConfig"/>, reloaded from file.
    /// </summary>
    public static LwtConfig Instance
    {
      // Every read of Instance calls Load under the lock. Callers all receive the same shared
      // object, refreshed from the file, so reading it repeatedly rereads the file each time.
      get
      {
        lock (LwtConfigLock)
        {
          instance.Load();
          return instance;
        }
      }
    }

    /// <summary>
    /// Gets if LWT installation is enabled
    /// </summary>
    public TriState Enabled
    {
      get { return enabled; }
      // Saves only when the value actually changes, so assigning the current value writes nothing.
      // Every property below follows the same pattern, and each change writes the whole file once.
      set
      {
        if (value != enabled)
        {
          enabled = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets if the LWT status check is requested
    /// </summary>
    public TriState CheckStatus
    {
      get { return checkStatus; }
      set
      {
        if (value != checkStatus)
        {
          checkStatus = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the file name for LWT installation
    /// </summary>
    public string FileName
    {
      get { return fileName; }
      set
      {
        if (value != fileName)
        {
          fileName = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the architecture for LWT installation
    /// </summary>
    public string Architecture
    {
      get { return architecture; }
      set
      {
        if (value != architecture)
        {
          architecture = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the version for LWT installation
    /// </summary>
    public string Version
    {
      get { return version; }
      set
      {
        if (value != version)
        {
          version = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the OS for LWT installation
    /// </summary>
    public string OS
    {
      get { return os; }
      set
      {
        if (value != os)
        {
          os = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the checksum256 for LWT installation
    /// </summary>
    public string Sha256checksum
    {
      get { return sha256checksum; }
      set
      {
        if (value != sha256checksum)
        {
          sha256checksum = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the checksum1 for LWT Sha1checksum
    /// </summary>
    public string Sha1checksum
    {
      get { return sha1checksum; }
      set
      {
        if (value != sha1checksum)
        {
          sha1checksum = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the SizeInBytes for LWT installation
    /// </summary>
    public long SizeInBytes
    {
      get { return sizeInBytes; }
      set
      {
        if (value != sizeInBytes)
        {
          sizeInBytes = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the DownloadUrl for LWT installation
    /// </summary>
    public string DownloadUrl
    {
      get { return downloadUrl; }
      set
      {
        if (value != downloadUrl)
        {
          downloadUrl = value;
          Save();
        }
      }
    }

    /// <summary>
    /// Gets the DiscoveryDataHash
    /// </summary>
    public string DiscoveryDataHash
    {
      get { return discoveryDataHash; }
      set
      {
        if (value != discoveryDataHash)
        {
          discoveryDataHash = value;
          Save();
        }
      }
    }

  }
}

namespace LightWeightIntegration
{
    /// <summary>
    /// Reads the configuration.
    /// </summary>
    /// <seealso cref="LightWeightIntegration.Interfaces.ILwtConfigReader" />
    public class LwtConfigReader : ILwtConfigReader
  {
    private readonly IAgentLog _logger;
    private ILwtConfig _ilwtConfig;
    /// <summary>
    /// Static, so all readers share one dictionary. It is cleared at the start of each processing
    /// call and again inside ParseTconfig before being refilled.
    /// </summary>
    private static Dictionary<int, ILwtConfig> LwtMetaDataDict = new Dictionary<int, ILwtConfig>();
    /// <summary>
    /// Also static. When a message lacks the enable entry, this keeps the value from an earlier
    /// call, and that value is then written back to Enabled.
    /// </summary>
    private static bool enabledValue = false;
    private bool initialEnabledValue;
    private bool initialCheckStatusValue;

    /// <summary>
    /// Execute on this manager is the single hand-off point after a message has been processed and
    /// saved.
    /// </summary>
    private LwtExecutionManager lwtExecutionManager;
    private LwtUtil lwtUtil;

    /// <summary>
    /// Initializes a new instance of the <see cref="LwtConfigReader"/> class.
    /// </summary>
    public LwtConfigReader()
    {
      _logger = new AgentLog(LogManager.GetLogger(typeof(LwtConfigReader)), null, null);
     
      // Starts as the singleton, but processing can replace it with a parsed module object. Later
      // calls then act on that object.
      _ilwtConfig = LwtConfig.Instance;
      lwtExecutionManager = new LwtExecutionManager();
      lwtUtil = new LwtUtil();
    }

    /// <summary>
    /// Process all the LWT configuration keys
    /// </summary>
    /// <param name="inTConfig">The in t configuration.</param>
    public void ProcessLWTConfigurationsFromNcentral(T_Config[] inTConfig)
    {
      //The n-central configs the value of Enabled
      initialEnabledValue = _ilwtConfig.Enabled.Serialized == "False" || _ilwtConfig.Enabled.Serialized == "Unknown" ? false : true;
      // initialEnabledValue, set just above, is false when the stored Enabled serializes as
      // "False" or "Unknown" and true otherwise. It is compared with enabledValue after the loop
      // to tell whether the switch changed.
      initialCheckStatusValue = false;
      bool lwtEntryFound = false;
      bool lwtMetaDataFound = false;
      LwtMetaDataDict.Clear();
      try
      {
        if (_logger != null && _logger.IsWarnEnabled)
        {
          _logger.WarnFormat(" -- Process LWT configurations from n-central - begin");
        }
        if (inTConfig != null && inTConfig.Length > 0)
        {
          foreach (var item in inTConfig)
          {
            // The outer key is matched ignoring case. The inner ComplexValues keys below are
            // compared with == and must match exactly.
            if (item != null && !String.IsNullOrEmpty(item.Key1) && item.Key1.Equals(LWTKeys.LWTS1ConfigKey, StringComparison.OrdinalIgnoreCase))
            {
              if (item.Values != null && item.Values.Length > 0)
              {
                if (item != null && !String.IsNullOrEmpty(item.Key1) && item.Key1.Equals(LWTKeys.LWTS1ConfigKey, StringComparison.OrdinalIgnoreCase))
                {
                  if (item.ComplexValues != null && item.ComplexValues.Length > 0)
                  {
                    // Cleared and saved as soon as a usable entry is seen, before the inner values
                    // are read; its final value is set after the loop.
                    _ilwtConfig.CheckStatus = false;
                    lwtEntryFound = true;

                    foreach (var value in item.ComplexValues)
                    {
                      if (value.Key1 == LWTKeys.LWTS1ConfigKey)
                      {
                        // ProcessEnabledState returns the parsed flag and saves Enabled only when
                        // it differs. Null Values or unparsable text yields false.
                        enabledValue = ProcessEnabledState(value);
                      }
                      else if (value.Key1 == LWTKeys.LwtInstallerMetaData)
                      {
                        lwtMetaDataFound = true;
                        // A parse failure returns null, which is replaced by an empty dictionary.
                        // With lwtMetaDataFound still true, the key 0 lookup after the loop then
                        // throws into the outer catch.
                        LwtMetaDataDict = ParseTconfig(value) ?? new Dictionary<int, ILwtConfig>();
                      }
                      else if (value.Key1 == LWTKeys.LwtS1InstallerConfig)
                      {
                        string confiPath = string.Empty;                        
                        try
                        {
                          // The install config is written as received, in plain text, replacing
                          // any earlier file. Only Values[0] is used.
                          confiPath = Path.Combine(Utility.GetTempFolder(), LWTKeys.LwtS1InstallConfig);
                          if (File.Exists(confiPath) == true)
                          {
                            File.Delete(confiPath);
                          }
                          File.WriteAllText(confiPath, value.Values[0]);
                          _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: File writtern for Install S1 Config");
                        }
                        catch (Exception ex)
                        {
                          if (_logger != null && _logger.IsErrorEnabled)
                          {
                            _logger.ErrorFormat(" ProcessLWTConfigurationsFromNcentral: Failed to write Install S1 Config to file: {0}", ex.Message);
                          }
                        }
                      }
                      else if (value.Key1 == LWTKeys.LwtS1UninstallerConfig)
                      {
                        string confiPath = string.Empty;
                        string encrytedData = string.Empty;
                        try
                        {
                          // The uninstall config is encrypted before it is written.
                          // UninstallS1Agent decrypts it into s1_uninstall.json just before
                          // running the uninstall command.
                          confiPath = Path.Combine(Utility.GetTempFolder(), LWTKeys.LwtS1UninstallConfigEncrypted);
                          if (File.Exists(confiPath) == true)
                          {
                            File.Delete(confiPath);
                          }
                          encrytedData = Encrypt(value.Values[0]);
                          // Encrypt returns null on failure and the input on empty input. Either
                          // way a file is still written below, and the warning is the only signal.
                          if (string.IsNullOrEmpty(encrytedData))
                          {
                            _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: Received empty Encrypted UnInstall S1 Config values");
                          }

                          File.WriteAllText(confiPath, encrytedData);
                          _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: File writtern for Encrypted UnInstall S1 Config");
                        }
                        catch (Exception ex)
                        {
                          if (_logger != null && _logger.IsErrorEnabled)
                          {
                            _logger.ErrorFormat(" ProcessLWTConfigurationsFromNcentral: Failed to write UnInstall S1 Config to file: {0}", ex.Message);
                          }
                        }
                      }
                      else if(value.Key1 == LWTKeys.LwtCheckStatus)
                      {
                        try
                        {
                          // bool.Parse accepts true or false in any case, with surrounding
                          // whitespace, and throws otherwise. The catch leaves the kept value
                          // false.
                          bool parsedCheckStatus = bool.Parse(value.Values[0]);
                          // Only a value that differs from the stored CheckStatus is kept.
                          // Otherwise the field stays false, as set at the start of the call.
                          if (LwtConfig.Instance.CheckStatus != parsedCheckStatus)
                          {
                            this.initialCheckStatusValue = parsedCheckStatus;
                            if (_logger.IsWarnEnabled)
                            {
                              _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: Received a new '{0}'value for {1}", parsedCheckStatus, nameof(LwtConfig.CheckStatus));
                            }
                          }
                        }
                        catch (Exception)
                        {
                          if (_logger != null && _logger.IsErrorEnabled)
                          {
                            _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: Failed to parse {0}", nameof(LwtConfig.CheckStatus));
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }

          /// <summary>
          /// Save the Lwt settings to file: a message without the MSP_LWT_S1 entry changes nothing,
          /// one without installer metadata keeps the stored module, and metadata without a Windows module stops here
          /// </summary>
          if (!lwtEntryFound)
          {
            return;
          }
          // When metadata arrived, the first Windows module becomes the config, and its Save
          // writes that module's values to the configuration file. Otherwise the singleton is
          // saved as it is.
          _ilwtConfig = lwtMetaDataFound ? LwtMetaDataDict[0] : LwtConfig.Instance;
          _ilwtConfig.Save();

          /// <summary>
          /// Set the Enabled switch to actual value due to save overwrite with false
          /// </summary>
          _ilwtConfig.Enabled = enabledValue;
          // True only when this message carried a check-status value that differed from the stored
          // one.
          _ilwtConfig.CheckStatus = this.initialCheckStatusValue;

          /// <summary>
          /// Discard flow trigger when system bootup time + 5 minutes not over
          /// </summary>
          if (!lwtUtil.CheckSytemBootUpPlusFiveMinutes())
          {
            /// <summary>
            /// Avoid Unproductive triggers on task start
            /// </summary>
            if (initialEnabledValue != enabledValue)
            {
              /// <summary>
              /// command goes in for install or uninstall
              /// </summary>
              lwtExecutionManager.Execute();
            }
            else
            {
              // Reached when the boot-time check returns false and Enabled did not change, so a
              // repeated message starts no install or uninstall. When the check returns true,
              // Execute runs even without a change.
              _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: No change in toggle switch stopping unproductive flow");
            }
          }
          else
          {
            /// <summary>
            /// command goes in for install or uninstall
            /// </summary>
            lwtExecutionManager.Execute();
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception from the whole pass, including from Execute, is logged with its message
        // only and not rethrown.
        if (_logger != null && _logger.IsErrorEnabled)
        {
          _logger.ErrorFormat(" ProcessLWTConfigurationsFromNcentral: Failed in process LWT configurations from n-central: {0}", ex.Message);
        }
      }
    }

    /// <summary>
    /// Process all the LWT Installer in the list metadata
    /// </summary>
    /// <param name="configValue">The installer metadata configuration.</param>
    /// <returns>Dictionary of LwtInstallerMetadata</returns>
    private Dictionary<int, ILwtConfig> ParseTconfig(T_Config configValue)
    {
      LwtMetaDataDict.Clear();
      try
      {
        _logger.WarnFormat("ProcessLWTConfigurationsFromNcentral: Entering ParseTconfig method");
        string configMetadata = configValue.Values[0];
        _logger.WarnFormat("Config JSON values received:{0}", configMetadata);
        // Keys run 0, 1, 2 over Windows modules only, in the order received. Example: modules with
        // OS Linux, Windows, Windows give {0: second, 1: third}, and the caller uses key 0.
        int i = 0;
        IntegrationConfig data = JsonConvert.DeserializeObject<IntegrationConfig> (configMetadata);
        // Each module is cast to LwtConfig. A null modules list or a failed deserialization throws
        // here, and the method returns null.
        foreach (LwtConfig item in data.modules)
        {
          if (item.OS == LWTKeys.WindowsOS)
          {
            LwtMetaDataDict.Add(i, item);
            ++i;
          }
        }

        // Returns the static field itself, so the caller's assignment points the field back at the
        // same object.
        return LwtMetaDataDict;
      }
      catch (Exception ex)
      {
        if (_logger != null && _logger.IsErrorEnabled)
        {
          _logger.ErrorFormat(" LwtConfigReader:  Failed to parse Lwt InstallerMetadata: {0}", ex.Message);
        }
        return null;
      }
    }

    /// <summary>
    /// Example: stored false with text "true" saves true and returns true; stored true with "true"
    /// returns true without saving; "yes" returns false. An empty Values array makes Values[0]
    /// throw out to the caller.
    /// </summary>
    private bool ProcessEnabledState(T_Config config)
    {
      bool enabledFlag = false;
      if (config.Values != null)
      {
        if (Boolean.TryParse(config.Values[0], out enabledFlag))
        {
          if (LwtConfig.Instance.Enabled != enabledFlag)
          {
            if (_logger.IsWarnEnabled)
            {
              _logger.WarnFormat("LwtConfigReader: Received a new '{0}'value for {1}", enabledFlag, nameof(LwtConfig.Enabled));
            }
            LwtConfig.Instance.Enabled = enabledFlag;
            return enabledFlag;
          }
        }
        else
        {
          if (_logger.IsWarnEnabled)
          {
            _logger.WarnFormat("LwtConfigReader: Unable to parse {0}", nameof(LwtConfig.Enabled));
          }
          return enabledFlag;
        }
      }
      return enabledFlag;
    }

    /// <summary>
    /// Its output is the entropy passed to ProtectedData.Protect, so it must match
    /// LwtInstallerModule's copy, or Decrypt there fails.
    /// </summary>
    private static string IntArrayToString()
    {
      int[] intArr = new int[] {
                    0x00000000, 0x00000000, 0x00000000, 0x00000000
                };

      byte[] byteArr = new byte[16];
      for (int i = 0; i < 4; i++)
      {
        Array.Copy(BitConverter.GetBytes(intArr[i]), 0, byteArr, i * 4, 4);
      }

      Guid guid = new Guid(byteArr);
      return "{" + guid.ToString().ToUpper() + "}";
    }

    /// <summary>
    /// Encodes with Encoding.Default, protects with DPAPI at LocalMachine scope and the shared
    /// entropy, then base64-encodes so the result can be stored as text. Empty input comes back
    /// unchanged, and any failure yields null.
    /// </summary>
    private string Encrypt(string decryptedString)
    {
      try
      {
        if (!string.IsNullOrEmpty(decryptedString))
        {
          byte[] byteData = Encoding.Default.GetBytes(decryptedString);
          byte[] encryptedByteData = ProtectedData.Protect(byteData, Encoding.Default.GetBytes(IntArrayToString()), DataProtectionScope.LocalMachine);
          // Base64 keeps the binary DPAPI output safe to write with File.WriteAllText and read
          // back with File.ReadAllText.
          return Convert.ToBase64String(encryptedByteData);
        }

        return decryptedString;
      }
      catch (Exception)
      {
        if (_logger.IsWarnEnabled)
        {
          _logger.WarnFormat("Encrypt: Failed to encrypt uninstall config {0}", nameof(LwtConfig.Enabled));
        }

        return null;
      }
    }
  }
}
