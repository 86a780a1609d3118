// Stand-in for the EDR module, msp-lwt-edr-module.exe, that the feature zip brings. It installs,
// uninstalls and reports a pretend EDR agent, whose id, version and console address it keeps in
// edr-agent-state.json beside itself. The agent's version and console address come from the install
// config's agent_version and console_url; the agent id is new at each install. Both status actions
// print whether the agent is installed; discover also writes the discovery file.
// A pending reboot of the machine is the environment variable EDR_MODULE_PENDING_REBOOT: "before"
// (install refuses) or "after" (install goes ahead, and a reboot is still needed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EdrModule
{
    public static class Program
    {
        private const string DiscoveryFile = "msp_lwt_edr_discovery.json";
        private const string ConfigPathOption = "--configpath=";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string StatePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "edr-agent-state.json");

        public static int Main(string[] args)
        {
            string command = string.Join(" ", args);
            string pendingReboot = Environment.GetEnvironmentVariable("EDR_MODULE_PENDING_REBOOT");
            bool rebootRequired = pendingReboot == "before" || pendingReboot == "after";
            Dictionary<string, object> agent = File.Exists(StatePath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath)) : null;

            if (command.StartsWith("install " + ConfigPathOption) || command.StartsWith("uninstall " + ConfigPathOption))
            {
                string configPath = command.Substring(command.IndexOf(ConfigPathOption) + ConfigPathOption.Length);
                if (!File.Exists(configPath))
                {
                    Console.Error.WriteLine("Config file not found: " + configPath);
                    return 1;
                }
                if (command.StartsWith("uninstall"))
                {
                    File.Delete(StatePath);
                    agent = null;
                }
                else if (pendingReboot == "before")
                {
                    WriteDiscovery(agent, true);
                    Console.WriteLine("The machine must reboot before the agent can be installed.");
                    return 3017;
                }
                else
                {
                    Dictionary<string, object> config = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath));
                    agent = new Dictionary<string, object>
                    {
                        ["agent_id"] = Guid.NewGuid().ToString(),
                        ["agent_version"] = config.TryGetValue("agent_version", out object version) ? version : null,
                        ["console_url"] = config.TryGetValue("console_url", out object console) ? console : null
                    };
                    File.WriteAllText(StatePath, Json.Serialize(agent));
                }
                WriteDiscovery(agent, rebootRequired);
                return rebootRequired ? 3010 : 0;
            }
            if (command == "status --action=discover" || command == "status --action=isinstalled")
            {
                if (command.EndsWith("discover"))
                {
                    WriteDiscovery(agent, rebootRequired);
                }
                Console.WriteLine(agent != null ? "SentinelOne is installed" : "SentinelOne is not installed");
                return 0;
            }
            Console.Error.WriteLine("usage: install|uninstall --configpath=FILE | status --action=discover|isinstalled");
            return 2;
        }

        /// <summary>
        /// Writes the discovery file to the current folder; reboot_required is the string "true" or "false".
        /// </summary>
        private static void WriteDiscovery(Dictionary<string, object> agent, bool rebootRequired)
        {
            var discovery = new Dictionary<string, object>
            {
                ["third_party_version"] = agent?["agent_version"],
                ["third_party_agent_id"] = agent?["agent_id"],
                ["go_module_version"] = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                ["reboot_required"] = rebootRequired ? "true" : "false",
                ["console_url"] = agent?["console_url"]
            };
            File.WriteAllText(DiscoveryFile, Json.Serialize(discovery));
        }
    }
}
