/*
 * Static helpers that build connection settings and the SQL text used to find devices, globals and
 * the database version. Settings come from a semicolon-separated connection string, from fixed
 * values for the local SQLite device file, or from a lookup of a device row. GetConnection turns
 * settings into an MSSQL or SQLite connection object by their DBType. Text values placed into SQL
 * go through EscapeSqlValue, while integer arguments are appended as they are.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Management;

namespace CardReader.DataBase
{
  public static class DataBaseConnectionHelper
  {

    public const string Int_DBVERsion = "dravotor_DB_Version";

    public static DataBaseSettings GetSettingsFromCardsString(string connectionstring)
    {
      // Each part is split on every '=', so for PWD=a=b only "a" is kept; keys other than SERVER,
      // UID, PWD and DATABASE are ignored, and the type is set to MSSQL.
      string[] entrys = connectionstring.Split(new char[] { ';' });

      DataBaseSettings dbSettings = new DataBaseSettings();

      dbSettings.DBType = "MSSQL";

      foreach (string str in entrys)
      {
        string[] values = str.Split(new char[] { '=' });

        switch (values[0].ToUpper())
        {
          case "SERVER":
            dbSettings.Host = values[1];
            break;
          case "UID":
            dbSettings.User = values[1];
            break;

          case "PWD":
            dbSettings.PWD = values[1];
            break;

          case "DATABASE":
            dbSettings.DB = values[1];
            break;

          default:
            break;
        }

      }



      return dbSettings;

    }


    public static DataBaseConnectionBase GetConnection(DataBaseSettings Settings)
    {
      if (Settings == null)
        Settings = new DataBaseSettings();

      DataBaseConnectionBase connection = null;

      // A null or empty DBType falls back to MSSQL; an unknown type gives null, so the result can
      // be null.
      if (Settings.DBType == null)
        Settings.DBType = "MSSQL";


      switch (Settings.DBType.ToLower())
      {
        case "mssql":
        case "":
          connection = new DataBaseConnectionMSSQL(Settings);
          break;
        case "sqlite":
          connection = new DatabaseConnectionSQLLite(Settings);
          break;
        default:
          connection = null;
          break;
      }

      return connection;

    }


    public static string GetCardsDeviceStatement(string InventarNr, int Category)
    {
		

      // The device statement ends with its joins, so the category filter is appended as its WHERE
      // clause.
      return GetCardsDevicesStatement(InventarNr) + " WHERE  g1.GeraeteKategorie = " + Category;


    }

    public static DataBaseSettings GetDeviceDBSettings()
    {
      DataBaseSettings ret = new DataBaseSettings();

      ret.DB = Path.Combine("data", "devices.pld");
	  ret.DBType = "sqlite";
  	  ret.PWD = "DEVICE_DB_PASSWORD";

      return ret;
    }

    private static string EscapeSqlValue(string value)
    {
      // Doubles single quotes so a quote in the value is read as part of the literal, e.g. a'b
      // becomes a''b.
      return value == null ? null : value.Replace("'", "''");
    }

    public static string GetCardsDevicesStatement(string InventarNR)
    { 

      string statement = "select g1.GeraeteKategorie,g2.inventarnr as loaderId,g2.name as LoaderName,g1.inventarnr as deviceId, g1.Geraetetyp as type, g1.ComPort, g1.ComBaudrate, g1.ComDatabits, g1.ComReadTimeout, g1.ComWriteTimeout, g1.ComParity, g1.ComStopbits from gerinvmoeb g1 inner join gerinvmoeb g2 on g2.InventarNR = '" + EscapeSqlValue(InventarNR) + "'" +
                         " inner join zusatzgerate zg on zg.gimnr = g2.gimnr and zg.id=g1.gimnr";
 

      return statement;
    
    }


    public static string GetSQLiteDeviceStatement(int category)
    {

      // The integer category is appended as its decimal text.
      return GetSQLiteDeviceStatement() + " WHERE device_category = " + category;

    }


    public static string GetSQLiteDeviceStatement()
    {

      return "SELECT [device_id],[device_name],[device_category],[device_type],[device_detail],[created],[changed] FROM [Devices]";

    }


    public static string GetCardsDBVersionStatement(string KeyasCollumn = "Wert")
    {
      // KeyasCollumn becomes the name of the returned column, Wert by default.
      return "select Wert as " + KeyasCollumn + " from global where name = 'Version'";
    }

    public static string GetGlobalStatement(string Name)
    {
      return "select Wert from global where name = '" + EscapeSqlValue(Name) + "'";
    }


    public static DataBaseSettings GetDBSettingsFromKostDB(string InventarNr,DataBaseConnectionBase connection)
    {
      bool isOwnServer = false;

      DataBaseSettings newSettings = new DataBaseSettings();

      newSettings.DBType = "MSSQL";

      string statement = "select gimnr as deviceId,SQLServerZentrale as host, SQLDBZentrale as db, SQLUserZentrale as username,SQLPWDZentrale as pwd,SQLServer as localServer from gerinvmoeb where InventarNr ='" + EscapeSqlValue(InventarNr) + "'";

      // A failed select, no row or more than one row leaves newSettings as MSSQL with all other
      // fields unset.
      if(connection.SendSelectStatement(statement))
      {
        try
        {
          if(connection.ResultSet.Count>0)
          {
            if(connection.ResultSet.Count==1)
            {
              DBRecordSet result = connection.ResultSet[0];

              // A non-empty localServer column selects the central server stored on the device
              // row; a host text with two backslashes in a row gets one in their place.
              if (result.GetValue("localServer")!=String.Empty)
              {
                newSettings.Host = result.GetValue("host").Replace("\\\\","\\");
                newSettings.DB = result.GetValue("db");
                newSettings.User = result.GetValue("username");
                newSettings.PWD = result.GetValue("pwd");
                isOwnServer = true;
              }
              else
              {
                // The connection's own settings object is reused, not a copy, so the LoaderID
                // written next also changes that connection's settings.
                newSettings = connection.DBSettings;

                newSettings.LoaderID = result.GetValue("deviceId");

              
              }


            }

          }
        }
        catch (Exception ex)
        {

          Logging.Logger_Reader.WriteError(ex, Logging.DebugLevel.None);
        }


      }

      if(isOwnServer)
      {
        // For a central server, LoaderID comes from a second query on a new connection to that
        // server; if it returns no row, LoaderID stays unset.
        DataBaseConnectionMSSQL ownConnection = new DataBaseConnectionMSSQL(newSettings);

        if(ownConnection.SendSelectStatement("Select gimnr from gerinvmoeb WHERE InventarNr ='" + EscapeSqlValue(InventarNr) + "'"))
        {

          if(ownConnection.ResultSet.Count>0)
          {
            newSettings.LoaderID = ownConnection.ResultSet[0].GetValue("gimnr");
          }
        
        }
      
      
      }


      return newSettings;

    }






  }
}
