using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrameTia.Plugin
{
    /// <summary>
    /// The data of a component call: built from a request's parameters, or empty for a response.
    /// </summary>
    public class DataContainer
    {
        private Dictionary<string, object> Data = new Dictionary<string, object>();

        public bool RequestSuccesfully { get; set; }

        /// <summary>
        /// The response state that the service sends when the request did not succeed.
        /// </summary>
        public int ErrorCode { get; set; } = 3;

        public DataContainer()
        {
        }

        public DataContainer(Dictionary<string, string> parameters)
        {
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                Data[kvp.Key] = kvp.Value;
            }
        }

        public Dictionary<string, object> GetPayload()
        {
            return Data;
        }

        public void Add(string key, object value)
        {
            Data[key] = value;
        }

        public string GetString(string key)
        {
            object value;
            if (!Data.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int GetIntData(string key)
        {
            int value;
            return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }

    public static class PluginClassState
    {
        public const int Released = 1;
    }

    public static class PluginObjectState
    {
        public const int Released = 1;
    }
}
