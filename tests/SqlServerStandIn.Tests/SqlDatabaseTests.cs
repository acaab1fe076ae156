using BrameTia.SQL;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.Json;
using TimetrackComponent;
using TimetrackComponent.HotSchedules;
using Xunit;

namespace SqlServerStandIn.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with an empty data folder; the
    /// connection string comes from sqlserver.json.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
        public readonly TdsServer Server;
        private readonly string Template;

        public StandIn()
        {
            // Port 0 lets the system choose a free port; Server.Port gives the one taken.
            Server = new TdsServer(Folder, 0);
            Server.Start();
            using (JsonDocument settings = JsonDocument.Parse(File.ReadAllText("sqlserver.json")))
            {
                // The template takes the port as {0} and the database name as {1}.
                Template = settings.RootElement.GetProperty("ConnectionString").GetString();
            }
        }

        public string ConnectionString(string database)
        {
            return string.Format(Template, Server.Port, database);
        }

        /// <summary>SQLDatabase on the given database, created if needed, with its connection open.</summary>
        public SQLDatabase Open(string database, List<string> log = null)
        {
            SQLDatabase db = new SQLDatabase();
            if (log != null)
            {
                db.LogMessage += log.Add;
            }
            Assert.True(db.InitiateSQLDatabase(string.Format(Template, Server.Port, database)));
            return db;
        }

        public void Dispose()
        {
            // Pooled connections stay open after Close. Clearing them first means none is still
            // connected when the server stops and its folder is deleted.
            SqlConnection.ClearAllPools();
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class SqlDatabaseTests : IClassFixture<StandIn>
    {
        private readonly StandIn Sql;

        public SqlDatabaseTests(StandIn sql)
        {
            Sql = sql;
        }

        [Fact]
        public void InitiateAndCheckDBTableCreateDatabaseAndTablesOnce()
        {
            List<string> log = new List<string>();
            // The second pass finds the database and tables in place, so each "created" message
            // appears only once.
            for (int start = 0; start < 2; start++)
            {
                SQLDatabase db = Sql.Open("tables", log);
                db.CheckDBTable(new LocalStorage("efsta"));
                db.CheckDBTable(new TimetracksTable());
                db.CheckDBTable(new TrackhistoryTable());
                db.CheckDBTable(new HotSchedulesSchedulesTable());
                db.CloseConnection();
            }
            Assert.Equal(new[] { "Database tables created.", "Table efsta_localstorage created.", "Table timetracks created.", "Table timetrackhistory created.", "Table hsschedules created." },
                log.FindAll(m => m.EndsWith(" created.")));
        }

        /// <summary>EFSTA's flow: Configure checks the table and closes; each number then opens a pooled connection.</summary>
        [Fact]
        public void EfstaCounterCountsOneTwoThreeFromTheStoredRow()
        {
            SQLDatabase db = Sql.Open("efsta");
            db.CheckDBTable(new LocalStorage("efsta"));
            // The connection is closed before counting; the adapter opens and closes it for each
            // Fill and Update.
            db.CloseConnection();
            Assert.Equal(new[] { "1", "2", "3" }, new[] { NextTransactionNumber(db), NextTransactionNumber(db), NextTransactionNumber(db) });
        }

        /// <summary>The SqlDataAdapter/SqlCommandBuilder calls of EFSTAComponent's GetNextTransactionNumber.</summary>
        private static string NextTransactionNumber(SQLDatabase db)
        {
            LocalStorage id_record = new LocalStorage("efsta");
            string result;
            using (SqlDataAdapter id_adapter = db.BuildAdapter(String.Format("SELECT * FROM {0} WHERE Id={1}", id_record.TableName, 1)))
            using (SqlCommandBuilder builder = new SqlCommandBuilder(id_adapter))
            {
                // No stored row yet: store 2 as the next number and hand out 1.
                if (id_adapter.Fill(id_record) == 0)
                {
                    id_record.DataContent = new JObject { { "transactionno", 2 } }.ToString();
                    id_record.AddRecord();
                    result = "1";
                }
                else
                {
                    JObject doc = JObject.Parse((string)id_record.Rows[0]["Data"]);
                    result = doc["transactionno"].ToString();
                    // Returns the stored value and stores one more; Update writes the changed row
                    // back through the builder's UPDATE.
                    doc["transactionno"] = (long)doc["transactionno"] + 1;
                    id_record.Rows[0]["Data"] = doc.ToString();
                }
                id_adapter.Update(id_record);
            }
            return result;
        }

        [Fact]
        public void TimetrackTablesRoundTripThroughAddRecordAndFillTable()
        {
            SQLDatabase db = Sql.Open("timetrack");
            DateTime day = new DateTime(2024, 5, 6);
            TimetracksTable tracks = new TimetracksTable { EmployeeId = 7, EmployeeName = "Anna", EmployeeAccount = "anna", StaffId = "S7", TerminalId = 3, CostcenterId = 2, CostcenterName = "Bar", DongleSerial = "D1", GastronomicDate = day, Action = 1, OriginId = 4, OriginName = "POS", AuthorizationLevelId = 5, AuthorizationLevelName = "Chef", Changed = true };
            tracks.AddRecord();
            // Two identical rows go in; the second, read back, gets Id 2.
            tracks.AddRecord();
            TimetracksTable tracksBack = RoundTrip(db, tracks, 2);
            tracksBack.FillTable(tracksBack.Rows[1]);
            tracks.Id = 2;
            // The timestamp is not set by the test, so it is copied from the row read back and
            // only checked to lie within the last minute.
            tracks.Timestamp = tracksBack.Timestamp;
            Assert.Equal(tracks.GetSnapshot(), tracksBack.GetSnapshot());
            Assert.InRange(tracksBack.Timestamp, DateTime.Now.AddMinutes(-1), DateTime.Now);

            TrackhistoryTable history = new TrackhistoryTable { TrackId = 2, EmployeeId = 7, OriginName = "POS", Snapshot = tracks.GetSnapshot() };
            history.AddRecord();
            TrackhistoryTable historyBack = RoundTrip(db, history, 1);
            historyBack.FillTable(historyBack.Rows[0]);
            Assert.Equal((1L, 2L, 7, "POS", history.Snapshot), (historyBack.Id, historyBack.TrackId, historyBack.EmployeeId, historyBack.OriginName, historyBack.Snapshot));

            // more than 4000 characters go as nvarchar(max)
            HotSchedulesSchedulesTable schedules = new HotSchedulesSchedulesTable { ScheduleId = 11, POSEmployeeId = 7, HSEmployeeId = 70, InTimestamp = day.AddHours(8), OutTimestamp = day.AddHours(16.5), ScheduleData = new string('s', 5000) };
            schedules.AddRecord();
            HotSchedulesSchedulesTable schedulesBack = RoundTrip(db, schedules, 1);
            schedulesBack.FillTable(schedulesBack.Rows[0]);
            Assert.Equal((1L, 11L, 7L, 70L, schedules.InTimestamp, schedules.OutTimestamp, schedules.ScheduleData),
                (schedulesBack.Id, schedulesBack.ScheduleId, schedulesBack.POSEmployeeId, schedulesBack.HSEmployeeId, schedulesBack.InTimestamp, schedulesBack.OutTimestamp, schedulesBack.ScheduleData));
        }

        /// <summary>
        /// Creates the table if needed, checks that Update inserts the expected number of added
        /// rows, and reads them into a new instance.
        /// </summary>
        private static T RoundTrip<T>(SQLDatabase db, T table, int rows) where T : SQLTable, new()
        {
            db.CheckDBTable(table);
            using (SqlDataAdapter adapter = db.BuildAdapter("SELECT * FROM " + table.TableName))
            using (new SqlCommandBuilder(adapter))
            {
                Assert.Equal(rows, adapter.Update(table));
                T back = new T();
                Assert.Equal(rows, adapter.Fill(back));
                return back;
            }
        }

        [Fact]
        public void AddColumnsExtendsAnOlderTimetracksTable()
        {
            SQLDatabase db = Sql.Open("oldtimetrack");
            TimetracksTable tracks = new TimetracksTable { EmployeeName = "Bob", EmployeeAccount = "", StaffId = "", CostcenterName = "", DongleSerial = "", OriginName = "", AuthorizationLevelId = 9, AuthorizationLevelName = "Chef", Changed = true };
            // Builds the older schema by cutting three columns out of CreateCommand. The
            // replacements must match its text exactly; the next assert confirms the authorization
            // columns are gone.
            string older = tracks.CreateCommand.Replace("[AuthorizationLevelId] INT NOT NULL, ", "").Replace("[AuthorizationLevelName] NVARCHAR(MAX) NOT NULL, ", "").Replace(", [Changed] BIT NOT NULL DEFAULT ((0))", "");
            Assert.DoesNotContain("Authorization", older);
            db.BuildCommand(older).ExecuteNonQuery();
            tracks.AddRecord();
            using (SqlDataAdapter adapter = db.BuildAdapter("SELECT * FROM timetracks"))
            using (new SqlCommandBuilder(adapter))
            {
                // The row is stored before the columns exist, so it gets their defaults rather
                // than the 9, "Chef" and true set on the object.
                adapter.Update(tracks);
                tracks.AddColumns(db.Connection());
                // every start runs it again; the columns are there by then and adding them fails
                tracks.AddColumns(db.Connection());
                TimetracksTable back = new TimetracksTable();
                adapter.Fill(back);
                back.FillTable(back.Rows[0]);
                Assert.Equal(("Bob", false, 0, "Unknown"), (back.EmployeeName, back.Changed, back.AuthorizationLevelId, back.AuthorizationLevelName));
            }
        }

        [Fact]
        public void SqlErrorReachesTheCallerAsSqlException()
        {
            SQLDatabase db = Sql.Open("errors");
            SqlException ex = Assert.Throws<SqlException>(() => db.BuildCommand("SELECT * FROM missing").ExecuteScalar());
            // The server's error number reaches the caller unchanged in SqlException.Number.
            Assert.Equal(208, ex.Number);
        }
    }
}
