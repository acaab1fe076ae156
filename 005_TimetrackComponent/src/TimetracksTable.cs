/*
 * Maps one time-tracking record onto the "timetracks" SQL table: employee, terminal, cost center,
 * action, business date, origin, authorization level and a changed flag. The constructor registers
 * the in-memory columns and the matching SQL definition, both keyed by the same column names. The
 * properties act as the current record: FillTable loads them from a row, AddRecord appends a new
 * row built from them, and GetSnapshot renders them as a compact JSON string. AddColumns brings an
 * older table up to this schema by adding three later columns.
 */
using BrameTia.SQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;

namespace TimetrackComponent
{
    public class TimetracksTable : SQLTable
    {
        public long Id  { get; set; }
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeeAccount { get; set; }
        public string StaffId { get; set; }
        public int TerminalId { get; set; }
        public int CostcenterId { get; set; }
        public string CostcenterName { get; set; }
        public string DongleSerial { get; set; }
        public DateTime GastronomicDate { get; set; }
        public DateTime Timestamp { get; set; }
        public int Action { get; set; }
        public int OriginId { get; set; }
        public string OriginName { get; set; }


        public bool Changed { get; set; }
        public int AuthorizationLevelId { get; set; }
        public string AuthorizationLevelName { get; set; }

        public TimetracksTable() : base("timetracks")
        {
            Columns.Add("Id", typeof(long));
            Columns.Add("EmployeeId", typeof(int));
            Columns.Add("EmployeeName", typeof(string));
            Columns.Add("EmployeeAccount", typeof(string));
            Columns.Add("StaffId", typeof(string));
            Columns.Add("TerminalId", typeof(int));
            Columns.Add("CostcenterId", typeof(int));
            Columns.Add("CostcenterName", typeof(string));
            Columns.Add("DongleSerial", typeof(string));
            Columns.Add("GastronomicDate", typeof(DateTime));
            Columns.Add("Action", typeof(int));
            Columns.Add("Timestamp", typeof(DateTime));
            Columns.Add("OriginId", typeof(int));
            Columns.Add("OriginName", typeof(string));
            Columns.Add("Changed", typeof(bool));
            Columns.Add("AuthorizationLevelId", typeof(int));
            Columns.Add("AuthorizationLevelName", typeof(string));

            // The column order here differs from the order of Columns.Add, with Changed coming
            // last. This does no harm because rows are read and written by column name. The
            // DEFAULT ((0)) on Changed fills that column when an insert leaves it out.
            TableDefinition = $"({string.Format("[{0}] BIGINT NOT NULL PRIMARY KEY IDENTITY (1,1),", "Id")}" +
               string.Format("[{0}] INT NOT NULL,", "EmployeeId") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL, ", "EmployeeName") +
               string.Format("[{0}] NVARCHAR(50) NOT NULL,", "EmployeeAccount") +
               string.Format("[{0}] NVARCHAR(50) NOT NULL,", "StaffId") +
               string.Format("[{0}] INT NOT NULL,", "TerminalId") +
               string.Format("[{0}] INT NOT NULL,", "CostcenterId") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL, ", "CostcenterName") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL, ", "DongleSerial") +
               string.Format("[{0}] DATETIME2 NOT NULL,", "GastronomicDate") +
               string.Format("[{0}] INT NOT NULL,", "Action") +
               string.Format("[{0}] DATETIME2 NOT NULL,", "Timestamp") +
               string.Format("[{0}] INT NOT NULL, ", "OriginId") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL, ", "OriginName") +
               string.Format("[{0}] INT NOT NULL, ", "AuthorizationLevelId") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL, ", "AuthorizationLevelName") +
               string.Format("[{0}] BIT NOT NULL DEFAULT ((0))", "Changed") +
               " )";

            SetPrimaryKey(string.Format("{0}", "Id"));
            SetAutoIncrement(string.Format("{0}", "Id"));
        }

