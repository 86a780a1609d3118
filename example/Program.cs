// The start: plays the agent's part. The agent loads the plug-in, starts the maintenance pass when it
// starts, and hands each configuration message from the server to LwtConfigReader; here the message is
// the JSON T_Config[] file named on the command line, if any.
using System.IO;
using dradaria.agent.framework.serverproxy;
using LightWeightIntegration;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;

namespace LwtAgentExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.All;
            LwtMaint.Instance.Start();
            if (args.Length > 0)
            {
                T_Config[] message = JsonConvert.DeserializeObject<T_Config[]>(File.ReadAllText(args[0]));
                new LwtConfigReader().ProcessLWTConfigurationsFromNcentral(message);
            }
            LwtMaint.Instance.Stop();
        }
    }
}
