/*
 * Tracks and reports install status; CheckAndSendStatusData defaults to a discover action without
 * a forced check, while component updates and command execution each take the caller's logger.
 */
namespace LightWeightIntegration.LwtStatusHandler
{
    public interface ILwtStatusHandler
    {
        LwtUtil.LwtInstallStatus CurrentInstallStatus { get; set; }

        LwtUtil.LwtInstallStatus CheckInstallStatus();

        LwtUtil.LwtInstallStatus CheckAndSendStatusData(bool isDiscoverAction = true, bool checkStatus = false);

        void SendComponentStatusUpdate(dradaria.agent.framework.util.OneDeepComplexTConfig componentUpdateData, dradaria.agent.framework.IAgentLog logger);

        string ExecuteGolangCmd(string cmd, dradaria.agent.framework.IAgentLog logger);

    }
}
