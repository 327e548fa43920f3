/*
 * Holds the latest JSON state for each room and reads entries of its data.pin_list array by
 * position, plus a top-level message. State enters through StoreState, which passes this class's
 * dictionary and logger to Tools.StoreState. The per-pin getters return an empty string whenever a
 * step of the path is missing. Other failures, such as an unknown room, also return an empty
 * string but are logged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Pins
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Pins()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Pins");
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

        public string GetId(string roomName, int pinNumber)
        {
            try
            {
                // pin_list is indexed from zero. A missing data, pin_list or field throws
                // NullReferenceException, which is swallowed without logging. An unknown room or a
                // pinNumber past the end of the array raises a different exception, which is
                // logged.
                return states[roomName]["data"]["pin_list"][pinNumber]["id"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetId - ERROR: {0}", e));
                return "";
            }
        }

        public string GetName(string roomName, int pinNumber)
        {
            try
            {
                return states[roomName]["data"]["pin_list"][pinNumber]["name"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetName - ERROR: {0}", e));
                return "";
            }
        }

        public string GetArtUri(string roomName, int pinNumber)
        {
            try
            {
                return states[roomName]["data"]["pin_list"][pinNumber]["art_uri"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetArtUri - ERROR: {0}", e));
                return "";
            }
        }

        public string GetMessage(string roomName)
        {
            // This method checks instead of catching: an unknown room and a missing message both
            // yield an empty string, and nothing is logged.
            if (!states.ContainsKey(roomName)) return "";
            if (states[roomName]["message"] == null) return "";
            return states[roomName]["message"].ToString();
        }
    }
}
