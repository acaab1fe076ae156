/*
 * In-memory table for one component's local storage records, named "<component>_localstorage",
 * with the SQL definition needed to create it.
 */
using System;

namespace BrameTia.SQL
{
    public class LocalStorage : SQLTable
    {
        public string DataContent { get; set; }

        public LocalStorage(string componentname) : base($"{componentname}_localstorage")
        {
            Columns.Add("Id", typeof(long));
            Columns.Add("Timestamp", typeof(DateTime));
            Columns.Add("Data", typeof(string));

            // The SQL IDENTITY(1,1) matches the DataTable auto-increment set below, so client-side
            // and server-side ids start at 1 and step by 1.
            TableDefinition = $"([Id] BIGINT NOT NULL PRIMARY KEY IDENTITY (1,1)," +
                $"[Timestamp] DATETIME2 NOT NULL," +
                $"[Data] NVARCHAR(MAX) NOT NULL )";
            SetPrimaryKey("Id");
            SetAutoIncrement("Id");

        }

        /// <summary>
        /// Stamps the row with local time and the current DataContent and only adds it to the
        /// in-memory rows.
        /// </summary>
        public void AddRecord()
        {
            var row = NewRow();
            row["Timestamp"] = DateTime.Now;
            row["Data"] = DataContent;
            Rows.Add(row);
        }
    }
}
