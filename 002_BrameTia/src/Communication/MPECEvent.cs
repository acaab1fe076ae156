using BrameTia.Json;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrameTia.Communication
{
    /// <summary>
    /// An event sent to a terminal, one JSON line:
    /// {"event":"...","component":"...","receiverid":"...","data":{...}}.
    /// </summary>
    public class MPECEvent : JsonDocument
    {
        [JsonProperty("event")]
        public string EventName { get; private set; }

        [JsonProperty("component")]
        public string ComponentTypeName { get; private set; }

        [JsonProperty("receiverid")]
        public string ReceiverId { get; set; } = "";

        [JsonProperty("data")]
        public Dictionary<string, string> Data { get; private set; } = new Dictionary<string, string>();

        public MPECEvent(string eventname, string componenttypename)
        {
            EventName = eventname;
            ComponentTypeName = componenttypename;
        }

        public void AddData(Dictionary<string, string> data)
        {
            // data must not be null; foreach over null throws.
            foreach (KeyValuePair<string, string> kvp in data)
            {
                // A key already present is overwritten; entries not in data stay as they are.
                Data[kvp.Key] = kvp.Value;
            }
        }

        public override string ToString()
        {
            return GetJsonString();
        }
    }
}
