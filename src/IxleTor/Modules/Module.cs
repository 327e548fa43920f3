/*
 * Base for modules that join a hub under a control point name. Register waits StartDelayInMs, then
 * under a shared lock rejects a second registration, stores the name in cpId and calls the
 * subclass's AddModule. The Set*Output helpers raise digital, analog and string events; some
 * overloads carry an index, and the ref overloads first store the value in the caller's field.
 */
using System;

namespace IxleTor.Modules
{
    /// <summary>
    /// Exception with the usual parameterless and message constructors; it carries no extra data.
    /// </summary>
    public class ControlPointRegisterException : Exception
    {
        public ControlPointRegisterException()
        {
        }

        public ControlPointRegisterException(string message) : base(message)
        {
        }
    }

    public abstract class Module
    {
        public abstract int StartDelayInMs { get; }

        public abstract void AddModule();

        private bool registered = false;

        public string cpId { get; set; }

        public event EventHandler<ModuleRegisterEventArgs> ModuleRegistered;

        public bool Registered
        {
            get { return registered; }
            // Every assignment raises ModuleRegistered with the new value and cpId, even when the
            // value does not change.
            set
            {
                registered = value;
                ModuleRegistered?.Invoke(this, new ModuleRegisterEventArgs(registered, cpId));
            }
        }

        public void Register(string controlPointName)
        {
            // Sleeps before entering the lock, so several modules can wait out their delays at the
            // same time instead of queueing behind one another.
            Crestron.SimplSharp.CrestronEnvironment.Sleep(StartDelayInMs);
            lock (Tools.registerLock)
            {
                Tools.log?.WhiteSpace();
                Tools.log?.Print(this.GetType(), $"Registering new module...");
                // Reads the field, which changes only through the Registered setter; Register
                // itself never sets it.
                if (registered)
                {
                    throw new ServiceModuleRegisterException($"Attempted to register module twice");
                }
                // A null name throws NullReferenceException at the Length check, and an empty name
                // throws ServiceModuleRegisterException.
                if (controlPointName.Length > 0)
                {
                    cpId = controlPointName;
                }
                else
                {
                    throw new ServiceModuleRegisterException(
                        $"No name found for module control point name parameter. A name that matches that of a control point must be provided");
                }

                // Runs inside the lock and after cpId is set, so AddModule can rely on cpId.
                AddModule();
            }
        }

        public void SetDigitalOutput(EventHandler<DigitalEventArgs> signal, bool val)
        {
            signal?.Invoke(this, new DigitalEventArgs(val));
        }

        public void SetDigitalOutput(EventHandler<DigitalEventArgs> signal, bool val, ref bool local)
        {
            // local is assigned before the event is raised, so handlers reading the cached field
            // see the new value. With no subscribers, the field is still updated.
            local = val;
            signal?.Invoke(this, new DigitalEventArgs(val));
        }

        public void SetDigitalOutput(EventHandler<DigitalArrayEventArgs> signal, bool val, int index)
        {
            signal?.Invoke(this, new DigitalArrayEventArgs(val, index));
        }

        public void SetAnalogOutput(EventHandler<AnalogEventArgs> signal, int val)
        {
            signal?.Invoke(this, new AnalogEventArgs(val));
        }

        public void SetAnalogOutput(EventHandler<AnalogEventArgs> signal, int val, ref int local)
        {
            local = val;
            signal?.Invoke(this, new AnalogEventArgs(val));
        }

        public void SetStringOutput(EventHandler<StringEventArgs> signal, string val)
        {
            signal?.Invoke(this, new StringEventArgs(val));
        }

        public void SetStringOutput(EventHandler<StringEventArgs> signal, string val, ref string local)
        {
            local = val;
            signal?.Invoke(this, new StringEventArgs(val));
        }

        public void SetStringOutput(EventHandler<StringArrayEventArgs> signal, string val, int index)
        {
            signal?.Invoke(this, new StringArrayEventArgs(val, index));
        }

        public void SetStringOutput(EventHandler<StringArrayEventArgs> signal, string val, int index, ref string local)
        {
            local = val;
            signal?.Invoke(this, new StringArrayEventArgs(val, index));
        }
    }

}
