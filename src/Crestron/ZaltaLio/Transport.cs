/*
 * Stores the latest JSON state for each room through Tools.StoreState and reads playback transport
 * fields from its data object. The transport state comes back as text, and shuffle and repeat come
 * back as bools. Every failure falls back to an empty string or false. A missing shuffle or repeat
 * field is not logged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Transport
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Transport()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Transport");
        }

        public string StoreState(JObject input)
        {
            return Tools.StoreState(states, input, log);
        }

        //Public Methods
        public void Remove(string key)
        {
            states.Remove(key);
        }

        public void Clear()
        {
            states.Clear();
        }

        public string GetTransportState(string roomName)
        {
            try
            {
                // transport_state is returned as its JSON text. An unknown room or a missing field
                // yields "" after logging.
                return states[roomName]["data"]["transport_state"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetTransportState - ERROR: {0}", e));
                return "";
            }
        }

        public bool GetShuffleState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["shuffle"].Value<bool>();
            }
            catch (ArgumentNullException)
            {
                // A missing shuffle field makes Value<bool> throw ArgumentNullException. It is
                // treated as off without logging, while an unknown room still reaches the logging
                // catch.
                return false;
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetShuffleState - ERROR: {0}", e));
                return false;
            }
        }

        public bool GetRepeatState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["repeat"].Value<bool>();
            }
            catch (ArgumentNullException)
            {
                // This follows the same rule as shuffle: a missing repeat field reads as off and
                // is not logged.
                return false;
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetRepeatState - ERROR: {0}", e));
                return false;
            }
        }
    }
}
