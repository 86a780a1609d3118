/*
 * Tracks and reports install status. By default, updates set CheckStatus with empty details as a
 * discover action, and checks run as discovery without forcing a check; IsChangedDiscoveryFile
 * flags discovery file changes.
 */
namespace LightWeightIntegration.LwtStatusHandler
{
    public interface ILwtEDRStatusHandler
    {
        LwtUtil.LwtInstallStatus CurrentInstallStatus { get; set; }
        LwtUtil.LwtInstallStatus UpdateAndSendStatusData(LwtUtil.LwtInstallStatus newStatusValue = LwtUtil.LwtInstallStatus.CheckStatus, string statusDetails = "", bool isDiscoverAction = true);
        LwtUtil.LwtInstallStatus CheckAndSendStatusData(bool isDiscoverAction = true, bool checkStatus = false);
        LwtUtil.LwtInstallStatus CheckInstallStatus();
        bool IsChangedDiscoveryFile();
    }
}
