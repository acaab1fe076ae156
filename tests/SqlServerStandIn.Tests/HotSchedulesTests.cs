using BrameTia.SQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using TimetrackComponent.HotSchedules;
using Xunit;

namespace SqlServerStandIn.Tests
{
    public class HotSchedulesTests : IClassFixture<StandIn>
    {
        private readonly StandIn Sql;

        public HotSchedulesTests(StandIn sql)
        {
            Sql = sql;
        }

        /// <summary>
        /// A night shift in the scheduling service's JSON shape: in and out are its dates plus
        /// times; the row keeps them and the JSON, which reads back as the same schedule.
        /// </summary>
        [Fact]
        public void ScheduleJsonGivesInAndOutTimestampsAndIsStoredWithThem()
        {
            // The shift starts at 22:30:05 and ends at 06:15 on the following day, so out lies
            // after in only if outDate is used.
            string json = @"{""scheduleId"":4711,""empHSId"":70,""empPosId"":7,""jobHsId"":3,""jobPosId"":2,""regMinutes"":465,""ovtMinutes"":0,""ovtRate"":1.5,""payRate"":13.2,""specialPay"":0.5,
                ""inDate"":{""day"":6,""month"":5,""year"":2024},""inTime"":{""militaryTime"":true,""hours"":22,""minutes"":30,""seconds"":5},
                ""outDate"":{""day"":7,""month"":5,""year"":2024},""outTime"":{""militaryTime"":true,""hours"":6,""minutes"":15,""seconds"":0},
                ""weekStart"":{""day"":6,""month"":5,""year"":2024},""weekEnd"":{""day"":12,""month"":5,""year"":2024}}";
            HotSchedulesSchedule schedule = JsonConvert.DeserializeObject<HotSchedulesSchedule>(json);
            Assert.Equal(new DateTime(2024, 5, 6, 22, 30, 5), schedule.GetInDate());
            Assert.Equal(new DateTime(2024, 5, 7, 6, 15, 0), schedule.GetOutDate());
            // Every field survives the round trip, including the ones the timestamps do not use.
            Assert.True(JToken.DeepEquals(JObject.Parse(json), schedule.GetJsonObject()));

            SQLDatabase db = Sql.Open("schedules");
            db.CheckDBTable(new HotSchedulesSchedulesTable());
            HotSchedulesSchedulesTable row = new HotSchedulesSchedulesTable { ScheduleId = schedule.scheduleId, POSEmployeeId = schedule.empPosId, HSEmployeeId = schedule.empHSId, InTimestamp = schedule.GetInDate(), OutTimestamp = schedule.GetOutDate(), ScheduleData = schedule.GetJsonString() };
            // AddRecord only adds the row in memory; adapter.Update below writes it.
            row.AddRecord();
            HotSchedulesSchedulesTable back = new HotSchedulesSchedulesTable();
            // The filter reads the row back only if the stored out timestamp is still later than
            // the in timestamp.
            using (SqlDataAdapter adapter = db.BuildAdapter("SELECT * FROM hsschedules WHERE InTimestamp < OutTimestamp"))
            using (new SqlCommandBuilder(adapter))
            {
                adapter.Update(row);
                Assert.Equal(1, adapter.Fill(back));
            }
            back.FillTable(back.Rows[0]);
            Assert.Equal((4711L, 7L, 70L, schedule.GetInDate(), schedule.GetOutDate()), (back.ScheduleId, back.POSEmployeeId, back.HSEmployeeId, back.InTimestamp, back.OutTimestamp));
            // GetSchedule parses the stored JSON back into a schedule.
            Assert.Equal(schedule.GetJsonString(), back.GetSchedule().GetJsonString());
        }
    }
}
