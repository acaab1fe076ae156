/*
 * SQLite client on DataBaseConnectionBase that keeps one SQLiteConnection, created from the
 * settings in FillConnection, and runs every statement as text. SendUpdate, SendInsert and
 * SendSelectStatement each call Connect first and disconnect in finally when the connection was
 * not already open, so several statements or a transaction on one open connection need Connect
 * beforehand and Disconnect afterwards. Select results land in _ResultSet as DBRecordSets keyed 0,
 * 1, 2 in row order, with SQL NULL stored as null and blobs read fully into byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace CardReader.DataBase
{
  public class DatabaseConnectionSQLLite : DataBaseConnectionBase
  {

    #region member

    protected SQLiteConnection _Connection;

    protected SQLiteTransaction _ConnectionTransaktion;

    /// <summary>
    /// Column names of the last select that returned rows; a select with no rows leaves the
    /// previous list.
    /// </summary>
    public List<string> fieldnames;


    #endregion

    /// <summary>
    /// System.Data.SQLite binds the native "e_sqlite3"; it is given sqlite3mc (SQLite3 Multiple
    /// Ciphers) in its place, whose codec the Password and ChangePassword of these files need.
    /// </summary>
    static DatabaseConnectionSQLLite()
    {
      NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, (name, assembly, path) =>
        name == "e_sqlite3" ? NativeLibrary.Load("sqlite3mc", typeof(DatabaseConnectionSQLLite).Assembly, path) : IntPtr.Zero);
    }

    public DatabaseConnectionSQLLite(DataBaseSettings settings)
      : base(settings)
    { 
      
    }

    #region overrides 

    public void CreateDatabase(string target, string password)
    {
      // An existing file is left as it is, and its password is neither checked nor changed.
      if (File.Exists(target))
        return;


      SQLiteConnection.CreateFile(target);

      // An empty password leaves the new file unencrypted; otherwise the file is opened once to
      // set the key through ChangePassword.
      if (password == String.Empty)
        return;

      //set password for database
      SQLiteConnection con = new SQLiteConnection();
      con.ConnectionString = "Data Source=" + target;
      con.Open();
      con.ChangePassword(password);
      con.Close();
      con.Dispose();
    
    
    }

    protected override void FillConnection()
    {
      if (this._DBSettings == null)
        return;

      // With no settings or another DBType no connection object is created, so a later RealOpen
      // throws and Connect reports false; a null DBType throws here, and the base constructor then
      // marks the instance uninitialized.
      if (this._DBSettings.DBType.ToLower()!="sqlite")
        return;

      SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();

      builder.DataSource = this._DBSettings.DB;


      if (this._DBSettings.PWD != String.Empty)
        builder.Password = this._DBSettings.PWD;


      builder.Version = 3;


      _Connection = new SQLiteConnection();
      _Connection.ConnectionString = builder.ConnectionString;


    }

    public override void Dispose()
    {
      base.Dispose();

      if (_Connection != null)
      {
        _Connection.Close();
        _Connection.Dispose();
        _Connection = null;
      }

    }

    protected override bool RealOpen()
    {

      bool connected = true;


      try
      {
        // Exceptions go on to Connect, which logs them; _ConnectionInfo gets the state text, e.g.
        // Open.
        _Connection.Open();
        this._ConnectionInfo = _Connection.State.ToString();
        
      }
      catch (Exception ex)
      {

        throw ex;
      }

      return connected;

    }

    protected override bool RealDisconnect()
    {
      bool connected = true;

      try
      {
        _Connection.Close();
        this._ConnectionInfo = _Connection.State.ToString();
      }
      catch (Exception ex)
      {
        throw ex;
      }

      return connected;

    }

    public override void BeginTransaktion()
    {

      // Without a prior Connect no transaction is started, and EndTransaktion then has nothing to
      // commit.
      if (!_ConnectionIsOpened)
        return;

      _ConnectionTransaktion = _Connection.BeginTransaction();
    }

    public override void EndTransaktion()
    {
      if (_ConnectionTransaktion == null)
        return;

      // Commits, then clears the field so the next BeginTransaktion starts a new transaction.
      _ConnectionTransaktion.Commit();
      _ConnectionTransaktion.Dispose();
      _ConnectionTransaktion = null;

    }



    protected void addParameter(ref SQLiteCommand cmdstp, List<DB_Parameter> inputParameter, ref List<DB_Parameter> outputParameter)
    {

      if (inputParameter != null)
        foreach (DB_Parameter entry in inputParameter)
        {
          // Each entry becomes a named parameter with its value; output entries get Output
          // direction.
          SQLiteParameter par = new SQLiteParameter(entry.Name, entry.ParameterWert);
          par.Direction = ParameterDirection.Input;
          cmdstp.Parameters.Add(par);
        }

      if(outputParameter!=null)
        foreach (DB_Parameter entry in outputParameter)
        {
          SQLiteParameter par = new SQLiteParameter(entry.Name, entry.ParameterWert);
          par.Direction = ParameterDirection.Output;
          cmdstp.Parameters.Add(par);

        }


    }

    public override bool SendUpdate(string commandprocess, List<DB_Parameter> inputParameter, List<DB_Parameter> outputParameter)
    {
      // Remembered so the connection is closed again only if this call opened it.
      bool wasOpen = _ConnectionIsOpened;

      if (!Connect())
        return false;

      bool isOK = true;


      try
      {
        SQLiteCommand cmdstp = _Connection.CreateCommand();
        addParameter(ref cmdstp, inputParameter, ref outputParameter);


        cmdstp.CommandType = CommandType.Text;
        cmdstp.CommandText = commandprocess;

        cmdstp.ExecuteNonQuery();


      }
      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        isOK = false;

      }
      finally
      {
        if (!wasOpen)
          Disconnect();
      }

      // OutputParameter returns the caller's list as it was passed in.
      this._OutputParameter = outputParameter;

      return isOK;
    }



    public override long SendInsert(string commandprocess, List<DB_Parameter> inputParameter, List<DB_Parameter> outputParameter)
    {
      long ret = 0;
      bool wasOpen = _ConnectionIsOpened;

      if (!Connect())
        return ret;

      try
      {
        SQLiteCommand cmdstp = _Connection.CreateCommand();
        addParameter(ref cmdstp, inputParameter, ref outputParameter);


        cmdstp.CommandType = CommandType.Text;
        // The appended select returns, as the scalar, the rowid of the last successful insert on
        // this connection; an exception gives 0.
        cmdstp.CommandText = commandprocess + "; SELECT last_insert_rowid()";

        ret = (long)cmdstp.ExecuteScalar();

      }
      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        ret = 0;

      }
      finally
      {

        if (!wasOpen)
          Disconnect();

      }

      this._OutputParameter = outputParameter;



      return ret;
    }

    public override bool SendSelectStatement(string commandprocess, List<DB_Parameter> inputParameter, List<DB_Parameter> outputParameter)
    {

      bool wasOpen = _ConnectionIsOpened;

      if (!Connect())
        return false;

      bool isOK = true;

      SQLiteDataReader selReader = null;
      SQLiteCommand cmdstp = null;

      // Replaced before the query so a failed or empty select leaves an empty result rather than
      // the previous rows.
      _ResultSet = new Dictionary<int, DBRecordSet>();

      try
      {
        cmdstp = _Connection.CreateCommand();
        cmdstp.CommandText = commandprocess;
        // SQLite has no stored procedures, so every statement, also a WITH query, a PRAGMA or one
        // with leading spaces, is run as text.
        cmdstp.CommandType = CommandType.Text;

        addParameter(ref cmdstp, inputParameter, ref outputParameter);

        selReader = cmdstp.ExecuteReader();


        if (selReader.HasRows)
        {

          fieldnames = new List<string>();

          for (Int32 i = 0; i < selReader.FieldCount; i++)
          {
            fieldnames.Add(selReader.GetName(i));
          }



          int recordspos = 0;

          while (selReader.Read())
          {

            Dictionary<string, object> workdict = new Dictionary<string, object>();

            for (Int32 i = 0; i < selReader.FieldCount; i++)
            {
              // Two columns with the same name make Add throw, and the whole select then returns
              // false.
              workdict.Add(fieldnames[i], GetDBValue(selReader, i));
            }

            DBRecordSet entry = new DBRecordSet();
            entry.Values = workdict;

            _ResultSet.Add(recordspos, entry);

            //get next
            recordspos++;
          }
        }

      }

      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        isOK = false;

      }
      finally
      {
        if (selReader != null)
          if (!selReader.IsClosed)
          {
            selReader.Close();
          }

        if (cmdstp != null)
          cmdstp.Dispose();

        if (!wasOpen)
          Disconnect();

      }

      this._OutputParameter = outputParameter;

      return isOK;
    }


    protected object GetDBValue(SQLiteDataReader Reader, int ordinal)
    {
      // SQL NULL becomes null, not DBNull, so DBRecordSet readers treat it like a missing value.
      if (!Reader.IsDBNull(ordinal))
      {

        // Blobs are copied in 4112-byte chunks until one comes back short; e.g. 10000 bytes are
        // read as 4112, 4112 and 1776, and exactly 8224 bytes end on an extra read of 0.
        if (Reader.GetFieldType(ordinal) == typeof(Byte[]))
        {
          using (MemoryStream ms = new MemoryStream())
          {
            long offset = 0;
            byte[] buffer = new byte[4112];

            while (true)
            {
              long read = Reader.GetBytes(ordinal, offset, buffer, 0, buffer.Length);
              ms.Write(buffer, 0, (int)read);

              offset += read;

              if (read != buffer.Length)
                break;
            }

            return ms.ToArray();
          }
        }
        else

          return Reader.GetValue(ordinal);
      }
      else
        return null;

    }

    /// <summary>
    /// Opens and closes the connection directly without changing _ConnectionIsOpened, unless
    /// Connect has opened it. A null _Connection throws inside the try and is reported as false.
    /// </summary>
    public override bool TestConnection()
    {

      bool connected = true;

      // A connection opened through Connect is left open as it is.
      if (_ConnectionIsOpened)
        return connected;

      try
      {
        _Connection.Open();



      }
      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        connected = false;
      }
      finally
      {
        // Close also runs after a failed Open; a null _Connection is skipped here.
        if (_Connection != null)
          _Connection.Close();

      }

      return connected;

    }

    #endregion
  }
}
