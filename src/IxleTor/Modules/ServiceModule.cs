/*
 * Base for service modules. It carries id, room and state properties and a 5000 ms start delay,
 * and subclasses must supply Initialize. Two flags, Linked and Available, raise an event on every
 * assignment, whether or not the value changed.
 */
using System;

namespace IxleTor.Modules
{
    public abstract class ServiceModule : Module
    {
        public string ServiceId { get; set; }
        public string SelectedRoom { get; set; }
        
        public bool Active { get; set; }
        
        public bool Polling { get; set; }
        
        public override int StartDelayInMs => 5000;

        /// <summary>
        /// Read and written only through Linked.
        /// </summary>
        private bool linked = false;

        public event EventHandler<ServiceModuleLinkEventArgs> ModuleLinked;

        public bool Linked
        {
            get
            {
                return linked;
            }
            // Logs only when set to true, and skips the log if Tools.log is null. ModuleLinked is
            // raised for both true and false, including repeats of the same value.
            set
            {
                linked = value;
                if (linked)
                {
                    Tools.log?.Print(GetType(), "Successfully linked module <" + cpId + "> to its control point module");
                }
                ModuleLinked?.Invoke(this, new ServiceModuleLinkEventArgs(linked));
            }
        }
        
        public event EventHandler<DigitalEventArgs> ServiceAvailable;

        /// <summary>
        /// Read and written only through Available.
        /// </summary>
        private bool available = false;

        public bool Available
        {
            get
            {
                return available;
            }
            // Raises ServiceAvailable with the new value on every set, even when it equals the
            // current one.
            set
            {
                available = value;
                ServiceAvailable?.Invoke(this, new DigitalEventArgs(available));
            }
        }
        
        
        /// <summary>
        /// Overrides may add a default value; PlaylistModule makes serviceId optional and ignores
        /// it.
        /// </summary>
        public abstract void Initialize(string serviceId);
    }
}
