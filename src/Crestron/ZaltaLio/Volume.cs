/*
 * Stores the latest JSON state for each room through Tools.StoreState and reads volume and mute
 * from its data object. Volume is returned as text and mute as a bool. Failures return "" or false
 * and are logged once logging is enabled.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Volume
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Volume()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Volume");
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

        public string GetVolume(string roomName)
        {
            try
            {
                // Volume is returned as text rather than a number, so a value of 35 comes back as
                // "35". Failure gives "".
                return states[roomName]["data"]["volume"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetVolume - ERROR: {0}", e));
                return "";
            }
        }

        public bool GetMuteState(string roomName)
        {
            try
            {
                // An unknown room or a missing mute field ends in the catch and reads as false,
                // the same as unmuted.
                return states[roomName]["data"]["mute"].Value<bool>();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetMuteState - ERROR: {0}", e));
                return false;
            }
        }
    }
}
