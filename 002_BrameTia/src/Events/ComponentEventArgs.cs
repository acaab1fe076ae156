/*
 * Event data that a component raises: who sent it, the event name, an optional receiving terminal
 * id and a string-to-string payload. The service turns it into an MPECEvent that it sends to
 * devices.
 */
using System;
using System.Collections.Generic;

namespace BrameTia.Events
{
    public class ComponentEventArgs : EventArgs
    {
        private Dictionary<string, string> DataContainer = new Dictionary<string, string>();

        public string ComponentTypeName { get; private set; }

        public string ComponentName { get; set; }

        public string EventName { get; private set; }

        /// <summary>
        /// Empty by default, so the event has no particular target terminal until one is set.
        /// </summary>
        public string ReceiverId { get; set; } = "";

        public ComponentEventArgs(string componenttypename, string componentname, string eventname)
        {
            ComponentTypeName = componenttypename;
            ComponentName = componentname;
            EventName = eventname;
        }
        /// <summary>
        /// Returns the live dictionary, so any change the caller makes alters this event's payload.
        /// </summary>
        public Dictionary<string, string> GetPayload()
        {
            return DataContainer;
        }

        /// <summary>
        /// Gives "[key=value] " for each entry, for example "[a=1] [b=2] ", with a trailing space;
        /// an empty payload gives "".
        /// </summary>
        public string GetDebugInfo()
        {
            string msg = "";
            foreach (KeyValuePair<string, string> kvp in DataContainer)
            {
                msg += $"[{kvp.Key}={kvp.Value}] ";
            }
            return msg;
        }

        public void Add(string key, string value)
        {
            // A key that is already present is overwritten rather than added twice.
            DataContainer[key] = value;
        }
    }
}
