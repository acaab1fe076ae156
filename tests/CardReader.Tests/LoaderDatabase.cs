using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using CardReader.Application;
using CardReader.Card;
using SqlServerStandIn;

namespace CardReader.Tests
{
    /// <summary>
    /// The loader database on the SQL Server stand-in: a fresh database made from the shipped
    /// schema, and secure/db.ini in the working directory pointing at it.
    /// </summary>
    internal sealed class LoaderDatabase : IDisposable
    {
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "loaderdb-" + Guid.NewGuid().ToString("N"));
        private readonly TdsServer Server;
        private readonly string ConnectionString;

        /// <param name="schema">Changes the text of the shipped script before it is run, for a
        /// database whose procedures differ from it.</param>
        public LoaderDatabase(string syncSection = "", Func<string, string> schema = null)
        {
            Server = new TdsServer(Folder, 0);
            Server.Start();
            string script = Path.Combine(AppContext.BaseDirectory, "sql", "loader.sql");
            if (schema != null)
            {
                string changed = Path.Combine(Folder, "loader.sql");
                File.WriteAllText(changed, schema(File.ReadAllText(script)));
                script = changed;
            }
            Server.RunScript("cardloader", script);
            string ini = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "secure", "db.ini")).Replace("14330", Server.Port.ToString());
            Directory.CreateDirectory("secure");
            File.WriteAllText(Path.Combine("secure", "db.ini"), ini + syncSection.Replace("14330", Server.Port.ToString()));
            Application_Values_CardReader.Initialize(true);
            ForgetOtraQueue();
            ConnectionString = $"Data Source=127.0.0.1,{Server.Port};Initial Catalog=cardloader;User ID=sa;Password=x;Encrypt=false";
        }

        /// <summary>
        /// OTRAHelperSQLite opens its queue of refused bookings (data/ of the working directory)
        /// once for the process; a host started in the test's folder opens its own.
        /// </summary>
        internal static void ForgetOtraQueue()
        {
            typeof(OTRAHelperSQLite).GetField("_connection", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        private SqlCommand Command(SqlConnection connection, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            return cmd;
        }

        /// <summary>Runs a statement with its values as @p0, @p1 ...</summary>
        public void Execute(string sql, params object[] args)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                Command(connection, sql, args).ExecuteNonQuery();
            }
        }

        /// <summary>The rows of a query, each as its values joined by "|" (dates as yyyy-MM-dd HH:mm:ss).</summary>
        public List<string> Rows(string sql, params object[] args)
        {
            List<string> rows = new List<string>();
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (SqlDataReader r = Command(connection, sql, args).ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] values = new object[r.FieldCount];
                        r.GetValues(values);
                        rows.Add(string.Join("|", Array.ConvertAll(values, v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
