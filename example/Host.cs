// Does the SIMPL+ program's part: creates the driver and one panel's modules, starts them in the SIMPL+ order,
// hands on every event the modules raise and turns "<module> <Method> [arg]" lines into the same public calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using IxleTor;
using IxleTor.Modules;

namespace Example
{
    public class Host
    {
        public const string PanelName = "Panel1";

        public readonly PeldevioDriver Driver = new PeldevioDriver();
        public readonly Dictionary<string, object> Modules = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, IxleTor.Modules.Module>> registrations = new List<KeyValuePair<string, IxleTor.Modules.Module>>();

        /// <summary>Every event a module raises: module.Signal, index (0 when it is no array signal), value.</summary>
        public event Action<string, int, string> Signal;

        public Host(string deviceLock = "none")
        {
            var playlist = new PlaylistModule();
            var airable = new AirableModule();
            var tidal = new TidalModule();
            var qobuz = new QobuzModule();

            playlist.SetMaxParams(5);
            airable.SetMaxParams(6, 5, 5);
            tidal.SetMaxParams(6, 5, 5, 5);
            qobuz.SetMaxParams(6, 5, 5, 5);

            Add("driver", Driver, null);
            Add("panel", new ControlPointModule { DeviceLock = deviceLock }, PanelName);
            Add("playlist", playlist, PanelName);
            Add("airable", airable, PanelName);
            Add("tidal", tidal, PanelName);
            Add("qobuz", qobuz, PanelName);
        }

        /// <summary>Adds a module to the program before it starts (a module registers under its panel's name).</summary>
        public void Add(string name, object module, string panelName)
        {
            Modules[name] = module;
            if (module is IxleTor.Modules.Module registered)
            {
                registrations.Add(new KeyValuePair<string, IxleTor.Modules.Module>(panelName, registered));
            }

            foreach (EventInfo signal in module.GetType().GetEvents())
            {
                string signalName = $"{name}.{signal.Name}";
                EventHandler<EventArgs> show = (sender, e) => Show(signalName, e);
                signal.AddEventHandler(module, Delegate.CreateDelegate(signal.EventHandlerType, show.Target, show.Method));
            }
        }

        private void Show(string signalName, EventArgs e)
        {
            FieldInfo[] fields = e.GetType().GetFields();
            FieldInfo index = fields.FirstOrDefault(f => f.Name == "index");
            FieldInfo val = fields.FirstOrDefault(f => f.Name == "val") ?? fields.First(f => f.Name != "cpId");
            Signal?.Invoke(signalName, index == null ? 0 : Convert.ToInt32(index.GetValue(e)), Convert.ToString(val.GetValue(e)));
        }

        /// <summary>Starts the program as SIMPL+ does; an empty IP or port lets the driver discover the gateway.</summary>
        public void Start(string ip, string port, int maxRooms, int maxSources)
        {
            foreach (var registration in registrations)
            {
                new Thread(() => registration.Value.Register(registration.Key)).Start();
            }

            Driver.SetLogging(1);
            Driver.SetSourceImageURIs("http://panel.local/source.png", "http://panel.local/analog.png", "http://panel.local/spdif.png", "", "http://panel.local/hdmi.png");
            Driver.Register();
            Driver.AwaitModuleRegistration();
            Driver.Initialize(ip, port, maxRooms, maxSources);
        }

        /// <summary>Turns "module Method [arg]" into the public call SIMPL+ makes: ints for numbers, else the rest of the line
        /// (an empty string when a method taking one string is named with nothing after it, as for an empty text field).</summary>
        public void Call(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || !Modules.ContainsKey(words[0]))
            {
                throw new ArgumentException($"Unknown module or no method: {line} (modules: {string.Join(", ", Modules.Keys)})");
            }

            object module = Modules[words[0]];
            int argumentCount = words.Length - 2;
            MethodInfo method = module.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] && m.GetParameters().Length == argumentCount)
                ?? module.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] && argumentCount == 0 && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))
                ?? throw new ArgumentException($"{words[0]} has no method {words[1]} taking {argumentCount} argument(s)");

            object[] arguments = method.GetParameters().Length == 0 ? new object[0]
                : new[] { method.GetParameters()[0].ParameterType == typeof(int) ? (object)int.Parse(words[2]) : argumentCount == 0 ? "" : words[2] };
            method.Invoke(module, arguments);
        }
    }
}
