/*
 * Holds the event data raised when the driver's registration state changes and the console logger
 * used across the driver. Every Log method writes exactly one PrintLine call through
 * CrestronConsole. The Print variants add a bracketed prefix built from a fixed driver tag, an
 * optional source name and an optional control point id.
 */
using Crestron.SimplSharp;
using System;

namespace IxleTor
{
    public class DriverRegisterEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the registration state as 1 or 0 rather than as a bool.
        /// </summary>
        public ushort registered;

        public DriverRegisterEventArgs() { }

        public DriverRegisterEventArgs(bool registered)
        {
            // Convert.ToUInt16 maps true to 1 and false to 0.
            this.registered = Convert.ToUInt16(registered);
        }
    }

    public class Log
    {
        public void Print(string message)
            => CrestronConsole.PrintLine($"[PeldevioDriver] {message}");

        public void Print(string source, string message)
            => CrestronConsole.PrintLine($"[PeldevioDriver/{source}] {message}");

        /// <summary>
        /// Type.Name gives the short type name, so the prefix carries no namespace.
        /// </summary>
        public void Print(Type source, string message)
            => CrestronConsole.PrintLine($"[PeldevioDriver/{source.Name}] {message}");

        public void PrintCP(string cpId, string message)
            => CrestronConsole.PrintLine($"[PeldevioDriver/CP:{cpId}] {message}");

        public void PrintCP(string cpId, string message, Type source)
            => CrestronConsole.PrintLine($"[PeldevioDriver/{source.Name}/CP:{cpId}] {message}");

        public void PrintCP(string cpId, string source, string message)
            => CrestronConsole.PrintLine($"[PeldevioDriver/{source}/CP:{cpId}] {message}");

        /// <summary>
        /// Writes the message with no prefix at all.
        /// </summary>
        public void PrintRaw(string message)
            => CrestronConsole.PrintLine(message);

        /// <summary>
        /// PrintLine appends its own line ending after "\r\n", so the console shows a blank line.
        /// </summary>
        public void WhiteSpace()
            => CrestronConsole.PrintLine("\r\n");

        /// <summary>
        /// Uses a plain "[DEBUG]" prefix with no driver tag or source.
        /// </summary>
        public void Debug(string message)
            => CrestronConsole.PrintLine($"[DEBUG] {message}");
    }
}
