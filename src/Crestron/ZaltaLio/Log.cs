/*
 * Prints console lines tagged with a fixed prefix, which may name a feature, such as
 * [ZaltaLio/GatewayDiscovery].
 */
using Crestron.SimplSharp;

namespace Crestron.ZaltaLio
{
    public class Log
    {
       private string prefix;

        public Log()
        {
            prefix = "[ZaltaLio] ";
        }

        public Log(string feature)
        {
            prefix = "[ZaltaLio/" + feature + "] ";
        }

        public void Print(string message)
        {
            CrestronConsole.PrintLine(prefix + message);
        }
    }
}
