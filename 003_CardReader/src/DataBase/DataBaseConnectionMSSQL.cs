/*
 * Runs SQL Server commands for the card reader's database layer, on top of DataBaseConnectionBase.
 * FillConnection builds a SQL-login connection string from the stored settings. RealOpen and
 * RealDisconnect are the overrides that actually open and close the SqlConnection. Each Send
 * method remembers whether the connection was already open and connects if needed. It then enlists
 * any pending transaction, binds parameters through addParameter, runs the command, copies output
 * values back with readOutputParameter, and closes the connection only if it opened it. Results
 * land in the shared base fields _AffectedRows, _ResultSet and _OutputParameter.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.IO;

using CardReader.Logging;
using CardReader.Extenstions;

namespace CardReader.DataBase
{
    public class DataBaseConnectionMSSQL : DataBaseConnectionBase
    {
        /// <summary>
        /// Every FillConnection call creates this anew; it keeps no connection string when the host
        /// setting is empty.
        /// </summary>
        protected SqlConnection _Connection = null;
        /// <summary>
        /// BeginTransaktion sets this and commit or rollback clears it; while it is set, every
        /// command built in this class is enlisted in it.
        /// </summary>
        protected SqlTransaction _ConnectionTransaktion = null;

        public DataBaseConnectionMSSQL(string settingsstring)
            : base (DataBaseConnectionHelper.GetSettingsFromCardsString(settingsstring))
        {
        }

        public DataBaseConnectionMSSQL(DataBaseSettings settings)
            : base(settings)
        {
        }
        protected override void FillConnection()
        {
            _Connection = new SqlConnection();
            // With no host the connection keeps an empty connection string, so TestConnection
            // reports false and RealOpen declines to open.
            if (_DBSettings.Host.SafeString () == string.Empty)
            {
                return;
            }
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
            // Each pair of backslashes becomes a single one, so a host stored with a doubled
            // separator between server and instance name is passed on with a single separator.
            sqlBuilder["Data Source"] = _DBSettings.Host.Replace(@"\\", @"\");
            // SQL Server authentication with the stored user and password is used rather than
            // Windows login.
            sqlBuilder["integrated Security"] = false;
            sqlBuilder["Initial Catalog"] = _DBSettings.DB;
            sqlBuilder["User Id"] = _DBSettings.User;
            sqlBuilder["Password"] = _DBSettings.PWD;
            sqlBuilder.Encrypt = _DBSettings.Encrypt;
            // Multiple active result sets let another command run on the same connection while a
            // data reader is still open on it.
            sqlBuilder.MultipleActiveResultSets = true;

            _ConnectionString = sqlBuilder.ConnectionString;
            _Connection.ConnectionString = sqlBuilder.ConnectionString;
        }
        public override bool TestConnection()
        {
            bool rvalue = true;
            // A connection opened through Connect is left open as it is.
            if (_ConnectionIsOpened)
            {
                return rvalue;
            }
            try
            {
                // The Close in finally pairs with this Open, so a test never leaves the connection
                // open; a failed open is logged and gives false.
                _Connection.Open();
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                rvalue = false;
            }
            finally
            {
                if (_Connection != null)
                    _Connection.Close();
            }
            return rvalue;
        }

        /// <summary>
        /// Returns null for a database NULL, a complete byte array for binary columns, and the
        /// provider's value for everything else.
        /// </summary>
        protected object GetDBValue(SqlDataReader Reader, int ordinal)
        {
            if (!Reader.IsDBNull(ordinal))
            {
                if (Reader.GetFieldType(ordinal) == typeof(byte[]))
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        long index = 0;
                        byte[] buffer = new byte[8224];
                        while (true)
                        {
                            // Binary data is pulled in 8224-byte chunks until a chunk comes back
                            // short: a 20000-byte value reads 8224, 8224 and 3552 bytes, and a
                            // value of exactly 16448 bytes ends on a third call that returns 0.
                            long count = Reader.GetBytes(ordinal, index, buffer, 0, buffer.Length);
                            outStream.Write(buffer, 0, (int)count);
                            index += count;
                            if (count != buffer.Length)
                            {
                                break;
                            }
                        }
                        return outStream.ToArray();
                    }
                }
                else
                    return Reader.GetValue(ordinal);
            }
            else
                return null;
        }

        public override bool SendUpdate(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter)
        {
            
            // Reset first so that a failure reports zero affected rows.
            _AffectedRows = 0;
            // Remembers whether the caller had already opened the connection; only a connection
            // opened here is closed again in finally.
            bool fOpen = _ConnectionIsOpened;

            Logger_Reader.WriteEntry("SendUpdate", "statement: " + commandprocess + " Inputparm:" + getProtpertie(InputParameter) + " outp:" + getProtpertie(OutputParameter), DebugLevel.Service);
            
            bool rvalue = true;
            try
            {
                // A failed connect returns false at once; finally still runs, and _OutputParameter
                // keeps the value from the previous call.
                if (Connect() == false)
                {
                    return false;
                }
                SqlCommand cmdstp = _Connection.CreateCommand();

                if (_ConnectionTransaktion != null)
                {
                    cmdstp.Transaction = _ConnectionTransaktion;
                }

                // The command keeps the default CommandType.Text, so the statement text must refer
                // to the parameter names itself.
                addParameter(ref cmdstp, InputParameter, ref OutputParameter);
                cmdstp.CommandText = commandprocess;
                _AffectedRows = cmdstp.ExecuteNonQuery();
                // Output values exist only after the command has run, so this must follow
                // ExecuteNonQuery.
                readOutputParameter(cmdstp, OutputParameter);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                rvalue = false;
            }
            finally
            {
                if (!fOpen) Disconnect();
            }
            // Stored even on failure, so the base field refers to the same list object the caller
            // passed in.
            _OutputParameter = OutputParameter;
            return rvalue;
        }
        public override long SendInsert(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter)
        {
            Logger_Reader.WriteEntry("SendInsert", "statement: " + commandprocess + " Inputparm:" + getProtpertie(InputParameter) + " outp:" + getProtpertie(OutputParameter), DebugLevel.Debug);

            bool fOpen = _ConnectionIsOpened;

            long Result = 0;
            // Unlike SendUpdate, a failed connect returns 0 before the try, so no disconnect runs
            // and _OutputParameter keeps its old value.
            if (!Connect())
            {
                return Result;
            }

            try
            {
                SqlCommand cmdstp = _Connection.CreateCommand();
                if (_ConnectionTransaktion != null)
                {
                    cmdstp.Transaction = _ConnectionTransaktion;
                }
                addParameter(ref cmdstp, InputParameter, ref OutputParameter);
                // For a plain INSERT the appended SELECT gives the only result set, and its BIGINT
                // identity is what ExecuteScalar returns, which allows the direct cast to Int64
                // below.
                cmdstp.CommandText = commandprocess + "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT) AS LAST_IDENTITY";

                object rv = cmdstp.ExecuteScalar();
                readOutputParameter(cmdstp, OutputParameter);

                // SCOPE_IDENTITY is NULL when no identity value was produced in this scope; that
                // case maps to 0, the same value a failure returns.
                if (rv != null && !Convert.IsDBNull(rv))
                {
                    Result = (Int64)rv;
                }
                else
                {
                    Result = 0;
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                Result = 0;
            }
            finally
            {
                if (!fOpen) Disconnect();
            }
            _OutputParameter = OutputParameter;
            return Result;
        }

        protected void addParameter(ref SqlCommand cmdstp, List<DB_Parameter> inputParameter, ref List<DB_Parameter> outputParameter)
        {

            if (inputParameter != null)
            {
                foreach (DB_Parameter para in inputParameter)
                {
                    // A null value is replaced by DBNull.Value on the caller's own DB_Parameter
                    // object, so the parameter is sent as SQL NULL.
                    if (para.ParameterWert == null)
                    {
                        para.ParameterWert = DBNull.Value;
                    }
                    SqlParameter NewPara = new SqlParameter(para.Name, para.ParameterWert);
                    NewPara.Direction = ParameterDirection.Input;
                    cmdstp.Parameters.Add(NewPara);
                }
            }

            if (outputParameter != null)
            {
                foreach (DB_Parameter para in outputParameter)
                {
                    // Each output parameter starts from its ParameterWert, from which SqlParameter
                    // infers the type; readOutputParameter overwrites the value after execution.
                    SqlParameter NewPara = new SqlParameter(para.Name, para.ParameterWert);
                    NewPara.Direction = ParameterDirection.Output;
                    cmdstp.Parameters.Add(NewPara);
                }
            }
        }

        /// <summary>
        /// Copies the values that the database set into the caller's output parameters.
        /// </summary>
        protected void readOutputParameter(SqlCommand cmdstp, List<DB_Parameter> outputParameter)
        {
            if (outputParameter != null)
            {
                foreach (DB_Parameter para in outputParameter)
                {
                    // The lookup is by name, so every entry must have been added to this same
                    // command by addParameter; an unknown name makes the collection throw.
                    para.ParameterWert = cmdstp.Parameters[para.Name].Value;
                }
            }
        }

        public override bool SendSelectStatement(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter)
        {
            bool fOpen = _ConnectionIsOpened;

            Logger_Reader.WriteEntry("SendSelectStatement", "statement: " + commandprocess + " Inputparm:" + getProtpertie(InputParameter) + " outp:" + getProtpertie(OutputParameter), DebugLevel.Debug);

            SqlDataReader Reader = null;
            // Replaced at the start of every call, so a failure leaves an empty result rather than
            // the previous rows.
            _ResultSet = new Dictionary<int, DBRecordSet>();
            bool rvalue = true;

            if (!Connect())
            {
                return false;
            }

            try
            {
                SqlCommand cmdstp = _Connection.CreateCommand();
                if (_ConnectionTransaktion != null)
                {
                    cmdstp.Transaction = _ConnectionTransaktion;
                }
                cmdstp.CommandText = commandprocess;
                cmdstp.CommandType = System.Data.CommandType.Text;
                // Text starting with select in any letter case runs as a query; anything else,
                // including select preceded by whitespace, is run as a stored procedure name.
                if (!commandprocess.ToLower().StartsWith("select"))
                {
                    cmdstp.CommandType = System.Data.CommandType.StoredProcedure;
                }
                addParameter(ref cmdstp, InputParameter, ref OutputParameter);
                Reader = cmdstp.ExecuteReader();
                // An early return here still runs finally but skips storing _OutputParameter.
                if (Reader.IsClosed)
                {
                    Logger_Reader.WriteEntry("SendInsert", "Reader is closed after executeReader", DebugLevel.Debug);
                    return false;
                }
                if (Reader.HasRows == true)
                {
                    // Column names are read once and reused for every row; a duplicate name makes
                    // Dictionary.Add throw, which is logged and yields false.
                    List<string> ClmnNames = new List<string>();
                    for (int i = 0; i < Reader.FieldCount; i++)
                    {
                        ClmnNames.Add(Reader.GetName(i));
                    }
                    Int32 RecordCount = 0;

                    while (Reader.Read())
                    {
                        Dictionary<string, object> Clmns = new Dictionary<string, object>();
                        for (int i = 0; i < Reader.FieldCount; i++)
                        {
                            Clmns.Add(ClmnNames[i], GetDBValue(Reader, i));
                        }
                        DBRecordSet ActValues = new DBRecordSet();
                        ActValues.Values = Clmns;
                        // Rows are keyed 0, 1, 2 and so on in the order they were read.
                        _ResultSet.Add(RecordCount, ActValues);
                        RecordCount++;
                    }
                }
                // The database sends the output values after the rows.
                Reader.Close();
                readOutputParameter(cmdstp, OutputParameter);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                rvalue = false;
            }
            finally
            {
                // The reader is closed before any disconnect, also on the error path.
                if (Reader != null)
                {
                    if (Reader.IsClosed == false)
                        Reader.Close();
                }
                if (!fOpen) Disconnect();
            }


            _OutputParameter = OutputParameter;
            return rvalue;

        }

        #region DataBase Open Close realize
        /// <summary>
        /// Returns false without opening when there is no connection object or when database, user
        /// or host is empty; a connection that is already open is left as it is.
        /// </summary>
        protected override bool RealOpen()
        {
            bool rvalue = true;
            try
            {
                if (_Connection == null)
                {
                    return false;
                }
                if (_DBSettings.DB.SafeString () == string.Empty ||
                    _DBSettings.User.SafeString () == string.Empty || 
                    _DBSettings.Host.SafeString () == string.Empty)
                {
                    return false;
                }
                if (_Connection.State != ConnectionState.Open)
                {
                    _Connection.Open();
                    // Records the state text, for example Open, for the base class.
                    _ConnectionInfo = _Connection.State.ToString();
                }
            }
            catch (Exception ex)
            {
                rvalue = false;
                // Open errors are passed on to the caller rather than turned into false.
                throw ex;              
            }
            return rvalue;
        }

        /// <summary>
        /// Closes only a connection that is not already closed, and passes errors on. It relies on
        /// FillConnection having created _Connection.
        /// </summary>
        protected override bool RealDisconnect()
        {
            bool rvalue=true;
            try
            {
                if (_Connection.State != ConnectionState.Closed)
                {
                    _Connection.Close();
                    _ConnectionInfo = _Connection.State.ToString();
                }
            }
            catch (Exception ex)
            {                
                throw ex;
            }
            return rvalue;
        }

     #endregion

        #region Transaction
        public override void BeginTransaktion()
        {
            // Without a connection opened through Connect, no transaction starts and later
            // commands run without one, with no error.
            if (_ConnectionIsOpened == false)
            {
                return;
            }
            _ConnectionTransaktion = _Connection.BeginTransaction();
        }
        public override void RollbackTransaction()
        {
            if (_ConnectionTransaktion == null)
            {
                return;
            }
            // After the rollback the transaction is disposed and the field cleared, so later
            // commands run outside any transaction.
            _ConnectionTransaktion.Rollback();
            _ConnectionTransaktion.Dispose();
            _ConnectionTransaktion = null;
        }
        public override void EndTransaktion()
        {
            if (_ConnectionTransaktion == null)
            {
                return;
            }
            // As with rollback, clearing the field after the commit means the next commands are no
            // longer enlisted.
            _ConnectionTransaktion.Commit();
            _ConnectionTransaktion.Dispose();
            _ConnectionTransaktion = null;
        }
        #endregion
    }
}
