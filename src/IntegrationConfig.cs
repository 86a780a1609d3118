/*
 * Groups a version and integration name with a list of LwtConfig modules.
 */
using System.Collections.Generic;

namespace LightWeightIntegration
{
    public struct IntegrationConfig
    {
        public string version;
        public string integration;
        public List<LwtConfig> modules;
    }
}
