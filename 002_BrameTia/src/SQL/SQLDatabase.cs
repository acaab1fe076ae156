/*
 * Owns one SqlConnection that every command, adapter and transaction built here shares. Connection
 * state changes and server info messages are forwarded as text through LogMessage.
 * InitiateSQLDatabase must succeed first: it creates the target database when it is absent and
 * leaves the connection open on it. CheckDBTable then creates a table when it is missing in that
 * database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace BrameTia.SQL
{
    public class SQLDatabase
    {
        #region Delegates
        public delegate void LogHandler(string message);

        /// <summary>
        /// Optional; with no subscriber, notifications are dropped.
        /// </summary>
        public event LogHandler LogMessage;
        #endregion

        SqlConnection DBConnection = new SqlConnection();

        public SQLDatabase()
        {
            DBConnection.InfoMessage += LogSqlInfoMessage;
            DBConnection.StateChange += LogSqlStateChange;
        }

        private void LogSqlStateChange(object sender, StateChangeEventArgs e)
        {
            LogNotification($"Old SQL State: {e.OriginalState} - Current SQL State: {e.CurrentState}");
        }

        private void LogSqlInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            LogNotification($"SQL Servermessage from {e.Source} : {e.Message}");
        }

        /// <summary>
        /// Needs the connection open on the target database, since the check is limited to the
        /// current catalog. The table is created with its CreateCommand only when the name is not
        /// found; an existing table is left unchanged.
        /// </summary>
        public void CheckDBTable(SQLTable table)
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = DBConnection;
                command.CommandText = "select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_CATALOG = @catalog and TABLE_NAME = @tablename";
                command.Parameters.AddWithValue("@catalog", DBConnection.Database);
                command.Parameters.AddWithValue("@tablename", table.TableName);
                object res = command.ExecuteScalar();

                if (res as string == null)
                {
                    command.Parameters.Clear();
                    command.CommandText = table.CreateCommand;
                    command.ExecuteNonQuery();

                    LogNotification($"Table {table.TableName} created.");
                }
            }

        }


        /// <summary>
        /// Adapters and commands share the one connection, so they need it open and work within its
        /// current database.
        /// </summary>
        public SqlDataAdapter BuildAdapter(string data)
        {
            return new SqlDataAdapter(data, DBConnection);
        }

        public SqlCommand BuildCommand(string data)
        {
            return new SqlCommand(data, DBConnection);
        }

        public SqlConnection Connection()
        {
            return DBConnection;
        }

        /// <summary>
        /// Fails unless the connection is open.
        /// </summary>
        public SqlTransaction BeginTransaction()
        {
            return DBConnection.BeginTransaction();
        }

        public ConnectionState State()
        {
            return DBConnection.State;
        }

        public void OpenConnection()
        {
            DBConnection.Open();
        }

        public void CloseConnection()
        {
            DBConnection.Close();
        }

        /// <summary>
        /// Returns false for an empty string or any error, which is only logged. On success the
        /// connection stays open on the configured database.
        /// </summary>
        public bool InitiateSQLDatabase(string connectionstring)
        {
            try
            {
                if (string.IsNullOrEmpty(connectionstring))
                {
                    LogNotification("Connectionstring not found.");
                    return false;
                }

                LogNotification($"Using {HidePassword(connectionstring)} for sql express connection.");

                SqlConnectionStringBuilder connectionstringbuilder = new SqlConnectionStringBuilder(connectionstring);

                string dbname = connectionstringbuilder.InitialCatalog;

                // The catalog is cleared first so the connection can open while the target
                // database may not exist yet.
                connectionstringbuilder.InitialCatalog = "";
                DBConnection.ConnectionString = connectionstringbuilder.ConnectionString;

                DBConnection.Open();

                // check if db exists
                using (SqlCommand command = new SqlCommand())
                {
                    connectionstringbuilder.InitialCatalog = dbname;   // restore db name
                    command.Connection = DBConnection;
                    command.CommandText = "SELECT name FROM sys.databases WHERE name = @dbname";
                    command.Parameters.AddWithValue("@dbname", connectionstringbuilder.InitialCatalog);
                    object res = command.ExecuteScalar();

                    if (res as string == null)
                    {
                        command.Parameters.Clear();
                        // A ] in the name is doubled to keep it inside the brackets. The collation
                        // Latin1_General_100_CS_AS_SC makes the new database case- and
                        // accent-sensitive with supplementary-character support.
                        command.CommandText = $"CREATE DATABASE [{connectionstringbuilder.InitialCatalog.Replace("]", "]]")}] COLLATE Latin1_General_100_CS_AS_SC";  // set collation here
                        command.ExecuteNonQuery();

                        LogNotification($"Database {connectionstringbuilder.InitialCatalog} created.");
                    }
                }

                // The server-level connection is closed and reopened with the catalog restored, so
                // later commands run in the target database.
                DBConnection.Close();

                DBConnection.ConnectionString = connectionstringbuilder.ConnectionString;

                DBConnection.Open();
                return true;
            }
            catch (SqlException ex)
            {
                LogNotification($"SQLERROR! {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogNotification(ex.Message);
                return false;
            }
        }

        private static string HidePassword(string connectionstring)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionstring);
                if (!string.IsNullOrEmpty(builder.Password)) { builder.Password = "*****"; }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "";
            }
        }

        protected void LogNotification(string message)
        {
            if (LogMessage != null) { LogMessage(message); }
        }
    }
}
