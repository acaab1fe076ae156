// Example of the timetrack library: makes its tables, adds a timetrack and reads it back, and
// stores a schedule given in the scheduling service's JSON shape with its in and out timestamps.
// Usage: TimetrackExample [connection string]; without one it starts the SQL Server stand-in on a
// free loopback port with a temporary data folder.
using BrameTia.SQL;
using Newtonsoft.Json;
using SqlServerStandIn;
using System;
using System.Data.SqlClient;
using System.IO;
using TimetrackComponent;
using TimetrackComponent.HotSchedules;

namespace TimetrackExample
{
    public static class Program
    {
        /// <summary>
        /// Worked example: in at 6 May 2024 22:30 and out at 7 May 06:15 gives 7 h 45 min, which is
        /// the 465 regMinutes. The out date is the next day because the shift crosses midnight.
        /// </summary>
        private const string Schedule = @"{""scheduleId"":4711,""empHSId"":70,""empPosId"":7,""jobHsId"":3,""jobPosId"":2,
            ""inDate"":{""day"":6,""month"":5,""year"":2024},""inTime"":{""militaryTime"":true,""hours"":22,""minutes"":30,""seconds"":0},
            ""outDate"":{""day"":7,""month"":5,""year"":2024},""outTime"":{""militaryTime"":true,""hours"":6,""minutes"":15,""seconds"":0},
            ""regMinutes"":465,""ovtMinutes"":0,""ovtRate"":1.5,""payRate"":13.2,""specialPay"":0,
            ""weekStart"":{""day"":6,""month"":5,""year"":2024},""weekEnd"":{""day"":12,""month"":5,""year"":2024}}";

        public static int Main(string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), "timetrack-example-" + Guid.NewGuid().ToString("N"));
            TdsServer server = null;
            string connectionstring;
            if (args.Length > 0)
            {
                connectionstring = args[0];
            }
            else
            {
                server = new TdsServer(folder, 0);
                server.Start();
                // Encrypt=false keeps the client from asking for TLS.
                connectionstring = $"Data Source=127.0.0.1,{server.Port};Initial Catalog=timetrack;User ID=sa;Password=x;Encrypt=false";
            }
            try
            {
                SQLDatabase db = new SQLDatabase();
                db.LogMessage += Console.WriteLine;
                if (!db.InitiateSQLDatabase(connectionstring))
                {
                    return 1;
                }
                // The tables have to exist before Store selects from and inserts into them.
                db.CheckDBTable(new TimetracksTable());
                db.CheckDBTable(new TrackhistoryTable());
                db.CheckDBTable(new HotSchedulesSchedulesTable());

                TimetracksTable track = new TimetracksTable { EmployeeId = 7, EmployeeName = "Anna", EmployeeAccount = "anna", StaffId = "S7", TerminalId = 3, CostcenterId = 2, CostcenterName = "Bar", DongleSerial = "D1", GastronomicDate = new DateTime(2024, 5, 6), Action = 1, OriginId = 4, OriginName = "POS", AuthorizationLevelId = 5, AuthorizationLevelName = "Chef" };
                // Store writes through SqlDataAdapter.Update, which inserts only rows in the Added
                // state. The values must therefore sit in such a row first.
                track.AddRecord();
                TimetracksTable tracks = Store(db, track);
                tracks.FillTable(tracks.Rows[tracks.Rows.Count - 1]);
                Console.WriteLine("Timetrack " + tracks.GetSnapshot());

                HotSchedulesSchedule schedule = JsonConvert.DeserializeObject<HotSchedulesSchedule>(Schedule);
                HotSchedulesSchedulesTable scheduleRow = new HotSchedulesSchedulesTable { ScheduleId = schedule.scheduleId, POSEmployeeId = schedule.empPosId, HSEmployeeId = schedule.empHSId, InTimestamp = schedule.GetInDate(), OutTimestamp = schedule.GetOutDate(), ScheduleData = schedule.GetJsonString() };
                scheduleRow.AddRecord();
                HotSchedulesSchedulesTable schedules = Store(db, scheduleRow);
                schedules.FillTable(schedules.Rows[schedules.Rows.Count - 1]);
                Console.WriteLine($"Schedule {schedules.ScheduleId} of employee {schedules.POSEmployeeId}: in {schedules.InTimestamp:yyyy-MM-dd HH:mm}, out {schedules.OutTimestamp:yyyy-MM-dd HH:mm}, {schedules.GetSchedule().regMinutes} minutes");
                db.CloseConnection();
                return 0;
            }
            finally
            {
                if (server != null)
                {
                    SqlConnection.ClearAllPools();
                    server.Dispose();
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>Writes the new rows of the table and reads the whole table back.</summary>
        private static T Store<T>(SQLDatabase db, T table) where T : SQLTable, new()
        {
            // SqlCommandBuilder derives the INSERT from this SELECT, so the SELECT must cover the
            // table's columns. The builder only has to exist while Update runs, which is why it
            // has no name.
            using (SqlDataAdapter adapter = db.BuildAdapter("SELECT * FROM " + table.TableName))
            using (new SqlCommandBuilder(adapter))
            {
                // Update inserts the Added rows and then marks them unchanged.
                adapter.Update(table);
                // The rows are read into a fresh table so that they are the database's values, not
                // the ones just sent.
                T back = new T();
                adapter.Fill(back);
                return back;
            }
        }
    }
}
