/*
 * Base class for the plug-in components that the service loads and calls. It holds a component's
 * name, an optional NLog logger, a database helper and two events that the service subscribes to:
 * ComponentEvent is pushed to devices at once, while DelayedComponentEvent is queued until the
 * current request succeeds. The helpers resolve the component's connection string, flatten
 * exception chains into one text and build event arguments stamped with this component's identity.
 */
using BrameTia.Events;
using BrameTia.SQL;
using NLog;
using System;
using System.Configuration;

namespace BrameTia.BrivaNiaCoreComponent
{
    public abstract class BrivaNiaComponent
    {
        public string ComponentName { get; set; }
        protected readonly Object MethodLock = new Object();
        protected SQLDatabase POSDatabase = new SQLDatabase();
        protected Logger MPECLog { get; set; }

        public BrivaNiaComponent(string componentname)
        {
            ComponentName = componentname;
        }


        /// <summary>
        /// Compares only the first field of each schema row, exactly and case-sensitively, with the
        /// wanted name. A schema with no rows gives false.
        /// </summary>
        protected bool CheckColumnExists(System.Data.DataTable schema, string columnname)
        {
            foreach (System.Data.DataRow r in schema.Rows)
            {
                if (r[0].ToString() == columnname) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Looks for a connection string named like the component first and falls back to the entry
        /// named "global". The result is "" when neither exists.
        /// </summary>
        protected string GetDBConnectionString()
        {
            string connectstring = GetSQLConnectionString(ComponentName);
            if (string.IsNullOrEmpty(connectstring))
            {
                connectstring = GetSQLConnectionString("global");
            }
            return connectstring;
        }

        private string GetSQLConnectionString(string componentname)
        {
            foreach (ConnectionStringSettings c in ConfigurationManager.ConnectionStrings)
            {
                if (c.Name == componentname) { return c.ConnectionString; }
            }
            return "";
        }

        protected void LogDeepException(Exception ex)
        {
            string msg = $"{ex.Message}";
            Exception Innerex = ex.InnerException;
            while (Innerex != null)
            {
                msg += $"\r\n{Innerex.Message}";
                Innerex = Innerex.InnerException;
            }
            if (MPECLog != null) MPECLog.Error(msg);
        }

        /// <summary>
        /// Joins the messages of the whole inner-exception chain with CRLF, outermost first, for
        /// example "outer\r\ninner".
        /// </summary>
        protected string GetExceptionMessage(Exception ex)
        {
            string msg = $"{ex.Message}";
            Exception Innerex = ex.InnerException;
            while (Innerex != null)
            {
                msg += $"\r\n{Innerex.Message}";
                Innerex = Innerex.InnerException;
            }
            return msg;
        }

        protected ComponentEventArgs CreateEventArguments(string eventname)
        {
            // The type name is the namespace of the runtime (derived) type, not of this base
            // class.
            return new ComponentEventArgs(this.GetType().Namespace, ComponentName, eventname);
        }

        protected void TriggerDelayedComponentEvent(ComponentEventArgs e)
        {
            // The handler is copied into a local before the null check, so an unsubscribe between
            // the check and the call cannot cause a null invocation.
            EventHandler<ComponentEventArgs> eh = DelayedComponentEvent;
            if (eh != null) { eh(this, e); }
        }

        protected void TriggerComponentEvent(ComponentEventArgs e)
        {
            EventHandler<ComponentEventArgs> eh = ComponentEvent;
            if (eh != null) { eh(this, e); }
        }

        public event EventHandler<ComponentEventArgs> DelayedComponentEvent;

        public event EventHandler<ComponentEventArgs> ComponentEvent;

        protected void WriteLog(string message)
        {
            if (MPECLog != null) MPECLog.Debug(message);
        }

    }

}
