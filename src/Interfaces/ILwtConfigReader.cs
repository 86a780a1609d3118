/*
 * Processes an array of T_Config entries into LWT configuration.
 */
using dradaria.agent.framework.serverproxy;

namespace LightWeightIntegration.Interfaces
{
    public interface ILwtConfigReader
    {
        void ProcessLWTConfigurationsFromNcentral(T_Config[] inTConfig);
    }
}