        /// <summary>
        /// Keys are the lowercased property names, such as "employeeid". Every string property must
        /// be non-null, because calling ToString on a null string throws NullReferenceException.
        /// TerminalId, AuthorizationLevelId and Changed go out as strings, with Changed written as
        /// "True" or "False". The other ints and the dates stay typed JSON values, so readers of
        /// the snapshot must accept both forms.
        /// </summary>
        public string GetSnapshot()
        {
            JObject jObj = new JObject();
            jObj.Add("Id".ToLower(), Id);
            jObj.Add("EmployeeId".ToLower(), EmployeeId);
            jObj.Add("EmployeeName".ToLower(), EmployeeName.ToString());
            jObj.Add("EmployeeAccount".ToLower(), EmployeeAccount.ToString());
            jObj.Add("StaffId".ToLower(), StaffId.ToString());
            jObj.Add("TerminalId".ToLower(), TerminalId.ToString());
            jObj.Add("CostcenterId".ToLower(), CostcenterId);
            jObj.Add("CostcenterName".ToLower(), CostcenterName.ToString());
            jObj.Add("DongleSerial".ToLower(), DongleSerial.ToString());
            jObj.Add("GastronomicDate".ToLower(), GastronomicDate);
            jObj.Add("Action".ToLower(), Action);
            jObj.Add("Timestamp".ToLower(), Timestamp);
            jObj.Add("OriginId".ToLower(), OriginId);
            jObj.Add("OriginName".ToLower(), OriginName.ToString());
            jObj.Add("AuthorizationLevelId".ToLower(), AuthorizationLevelId.ToString());
            jObj.Add("AuthorizationLevelName".ToLower(), AuthorizationLevelName.ToString());
            jObj.Add("Changed".ToLower(), Changed.ToString());
            // Formatting.None yields a single line without indentation or line breaks.
            return jObj.ToString(Formatting.None);
        }

        /// <summary>
        /// Each cast must match the stored type exactly: BIGINT to long, INT to int and BIT to
        /// bool. A DBNull value throws InvalidCastException.
        /// </summary>
        public void FillTable(DataRow row)
        {
            Id = (long)row["Id"];
            EmployeeId = (int)row["EmployeeId"];
            EmployeeName = (string)row["EmployeeName"];
            EmployeeAccount = (string)row["EmployeeAccount"];
            StaffId = (string)row["StaffId"];
            TerminalId = (int)row["TerminalId"];
            CostcenterId = (int)row["CostcenterId"];
            CostcenterName = (string)row["CostcenterName"];
            DongleSerial = (string)row["DongleSerial"];
            GastronomicDate = (DateTime)row["GastronomicDate"];
            Action = (int)row["Action"];
            Timestamp = (DateTime)row["Timestamp"];
            OriginId = (int)row["OriginId"];
            OriginName = (string)row["OriginName"];
            AuthorizationLevelId = (int)row["AuthorizationLevelId"];
            AuthorizationLevelName = (string)row["AuthorizationLevelName"];
            Changed = (bool)row["Changed"];
        }

        /// <summary>
        /// Id is not written, so the auto-increment assigns it when the row is stored.
        /// </summary>
        public void AddRecord()
        {
            DataRow row = NewRow();
            row["EmployeeId"] = EmployeeId;
            row["EmployeeName"] = EmployeeName;
            row["EmployeeAccount"] = EmployeeAccount;
            row["StaffId"] = StaffId;
            row["TerminalId"] = TerminalId;
            row["CostcenterId"] = CostcenterId;
            row["CostcenterName"] = CostcenterName;
            row["DongleSerial"] = DongleSerial;
            row["GastronomicDate"] = GastronomicDate;
            row["Action"] = Action;
            // The Timestamp property is ignored here. Each new row gets the current local time,
            // taken from the UTC clock and converted to the local zone, so Timestamp only reflects
            // a value read back through FillTable.
            row["Timestamp"] = DateTime.UtcNow.ToLocalTime();
            row["OriginId"] = OriginId;
            row["OriginName"] = OriginName;
            row["AuthorizationLevelId"] = AuthorizationLevelId;
            row["AuthorizationLevelName"] = AuthorizationLevelName;
            row["Changed"] = Changed;
            Rows.Add(row);
        }

        /// <summary>
        /// Runs the base step first, then adds Changed, AuthorizationLevelId and
        /// AuthorizationLevelName. Each column carries a DEFAULT because SQL Server refuses to add
        /// a NOT NULL column without one to a table that already holds rows. Existing rows get 0, 0
        /// and 'Unknown'.
        /// </summary>
        public override void AddColumns(SqlConnection dbconnection)
        {
            base.AddColumns(dbconnection);
            AddColumn(string.Format("{0} {1} bit NOT NULL DEFAULT 0", CreateColumnCommand, "Changed"));
            AddColumn(string.Format("{0} {1} int NOT NULL DEFAULT 0", CreateColumnCommand, "AuthorizationLevelId"));
            AddColumn(string.Format("{0} {1} NVARCHAR(MAX) NOT NULL DEFAULT 'Unknown'", CreateColumnCommand, "AuthorizationLevelName"));
        }
    }
}
