/*
 * Describes a schedule entry as JSON-mapped types and stores it in the "hsschedules" SQL table.
 * HotSchedulesDate and HotSchedulesTime hold the date and clock parts as separate integers, and
 * HotSchedulesSchedule joins each pair into a full DateTime through GetInDate and GetOutDate.
 * HotSchedulesSchedulesTable keeps the schedule id, the employee ids and the in and out timestamps
 * as typed columns. It keeps the whole entry as JSON text in ScheduleData, which GetSchedule turns
 * back into a HotSchedulesSchedule. Rows enter through AddRecord and are read back into the
 * properties through FillTable.
 */
using BrameTia.Json;
using Newtonsoft.Json;
using System;
using System.Data;

namespace TimetrackComponent.HotSchedules
{
    public class HotSchedulesDate
    {
        /// <summary>
        /// This is the only constructor, so the type is always built from a DateTime. The date
        /// parts are copied and the time of day is dropped.
        /// </summary>
        public HotSchedulesDate(DateTime timestamp)
        {
            SetDate(timestamp);
        }

        public int day { get; set; }
        public int month { get; set; }
        public int year { get; set; }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when the parts do not form a real date, such as month
        /// 0 or day 31 in a 30-day month. The result is at midnight.
        /// </summary>
        public DateTime GetDate()
        {
            return new DateTime(year, month, day);
        }

        public void SetDate(DateTime datetime)
        {
            day = datetime.Day;
            month = datetime.Month;
            year = datetime.Year;
        }
    }

    public class HotSchedulesTime
    {
        public bool militaryTime { get; set; } = true;
        public int hours { get; set; }
        public int seconds { get; set; }
        public int minutes { get; set; }
        /// <summary>
        /// TimeSpan does not cap hours at 23. Hours 25, minutes 0 and seconds 0 give one day and
        /// one hour, which GetInDate and GetOutDate carry into the next day.
        /// </summary>
        public TimeSpan GetTime()
        {
            return new TimeSpan(hours, minutes, seconds);
        }
    }

    public class HotSchedulesSchedule : JsonDocument
    {
        public HotSchedulesDate inDate { get; set; }
        public HotSchedulesTime inTime { get; set; }
        public HotSchedulesDate outDate { get; set; }
        public HotSchedulesTime outTime { get; set; }
        public int jobHsId { get; set; }
        public int empHSId { get; set; }
        public int empPosId { get; set; }
        public int jobPosId { get; set; }
        public int regMinutes { get; set; }
        public int scheduleId { get; set; }
        public int ovtMinutes { get; set; }
        public double ovtRate { get; set; }
        public double payRate { get; set; }
        public double specialPay { get; set; }
        public HotSchedulesDate weekStart { get; set; }
        public HotSchedulesDate weekEnd { get; set; }

        /// <summary>
        /// Needs both inDate and inTime to be set. With hours 9 and minutes 30, the result is
        /// inDate at 09:30:00.
        /// </summary>
        public DateTime GetInDate()
        {
            return inDate.GetDate().Add(inTime.GetTime());
        }

        public DateTime GetOutDate()
        {
            return outDate.GetDate().Add(outTime.GetTime());
        }
    }
    public class HotSchedulesSchedulesTable : BrameTia.SQL.SQLTable
    {
        public long Id { get; set; }
        public long ScheduleId { get; set; }
        public long POSEmployeeId { get; set; }
        public long HSEmployeeId { get; set; }
        public DateTime InTimestamp { get; set; }
        public DateTime OutTimestamp { get; set; }
        public string ScheduleData { get; set; }

        /// <summary>
        /// ScheduleData must hold the JSON form of a HotSchedulesSchedule. Under the default
        /// Newtonsoft settings, JSON fields that match no property are ignored.
        /// </summary>
        public HotSchedulesSchedule GetSchedule()
        {
            return JsonConvert.DeserializeObject<HotSchedulesSchedule>(ScheduleData);
        }

        public HotSchedulesSchedulesTable() : base("hsschedules")
        {
            Columns.Add("Id", typeof(long));
            Columns.Add("ScheduleId", typeof(long));
            Columns.Add("POSEmployeeId", typeof(long));
            Columns.Add("HSEmployeeId", typeof(long));
            Columns.Add("InTimestamp", typeof(DateTime));
            Columns.Add("OutTimestamp", typeof(DateTime));
            Columns.Add("ScheduleData", typeof(string));

            // Builds the column list as one SQL string; the first part reads "[Id] BIGINT NOT NULL
            // PRIMARY KEY IDENTITY (1,1),". Only the last column has no trailing comma before the
            // closing parenthesis.
            TableDefinition = $"({string.Format("[{0}] BIGINT NOT NULL PRIMARY KEY IDENTITY (1,1),", "Id")}" +
               string.Format("[{0}] BIGINT NOT NULL,", "ScheduleId") +
               string.Format("[{0}] BIGINT NOT NULL,", "POSEmployeeId") +
               string.Format("[{0}] BIGINT NOT NULL,", "HSEmployeeId") +
               string.Format("[{0}] DATETIME2 NOT NULL,", "InTimestamp") +
               string.Format("[{0}] DATETIME2 NOT NULL,", "OutTimestamp") +
               string.Format("[{0}] NVARCHAR(MAX) NOT NULL", "ScheduleData") +
               " )";

            SetPrimaryKey("Id");
            SetAutoIncrement("Id");
        }
        /// <summary>
        /// Each cast needs the exact stored type. A DBNull, or an INT column where BIGINT is
        /// expected, throws InvalidCastException.
        /// </summary>
        public void FillTable(DataRow row)
        {
            Id = (long)row["Id"];
            ScheduleId = (long)row["ScheduleId"];
            POSEmployeeId = (long)row["POSEmployeeId"];
            HSEmployeeId = (long)row["HSEmployeeId"];
            InTimestamp = (DateTime)row["InTimestamp"];
            OutTimestamp = (DateTime)row["OutTimestamp"];
            ScheduleData = (string)row["ScheduleData"];
        }

        /// <summary>
        /// Id is left unset so that the auto-increment set in the constructor through
        /// SetAutoIncrement supplies it.
        /// </summary>
        public void AddRecord()
        {
            DataRow row = NewRow();
            row["ScheduleId"] = ScheduleId;
            row["POSEmployeeId"] = POSEmployeeId;
            row["HSEmployeeId"] = HSEmployeeId;
            row["InTimestamp"] = InTimestamp;
            row["OutTimestamp"] = OutTimestamp;
            row["ScheduleData"] = ScheduleData;
            Rows.Add(row);
        }
    }
}
