/*
 * Event argument types that carry a value, or a value and a position, to event handlers, plus two
 * exception types that only pass a message on to Exception. Booleans are stored as 0 or 1 in
 * ushort fields, and indexes are shifted from zero-based to one-based.
 */
using System;
using Crestron.SimplSharp;

namespace IxleTor
{

    public class ModuleRegisterEventArgs : EventArgs
    {
        ///<value> data member</value>
        public ushort registered;
        ///<value> data member</value>
        public string cpId;

        /// <summary>
        /// ModuleRegisterEventArgs class constructor
        /// </summary>
        public ModuleRegisterEventArgs()
        {
        }

        /// <summary>
        /// ModuleRegisterEventArgs class constructor with parameters
        /// </summary>
        public ModuleRegisterEventArgs(bool registered, string cpId)

        {
            // Convert.ToUInt16 maps true to 1 and false to 0.
            this.registered = Convert.ToUInt16(registered);
            this.cpId = cpId;
        }

    }

    public class ServiceModuleLinkEventArgs : EventArgs
    {
        ///<value> data member</value>
        public ushort linked;

        /// <summary>
        /// ServiceModuleLinkEventArgs class constructor.
        /// </summary>
        public ServiceModuleLinkEventArgs()
        {
        }

        /// <summary>
        /// ServiceModuleLinkEventArgs class constructor with parameters.
        /// </summary>
        public ServiceModuleLinkEventArgs(bool linked)
        {
            this.linked = Convert.ToUInt16(linked);
        }
    }

    public class DigitalEventArgs : EventArgs
    {
        public ushort val;

        public DigitalEventArgs()
        {
        }

        public DigitalEventArgs(bool digitalVal)

        {
            val = Convert.ToUInt16(digitalVal);
        }
    }

    public class DigitalArrayEventArgs : EventArgs
    {
        public ushort val;

        public ushort index;

        public DigitalArrayEventArgs() { }

        public DigitalArrayEventArgs(bool digitalVal, int index)

        {
            val = Convert.ToUInt16(digitalVal);
            // Stored one-based, so index 0 becomes 1; the ushort cast keeps only the low 16 bits,
            // so 65535 wraps to 0 in the default unchecked context.
            this.index = (ushort)(index + 1);
        }
    }

    public class AnalogEventArgs : EventArgs
    {

        public ushort val;

        public AnalogEventArgs() { }

        public AnalogEventArgs(int analogVal)
        {
            // The cast keeps the low 16 bits in the default unchecked context: 70000 becomes 4464
            // and -1 becomes 65535.
            val = (ushort)analogVal;
        }
    }

    public class StringEventArgs : EventArgs
    {

        public string val;

        public StringEventArgs() { }

        public StringEventArgs(string serialVal)
        {
            val = serialVal;
        }
    }

    public class StringArrayEventArgs : EventArgs
    {

        public string val;

        public ushort index;

        public StringArrayEventArgs() { }

        public StringArrayEventArgs(string serialVal, int index)
        {
            val = serialVal;
            // Shifted to one-based as in DigitalArrayEventArgs: index 4 becomes 5.
            this.index = (ushort)(index + 1);
        }

    }

    public class ServiceModuleRegisterException : Exception
    {
        public ServiceModuleRegisterException() : base() { }

        public ServiceModuleRegisterException(string message) : base(message) { }
    }

    public class DriverAlreadyRegisteredException : Exception
    {
        public DriverAlreadyRegisteredException() : base() { }

        public DriverAlreadyRegisteredException(string message) : base(message) { }

    }
}
