/*
 * Abstract base for database clients: a derived class builds its connection in FillConnection and
 * supplies the real open, close, transaction and statement methods, while the base tracks whether
 * setup succeeded and whether the connection is open. Connect and Disconnect wrap the real calls
 * and turn their exceptions into a logged false. GetSelect maps the rows of the last select, held
 * in _ResultSet, onto new objects of a given type. Statement results come back through the shared
 * fields _ResultSet and _OutputParameter, so the next statement on the same instance replaces
 * them.
 */
using System;
using System.Collections.Generic;

namespace CardReader.DataBase
{
  /// <summary>
  /// base for clients to database connections
  /// </summary>
  public abstract class DataBaseConnectionBase:IDisposable
  {

    #region member

    /// <summary>
    /// Set by Connect and Disconnect, which use it to skip a second open or close.
    /// </summary>
    protected volatile bool _ConnectionIsOpened = false;
    protected volatile bool _ConnectionWasInitialized = false;

    protected string _ErrorText = String.Empty;

    protected Dictionary<int, DBRecordSet> _ResultSet;

    protected string _ConnectionInfo = String.Empty;

    //Settings

    protected DataBaseSettings _DBSettings;

    //Parameter
    protected List<DB_Parameter> _OutputParameter;

    protected string _ConnectionString = String.Empty;

    protected long _AffectedRows = 0;

    
    #endregion


    public DataBaseConnectionBase(DataBaseSettings Settings)
    {
      this._DBSettings = Settings;

      try
      {
        // FillConnection runs from the base constructor, before the derived constructor body, so
        // it can rely only on _DBSettings; an exception is logged and leaves the instance
        // uninitialized.
        this.FillConnection();

        this._ConnectionWasInitialized = true;
      }
      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);

        this._ConnectionWasInitialized = false;
      }
    }

    #region abstract Member

    public abstract bool TestConnection();

    protected abstract void FillConnection();


    protected abstract bool RealOpen();

    protected abstract bool RealDisconnect();


    public abstract void BeginTransaktion();

    public abstract void EndTransaktion();


    public abstract bool SendUpdate(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter);


    public abstract long SendInsert(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter);


    public abstract bool SendSelectStatement(string commandprocess, List<DB_Parameter> InputParameter, List<DB_Parameter> OutputParameter);


    public List<T> GetSelect<T>(string statement, List<DB_Parameter> InputParameter = null, List<DB_Parameter> OutputParameter = null)
    {

      List<T> outlist = new List<T>();


      // T needs a public parameterless constructor; each row is copied by column name into a new
      // instance, and a failed select gives an empty list.
      if (SendSelectStatement(statement, InputParameter, OutputParameter))
      {
        foreach(KeyValuePair<int, DBRecordSet> entry in _ResultSet)
        {

          T instance = Activator.CreateInstance<T>();
          entry.Value.FillObject<T>(instance);

          outlist.Add(instance);
        }
      }


      return outlist;


    }

    #endregion

    #region nonabstract Member



   public string ErrorText
    {
      get { return _ErrorText; }
    }

    public string ConnectionInfo
    {
      get { return _ConnectionInfo; }
    }

    public string ConnectionString
    {
      get { return _ConnectionString; }
    }

    public Dictionary<int,DBRecordSet> ResultSet
    {
      get { return _ResultSet; }
      set { _ResultSet = value; }
    }

    public DataBaseSettings DBSettings
    {
      get { return _DBSettings; }
    }

    public List<DB_Parameter> OutputParameter
    {
      get { return _OutputParameter; }
    }

    public long AffectedRows
    {
      get { return _AffectedRows; }

    }
    /// <summary>
    /// give a String for logging
    /// </summary>
    /// <returns>String</returns>
    public string getProtpertie(List<DB_Parameter> parameter)
    {
      if (parameter == null)
        return String.Empty;

      String paraText = String.Empty;
      // Entries [{a,1},{b,null}] give "| a = 1| b = "; null entries are skipped.
      foreach (DB_Parameter p in parameter)
      {
        if (p != null)
          paraText = paraText + "| " + p.Name + " = " + (p.ParameterWert == null ? "" : p.ParameterWert.ToString());
      }
      return paraText;
    }

    /// <summary>
    /// connection for databasework
    /// </summary>
    public bool Connect()
    {
      // An instance whose FillConnection failed never connects.
      if (!this._ConnectionWasInitialized)
        return false;


      if (this._ConnectionIsOpened)
        return true; 

      bool connected = true;

      try
      {
        connected = this.RealOpen();

      }
      catch (Exception ex)
      {

        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        this._ErrorText = ex.Message;
        // After an exception ErrorText holds its message and the open flag stays false.
        connected = false;
      }

      this._ConnectionIsOpened = connected;

      return connected;
    }

    public bool Disconnect()
    {

      if (!this._ConnectionWasInitialized)
        return false;

      if (!this._ConnectionIsOpened)
        return true;

      bool disconnected = true;

      try
      {
        disconnected = this.RealDisconnect();
      }
      catch (Exception ex)
      {
        Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        disconnected = false;
      }

      // The connection counts as closed even when RealDisconnect failed or threw, so a later
      // Connect tries a fresh open.
      this._ConnectionIsOpened = false;

      return disconnected;

    }


    #endregion




    public virtual void Dispose()
    {
      
    }



    public virtual void RollbackTransaction()
    {
      
    }



    /// <summary>
    /// These overloads pass null parameter lists, which addParameter in the SQLite client treats as
    /// no parameters.
    /// </summary>
    public virtual bool SendUpdate(string commandprocess)
    {
      return SendUpdate(commandprocess, null, null);

    }


    public virtual long SendInsert(string commandprocess)
    {
      return SendInsert(commandprocess, null, null);


    }

    public virtual bool SendSelectStatement(string commandprocess)
    {
      return SendSelectStatement(commandprocess, null, null);

    }







  }
}
