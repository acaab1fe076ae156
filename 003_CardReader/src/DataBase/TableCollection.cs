/*
 * Describes database tables as a name plus column definitions and turns each one into a CREATE
 * TABLE IF NOT EXISTS statement. DeviceTables fills the public tables list with a single Devices
 * table.
 */
using System.Collections.Generic;

namespace CardReader.DataBase
{
    public class DataTableCollection
    {
        protected List<DataTableBase> _tables;
        public List<DataTableBase> tables;
    }

    public class DataTableBase
    {
        protected string _TableName;
        public string TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
        
        protected Dictionary<string, string> _Collumns;
        public Dictionary<string, string> Collumns
        {
            get { return _Collumns; }
            set { _Collumns = value; }
        }

        /// <summary>
        /// Joins the entries as name and type pairs separated by commas, for example id INTEGER and
        /// name TEXT give id INTEGER,name TEXT. The trailing comma is then cut off, and empty stays
        /// empty.
        /// </summary>
        protected string GetCollumListWithProperties()
        {
            string rvalue = string.Empty;

            if (_Collumns == null)
            {
                return string.Empty;
            }
            foreach (KeyValuePair<string, string> kvp in _Collumns)
            {
                rvalue += kvp.Key + " " + kvp.Value + ",";
            }
            if (rvalue.Length > 0)
            {
                rvalue = rvalue.Substring(0, rvalue.Length - 1);
            }
            return rvalue;
        }

        public struct SQLCommandsTable
        {
            public const string CREATE = "CREATE TABLE";
            public const string CREATEIFEXIST = "CREATE TABLE IF NOT EXISTS";
            public const string CHANGE = "ALTER TABLE";
            public const string DELETE = "TRUNCATE";
            public const string DESTROY = "DROP TABLE";

        }

        /// <summary>
        /// Returns empty when the name is null or there are no columns; otherwise the table Devices
        /// with the columns above yields CREATE TABLE IF NOT EXISTS Devices (id INTEGER,name TEXT);
        /// </summary>
        public string GetTableStatementCRIFEX()
        {
            if (_TableName == null)
            {
                return string.Empty;
            }
            string collums = GetCollumListWithProperties();
            if (collums == string.Empty)
            {
                return string.Empty;
            }
            string rvalue = SQLCommandsTable.CREATEIFEXIST + " " + _TableName + " (" + collums + ");";
            return rvalue;

        }
    }

    public class DeviceTables : DataTableCollection
    {
        public DeviceTables()
        {
            tables = new List<DataTableBase>();
            DataTableBase deviceTable = new DataTableBase();
            deviceTable.TableName = "Devices";
            Dictionary<string, string> columns = new Dictionary<string, string>();
            // The definitions are copied verbatim into the generated statement, so they must be
            // valid syntax for the database that runs it.
            columns.Add("device_id", "INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT");
            columns.Add("device_name", "VARCHAR(100)");
            columns.Add("device_category", "integer");
            columns.Add("device_type", "VARCHAR(10)");
            columns.Add("device_detail", "varchar(20)");
            columns.Add("created", "datetime");
            columns.Add("changed", "datetime");
            deviceTable.Collumns = columns;
            tables.Add(deviceTable);
        }
    }
}
