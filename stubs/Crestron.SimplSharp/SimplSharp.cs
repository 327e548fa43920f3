// Stand-in for the Crestron processor's SIMPL# runtime (Crestron.SimplSharp): console output, sleep and HTML encoding.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class CrestronEnvironment
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}

namespace Crestron.SimplSharp.Net
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text);
        }
    }
}
