/*
 * Install and uninstall contract; the two methods return different status enums.
 */
namespace LightWeightIntegration.Interfaces
{
    public interface ILwtAction
    {
        LwtUtil.LwtExecutionStatus InstallS1Agent();

        LwtUtil.LwtInstallStatus UninstallS1Agent();
    }
}
