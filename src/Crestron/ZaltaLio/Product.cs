/*
 * Stores the latest JSON state for each room through Tools.StoreState and exposes the room's
 * data.standby flag as a bool. Every read failure is reported as false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Product
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Product()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Product");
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

        public bool GetStandbyState(string roomName)
        {
            try
            {
                // Value<bool> throws on a missing token, so an unknown room or an absent standby
                // field ends in the catch and reads as false. Callers cannot tell that apart from
                // a real false.
                return states[roomName]["data"]["standby"].Value<bool>();
            }
            catch (Exception e)
            {
                if (log != null) log.Print("GetStandbyState - ERROR: " + e);
                return false;
            }
        }
    }
}
