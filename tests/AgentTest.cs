using System.IO;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using LightWeightIntegration;
using Xunit;

// The plug-in's singletons and its one base folder are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightWeightIntegration.Tests
{
    /// <summary>
    /// Starts each test on a machine without the plug-in's settings or temp files, and builds the
    /// server's configuration messages.
    /// </summary>
    public abstract class AgentTest
    {
        protected static readonly string ConfigFolder = Path.Combine(Utility.ApplianceBaseDirectory, "config");
        protected static readonly string TempFolder = Path.Combine(Utility.ApplianceBaseDirectory, "Temp");

        protected AgentTest()
        {
            foreach (string folder in new[] { ConfigFolder, TempFolder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        protected static T_Config Entry(string key, string value)
        {
            return new T_Config { Key1 = key, Values = new[] { value } };
        }

        /// <summary>
        /// The MSP_LWT_S1 entry as the server sends it, holding the given values.
        /// </summary>
        protected static T_Config[] Message(params T_Config[] values)
        {
            return new[] { new T_Config { Key1 = LWTKeys.LWTS1ConfigKey, Values = new[] { LWTKeys.LWTS1ConfigKey }, ComplexValues = values } };
        }
    }
}
