/*
 * Keeps the latest JSON state for each room and reads text fields from that state's "metadata"
 * object. StoreState passes this class's dictionary, the input and the logger to Tools.StoreState
 * and returns its result. Each getter looks up the room's object by name and walks metadata to one
 * field. Any failure comes back as an empty string, and it is logged only once EnableLogging has
 * been called.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Metadata
    {
        // Variables
        private Log log;
        /// <summary>
        /// The latest stored object for each key; every getter uses the room name as the key, so
        /// Remove and Clear take effect on the very next read.
        /// </summary>
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Metadata()
        {
        }

        //Methods
        public void EnableLogging()
        {
            // Until this runs, log stays null, so the ?. calls in the getters skip printing and
            // errors pass silently.
            log = new Log("Metadata");
        }

        public string StoreState(JObject input)
        {
            // The shared helper gets this class's dictionary and logger, so the key it stores
            // under is the key the getters must later use as roomName.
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

        public string GetLine1(string roomName)
        {
            try
            {
                // An unknown room throws KeyNotFoundException. A missing "metadata" or "line_1"
                // yields a null token, so the next indexer or ToString throws. Both cases end in
                // the catch below.
                return states[roomName]["metadata"]["line_1"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetLine1 - ERROR: {0}", e));
                // An empty string stands for both an absent value and an error, so callers cannot
                // tell the two apart.
                return "";
            }
        }

        public string GetLine2(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["line_2"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetLine2 - ERROR: {0}", e));
                return "";
            }
        }

        public string GetLine3(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["line_3"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetLine3 - ERROR: {0}", e));
                return "";
            }
        }

        public string GetArtUri(string roomName)
        {
            try
            {
                // The field is returned through ToString; a string value comes back as its plain
                // text, without JSON quotes.
                return states[roomName]["metadata"]["art_uri"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetArtUri - ERROR: {0}", e));
                return "";
            }
        }

        public string GetAudioFormat(string roomName)
        {
            try
            {
                // A numeric or boolean value comes back as its text form, not as a typed value.
                return states[roomName]["metadata"]["audio_format"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetAudioFormat - ERROR: {0}", e));
                return "";
            }
        }

        public string GetSampleRate(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["sample_rate"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetSampleRate - ERROR: {0}", e));
                return "";
            }
        }

        public string GetBitDepth(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["bit_depth"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetBitDepth - ERROR: {0}", e));
                return "";
            }
        }
    }
}
