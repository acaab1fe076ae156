/*
 * Checks whether a main group and sub group pair is valid by querying the vmgHGUG view. It returns
 * the first matching row, or null when the query fails or matches nothing.
 */
using System.Collections.Generic;
using System.Linq;
using CardReader.DataBase;
using CardReader.Device;
using CardReader.Logging;

namespace CardReader.Card
{
  public  class CardDao_GroupAccess:CardDao_Cards2
    {

    /// <summary>
    /// Parameter[0] is the main group and Parameter[1] the sub group, so an array with fewer than
    /// two elements throws. Any third element switches the query; its value is never read.
    /// </summary>
    public override DBRecordSet GetValidSet(object[] Parameter)
    {
        
        bool cashoutAccepted = false;
        List<DB_Parameter> ldb = new List<DB_Parameter>();
        DB_Parameter p1 = new DB_Parameter()
        {
            Name = "@Hauptgruppe",
            ParameterWert = Parameter[0]
        };
        ldb.Add(p1);
        DB_Parameter p2 = new DB_Parameter()
        {
            Name = "@Untergruppe",
            ParameterWert = Parameter[1]
        };
        ldb.Add(p2);
        cashoutAccepted = (Parameter.Length > 2);
        string statement = string.Empty;
        // With the extra element, the row is returned whatever its cash setting, along with
        // keycardeinzug and cashallowed. Without it, only pairs with CashAllowed = -1 match, and
        // the row carries keycardeinzug and ID.
        if (cashoutAccepted)
        {
            statement = "SELECT isnull(keycardeinzug,0) as keycardeinzug,isnull(cashallowed,0) as cashallowed from vmgHGUG WHERE HG_Nr = @Hauptgruppe and UG_Nr = @Untergruppe";
        }
        else
        {
            statement = "SELECT isnull(keycardeinzug,0) as keycardeinzug,ID from vmgHGUG WHERE HG_Nr = @Hauptgruppe and UG_Nr = @Untergruppe and CashAllowed = -1";
        }
        if (!_DataBaseConnection.SendSelectStatement(statement, ldb, null))
        {
            Logger_Reader.WriteEntry("GetValidSet", "statementError:", DebugLevel.Debug, "");
            return null;
        }
        else
        {
            if (_DataBaseConnection.ResultSet.Count > 0)
                return _DataBaseConnection.ResultSet[0];
            else
                return null;//not allowed in current situation
        }
    }
 }
}
