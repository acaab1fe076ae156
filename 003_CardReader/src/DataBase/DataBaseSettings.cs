using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CardReader.DataBase
{
  /// <summary>
  /// easy clone object to connection settings
  /// </summary>
  public class DataBaseSettings
  {

    protected bool _Encrypt;

    protected string _DBType;

    protected string _DB;

    protected string _User;

    protected string _PWD;

    protected string _LoaderID;

    protected string _Host;

    protected bool ConvertHost = false;


    public DataBaseSettings()
    { 
      
    }

    /// <summary>
    /// Encrypt and ConvertHost are not copied, so a clone returns the raw host.
    /// </summary>
    public DataBaseSettings Clone()
    {
      DataBaseSettings retvalue = new DataBaseSettings();
      retvalue._Host = _Host;
      retvalue._DB = _DB;
      retvalue._DBType = _DBType;
      retvalue._LoaderID = _LoaderID;
      retvalue._PWD = _PWD;
      retvalue._User = _User;

      return retvalue;
    }


    /// <summary>
    /// use this constructor to translate (local)/127.0.0.1 to localip
    /// </summary>
    public DataBaseSettings(bool convertHost)
    {
      ConvertHost = convertHost;

    }

    #region properties

    public bool Encrypt
    {
      get { return _Encrypt; }
      set { _Encrypt = value; }
    }

    public string DBType
    {
      get { return _DBType; }
      set { _DBType = value; }
    }

    public string DB
    {
      get { return _DB; }
      set { _DB = value; }
    }

    public string User
    {
      get { return _User; }
      set { _User = value; }
    }

    public string PWD
    {
      get { return _PWD; }
      set { _PWD = value; }
    }

    public string LoaderID
    {
      get { return _LoaderID; }
      set { _LoaderID = value; }
    }

    public string Host
    {
      // With ConvertHost set, every read resolves DNS again.
      get { return ConvertHost?ConvertHost_IP_Local(_Host):_Host; }
      set { _Host = value; }
    }


    /// <summary>
    /// try convert a (local) entry in the cards database conntionstring to lokal ip-adress
    /// </summary>
    protected string ConvertHost_IP_Local(string Host_IP)
    {

      string ret = String.Empty;

      if (!Host_IP.ToLower().Contains("(local)") && !Host_IP.ToLower().Contains("127.0.0.1"))
      { 
        return Host_IP;
      
      }

      //Get host name and the first IPv4 address
      string localIP = String.Empty;

      IPHostEntry h = Dns.GetHostEntry(Dns.GetHostName());

      foreach(IPAddress a in h.AddressList)
      {

        if (a.AddressFamily==AddressFamily.InterNetwork)
        {
          localIP = a.ToString();
          break;
        }
      }

      
        // Keeps a named instance and the port after a comma. For example, "(local)\SQLEXPRESS,1433"
        // becomes "<first IPv4>\SQLEXPRESS,1433". If no IPv4 address is found, the host is empty.
        string[] splitted = Host_IP.Split(new char[]{','});
        string instance = splitted[0].IndexOf('\\') < 0 ? String.Empty : splitted[0].Substring(splitted[0].IndexOf('\\'));

        if (splitted.Length > 1)
        {
          ret = localIP + instance + "," + splitted[1];


        }

        else
        {
          ret = localIP + instance;
        }



      return ret;
    }




    #endregion


    public override string ToString()
    {

      return "host:" + this._Host + " user:" + this._User + "db:" + this.DB + " ";

    }





  }
}
