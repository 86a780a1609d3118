// Stand-in for the agent's framework: the configuration entries the server sends, the status
// updates the plug-in sends back, and the server connection. The management server commands
// machines and is not rebuilt: ServerProxy logs each update it is handed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.framework.serverproxy
{
    public class T_Config
    {
        public string Key1 { get; set; }
        public string[] Values { get; set; }
        public T_Config[] ComplexValues { get; set; }
    }
}

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// One keyed entry whose values are each sent as one of its ComplexValues.
    /// </summary>
    public class OneDeepComplexTConfig
    {
        private readonly string key;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public OneDeepComplexTConfig(string key)
        {
            this.key = key;
        }

        public void AddComplexValue(string valueKey, object value)
        {
            values[valueKey] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public IEnumerable<KeyValuePair<string, string>> GetValues()
        {
            return values;
        }

        public T_Config[] ToArray()
        {
            T_Config[] complexValues = values.Select(v => new T_Config { Key1 = v.Key, Values = new[] { v.Value } }).ToArray();
            return new[] { new T_Config { Key1 = key, ComplexValues = complexValues } };
        }
    }
}

namespace dradaria.agent.framework.rpc
{
    public class ServerProxy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerProxy));

        public static ServerProxy Instance { get; } = new ServerProxy();

        public void ComponentStatusUpdate(T_Config[] updates)
        {
            foreach (T_Config update in updates)
            {
                string values = string.Join(", ", (update.ComplexValues ?? new T_Config[0]).Select(v => v.Key1 + "=" + string.Join("|", v.Values ?? new string[0])));
                Log.InfoFormat("ComponentStatusUpdate to the server: {0}: {1}", update.Key1, values);
            }
        }
    }
}
