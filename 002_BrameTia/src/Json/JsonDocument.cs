/*
 * Base class for objects that serialize themselves to JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace BrameTia.Json
{
    public abstract class JsonDocument
    {
        /// <summary>
        /// Serializes the runtime object compactly, with ISO dates and invariant culture. Any
        /// serialization error yields "{}" instead of an exception.
        /// </summary>
        public string GetJsonString()
        {
            try
            {
                JsonSerializerSettings normalizedsettings = new JsonSerializerSettings();
                normalizedsettings.FloatParseHandling = FloatParseHandling.Double;
                normalizedsettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
                normalizedsettings.Culture = CultureInfo.InvariantCulture;

                return JsonConvert.SerializeObject(this, Formatting.None, normalizedsettings);
            }
            catch (Exception)
            {
                return "{}";
            }
        }

        public JObject GetJsonObject()
        {
            try
            {
                // Round-trips through the JSON string, so this fails over to an empty JObject for
                // the same errors.
                return JObject.Parse(GetJsonString());
            }
            catch (Exception)
            {
                return new JObject();
            }
        }

    }

}
