using BrameTia.Json;
using BrameTia.Plugin;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrameTia.Communication
{
    /// <summary>
    /// The answer to a request, one JSON line: {"request":"...","state":0,"data":{...}}.
    /// </summary>
    public class MPECResponse : JsonDocument
    {
        [JsonProperty("request")]
        public string RequestName { get; private set; }

        [JsonProperty("state")]
        public int State { get; private set; }

        [JsonProperty("data")]
        public Dictionary<string, object> Data { get; private set; } = new Dictionary<string, object>();

        public MPECResponse(string requestname, int state)
        {
            RequestName = requestname;
            State = state;
        }

        public void AddData(DataContainer datacontainer)
        {
            // A null container adds nothing, so a response can still go out with empty data.
            if (datacontainer == null) { return; }
            foreach (KeyValuePair<string, object> kvp in datacontainer.GetPayload())
            {
                // A key already present is overwritten, so the last container added wins.
                Data[kvp.Key] = kvp.Value;
            }
        }

        public override string ToString()
        {
            return GetJsonString();
        }
    }
}
