using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace BrameTia.Communication
{
    /// <summary>
    /// A terminal's request, one JSON line:
    /// {"request":"...","component":"...","terminalid":"...","parameters":{"key":"value",...}}.
    /// A parameter that is not a string (a JSON array, say) is kept as its JSON text.
    /// </summary>
    public class MPECRequest
    {
        private JObject Document;
        private Dictionary<string, string> Parameters = new Dictionary<string, string>();

        public MPECRequest(string line)
        {
            // Dates stay the text that the terminal sent.
            Document = JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
            JObject parameters = Document["parameters"] as JObject;
            if (parameters != null)
            {
                foreach (JProperty p in parameters.Properties())
                {
                    Parameters[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                }
            }
        }

        public string GetRequestName()
        {
            return (string)Document["request"] ?? "";
        }

        public string GetComponentName()
        {
            return (string)Document["component"] ?? "";
        }

        public string GetTerminalID()
        {
            return (string)Document["terminalid"] ?? "";
        }

        public string GetParameter(string key)
        {
            string value;
            return Parameters.TryGetValue(key, out value) ? value : "";
        }

        public Dictionary<string, string> GetParameters()
        {
            return Parameters;
        }

        public override string ToString()
        {
            return Document.ToString(Formatting.None);
        }
    }
}
