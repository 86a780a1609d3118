// Stand-in for the agent's framework: the agent's own settings, kept in config/ApplianceConfig.xml
// so that they survive a restart of the agent.
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    [ConfigurationFile("ApplianceConfig.xml", @"../config")]
    public class ApplianceConfig : ConfigurationFile
    {
        private static readonly ApplianceConfig instance = new ApplianceConfig();

        private string state = string.Empty;
        private string rebootRequestTime = string.Empty;
        private string s1Status = "Unknown";

        private ApplianceConfig()
        {
        }

        /// <summary>
        /// Gets the single instance, reloaded from file.
        /// </summary>
        public static ApplianceConfig Instance
        {
            get
            {
                instance.Load();
                return instance;
            }
        }

        [ConfigurationItem]
        public string lwtState
        {
            get { return state; }
            set { state = value; Save(); }
        }

        [ConfigurationItem]
        public string lwtS1RebootRequestTime
        {
            get { return rebootRequestTime; }
            set { rebootRequestTime = value; Save(); }
        }

        [ConfigurationItem]
        public string LwtS1Status
        {
            get { return s1Status; }
            set { s1Status = value; Save(); }
        }
    }
}
