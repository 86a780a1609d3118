/*
 * Fields mirror discovery JSON keys; reboot_required holds the text "true" or "false", not a bool.
 */
namespace LightWeightIntegration
{
    public struct DiscoveryJson
    {
        public string third_party_version;
        public string third_party_agent_id;
        public string go_module_version;
        public string reboot_required;
        public string console_url;
    }
}
