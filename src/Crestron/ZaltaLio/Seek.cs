/*
 * Stores the latest JSON state for each room through Tools.StoreState and reads playback position
 * fields from its data object. Each getter falls back to false or 0 when the room or field cannot
 * be read. GetDuration differs from the others: it returns 0 quietly for a missing field instead
 * of logging it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Seek
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Seek()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Seek");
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

        public bool IsSeekable(string roomName)
        {
            try
            {
                // If the field is missing or the room is unknown, the catch returns false, so a
                // failed read looks the same as a non-seekable stream.
                return states[roomName]["data"]["seekable"].Value<bool>();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("IsSeekable - ERROR: {0}", e));
                return false;
            }
        }

        public int GetElapsed(string roomName)
        {
            try
            {
                // The value is read as a whole int in whatever unit the stored JSON uses. On any
                // failure it is logged and 0 is returned.
                return states[roomName]["data"]["elapsed"].Value<int>();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetElapsed - ERROR: {0}", e));
                return 0;
            }
        }

        public int GetDuration(string roomName)
        {
            try
            {
                return states[roomName]["data"]["duration"].Value<int>();
            }
            catch(ArgumentNullException)
            {
                // A missing duration field makes Value<int> throw ArgumentNullException. That case
                // returns 0 without logging, while an unknown room still reaches the logging catch
                // below.
                return 0;
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetDuration - ERROR: {0}", e));
                return 0;
            }
        }
    }
}
