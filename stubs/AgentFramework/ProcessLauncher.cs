// Stand-in for the agent's framework: starts a program and captures its output. A null exe means the
// command interpreter; on this machine that is the cmd stand-in (stubs/cmd) beside the agent's assemblies.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace dradaria.agent.framework.util
{
    public interface IProcessLauncher
    {
        ProcessLauncher.ProcessExecutionResult LaunchProcess(string exe, string arguments, int timeoutSeconds, IAgentLog logger, bool hideWindow);
    }

    public class ProcessLauncher : IProcessLauncher
    {
        public class ProcessExecutionResult
        {
            public int ExitCode { get; set; }
            public string ProcessOutput { get; set; }
            public string ProcessErrorOutput { get; set; }
        }

        /// <summary>
        /// Waits up to timeoutSeconds; null when the program cannot start or is killed at the timeout.
        /// </summary>
        public ProcessExecutionResult LaunchProcess(string exe, string arguments, int timeoutSeconds, IAgentLog logger, bool hideWindow)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exe ?? "bash",
                Arguments = exe != null ? arguments : "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cmd") + "\" " + arguments,
                UseShellExecute = false,
                CreateNoWindow = hideWindow,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(timeoutSeconds * 1000))
                    {
                        process.Kill();
                        if (logger != null && logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("LaunchProcess: {0} {1} killed after {2} seconds", startInfo.FileName, arguments, timeoutSeconds);
                        }
                        return null;
                    }
                    process.WaitForExit();
                    return new ProcessExecutionResult { ExitCode = process.ExitCode, ProcessOutput = output.Result, ProcessErrorOutput = errorOutput.Result };
                }
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("LaunchProcess: failed to start {0} {1}: {2}", startInfo.FileName, arguments, e.Message);
                }
                return null;
            }
        }
    }
}
