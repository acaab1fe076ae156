/*
 * Stores history entries in the "timetrackhistory" SQL table. Each entry ties a track id and an
 * employee id to an origin name, a time and snapshot text. The constructor declares the in-memory
 * columns and the SQL definition under the same names. FillTable loads a row into the properties,
 * and AddRecord appends the properties as a new row.
 */
using BrameTia.SQL;
using System;
using System.Data;
using System.Data.SqlClient;

namespace TimetrackComponent
{
    public class TrackhistoryTable : SQLTable
    {
        public long Id { get; set; }
        public long TrackId { get; set; }
        public int EmployeeId { get; set; }
        public string OriginName { get; set; }
        public DateTime Timestamp { get; set; } 
        public string Snapshot { get; set; }
        public TrackhistoryTable() : base("timetrackhistory")
        {
            Columns.Add("Id", typeof(long));
            Columns.Add("TrackId", typeof(long));
            Columns.Add("EmployeeId", typeof(int));
            Columns.Add("OriginName", typeof(string));
            Columns.Add("Timestamp", typeof(DateTime));
            Columns.Add("Snapshot", typeof(string));

            TableDefinition = $"({string.Format("[{0}] BIGINT NOT NULL PRIMARY KEY IDENTITY (1,1),", "Id")}" +
                    string.Format("[{0}] BIGINT NOT NULL,", "TrackId") +
                    string.Format("[{0}] INT NOT NULL,", "EmployeeId") +
                    string.Format("[{0}] NVARCHAR(MAX) NOT NULL,", "OriginName") +
                    string.Format("[{0}] DATETIME2 NOT NULL,", "Timestamp") +
                    string.Format("[{0}] NVARCHAR(MAX) NOT NULL", "Snapshot") +
                    " )";

            SetPrimaryKey("Id");
            SetAutoIncrement("Id");
        }
        /// <summary>
        /// The casts need exact types, BIGINT to long and INT to int. A DBNull value throws
        /// InvalidCastException.
        /// </summary>
        public void FillTable(DataRow row)
        {
            Id = (long)row["Id"];
            TrackId = (long)row["TrackId"];
            EmployeeId = (int)row["EmployeeId"];
            OriginName = (string)row["OriginName"];
            Timestamp = (DateTime)row["Timestamp"];
            Snapshot = (string)row["Snapshot"];
        }

        public void AddRecord()
        {
            DataRow row = NewRow();
            row["TrackId"] = TrackId;
            row["EmployeeId"] = EmployeeId;
            row["OriginName"] = OriginName;
            // The Timestamp property is not used; the row is stamped with the current local time.
            // Id is not written and is left to the auto-increment set in the constructor.
            row["Timestamp"] = DateTime.UtcNow.ToLocalTime();
            row["Snapshot"] = Snapshot;
            Rows.Add(row);
        }
    }
}
