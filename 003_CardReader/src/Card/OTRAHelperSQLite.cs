/*
 * Stores transactions in a local SQLite file under "data", as head rows holding a procedure name
 * and card ID, each with parameter rows linked by Head_ID. InitHelper lazily opens one shared
 * static connection and creates both tables for a new file. GetOtraCount and CreateTransaction
 * call InitHelper first and report failure on their own terms when it fails.
 */
namespace CardReader.Card
{
    using CardReader.DataBase;
    using CardReader.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class OTRAHelperSQLite
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current working directory.
        /// </summary>
        internal static readonly string Path = System.IO.Path.Combine("data", "otras_noDB.db");
        /// <summary>
        /// Null until InitHelper succeeds, and reset to null when the connection test fails.
        /// </summary>
        private static DatabaseConnectionSQLLite _connection;
        private const string Pwd = "OTRA_DB_PASSWORD";
        /// <summary>
        /// Each parameter is kept as text: name, value and the CLR type name. Head_ID is a text
        /// column that holds the head row's ID.
        /// </summary>
        private const string CreateStatement = "CREATE TABLE [OTRA_Parameter] (\t[ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,[Name] nvarchar(50),[Wert] nvarchar(50),[DataType] nvarchar(50),[Head_ID] nvarchar(50) )";
        private const string SecondCreate = "CREATE TABLE [OTRA_Head] ([ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,[SP_Name] nvarchar(50), [CARDID] nvarchar(50))";

        /// <summary>
        /// Idempotent once connected; the tables are created only when the file did not exist
        /// before. A connection that fails its test is dropped, so the next call tries again.
        /// </summary>
        public static bool InitHelper()
        {
            // The directory is checked before the early return, so it is ensured even when a
            // connection already exists.
            if (!Directory.Exists("data"))
            {
                Directory.CreateDirectory("data");
            }
            if (_connection != null)
            {
                return true;
            }
            DataBaseSettings settings = new DataBaseSettings{
                DB = Path,
                DBType = "sqlite",
                PWD = Pwd
            };
            DataBaseConnectionBase connectionBase = DataBaseConnectionHelper.GetConnection(settings);
            if (connectionBase == null)
            {
                return false;
            }
            _connection = (DatabaseConnectionSQLLite) connectionBase;
            // Whether to create the schema is decided by whether the file exists at this point.
            if (!File.Exists(settings.DB))
            {
                _connection.CreateDatabase(settings.DB, Pwd);
                _connection.SendUpdate(CreateStatement);
                _connection.SendUpdate(SecondCreate);
            }
            if (!_connection.TestConnection())
            {
                _connection = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of head rows. The error codes are -3 when initialisation failed, -2
        /// when the select failed, and -1 when there was no row or the count could not be parsed.
        /// </summary>
        public static long GetOtraCount()
        {
            if (!InitHelper())
            {
                return -3L;
            }
            string cmd = "SELECT count(*) as anz from [OTRA_Head]";
            if (!_connection.SendSelectStatement(cmd))
            {
                return -2L;
            }
            if ((_connection.ResultSet != null) && (_connection.ResultSet.Count > 0))
            {
                string s = _connection.ResultSet[0].GetValue("anz");
                long result = 0L;
                if (!long.TryParse(s, out result))
                {
                    return -1L;
                }
                return result;
            }
            return -1L;
        }

        /// <summary>
        /// Each inner list becomes one head row with the same procedure name and card ID, followed
        /// by one parameter row per entry. It returns false only when initialisation fails or an
        /// exception is thrown, and rows inserted before an exception remain.
        /// </summary>
        public static bool CreateTransaction(string SPName, string CARDID, List<List<DB_Parameter>> Transactions)
        {
            bool flag = InitHelper();
            if (!flag)
            {
                return flag;
            }
            try
            {
                string headInsert = "INSERT INTO [OTRA_Head] ([SP_Name],[CARDID])\tVALUES (@SP_Name,@CARDID ) ";
                string parameterInsert = "INSERT INTO [OTRA_Parameter] ([Name],[Wert],[DataType],[Head_ID])\tVALUES (@Name,@Wert,@DataType,@Head_ID)";
                foreach (List<DB_Parameter> transactionParameters in Transactions)
                {
                    List<DB_Parameter> parameters = new List<DB_Parameter>();
                    parameters.Add(new DB_Parameter {
                        Name = "@SP_Name",
                        ParameterWert = SPName
                    });
                    parameters.Add(new DB_Parameter {
                        Name = "@CARDID",
                        ParameterWert = CARDID
                    });
                    long headId = _connection.SendInsert(headInsert, parameters, null);
                    // When the head insert gives no positive ID, that list's parameters are
                    // skipped without changing the result.
                    if (headId > 0L)
                    {
                        foreach (DB_Parameter parameter in transactionParameters)
                        {
                            // The one parameter list is reused, so it is cleared before each
                            // parameter row is built.
                            parameters.Clear();
                            parameters.Add(new DB_Parameter {
                                Name = "@Name",
                                ParameterWert = parameter.Name
                            });
                            parameters.Add(new DB_Parameter {
                                Name = "@Wert",
                                ParameterWert = parameter.ParameterWert
                            });
                            parameters.Add(new DB_Parameter {
                                Name = "@DataType",
                                ParameterWert = (parameter.ParameterWert != null) ? parameter.ParameterWert.GetType().Name : ""
                            });
                            parameters.Add(new DB_Parameter {
                                Name = "@Head_ID",
                                ParameterWert = headId
                            });
                            _connection.SendInsert(parameterInsert, parameters, null);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger_Reader.WriteError(exception, DebugLevel.None);
                flag = false;
            }
            return flag;
        }
    }
}
