using System;
using System.Collections.Generic;
using System.IO;
using CardReader.Application;
using CardReader.DataBase;
using CardReader.Settings;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// The library's database connections: SQL Server (on the stand-in) and SQLite files.
    /// </summary>
    public class DatabaseConnectionTests
    {
        [Fact]
        public void SqlServerConnectionHandsBackOutputParametersAndStaysOpenThroughAConnectionTest()
        {
            WorkDir.Enter("secure/application.ini");
            using (LoaderDatabase db = new LoaderDatabase())
            {
                db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('1001', 15)");
                db.Execute("CREATE PROCEDURE spKartenAnzahl @Nummer2 NVARCHAR(50), @Anzahl INT OUTPUT AS SET @Anzahl = (SELECT count(*) FROM vmgKarte); SELECT Saldo FROM vmgKarte WHERE Nummer2 = @Nummer2");
                DataBaseConnectionMSSQL connection = new DataBaseConnectionMSSQL(Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(DataBaseSettingCollection.AvailableConnections.Local));

                // The output parameter starts at 0; the call writes the result back into
                // ParameterWert.
                List<DB_Parameter> saldo = new List<DB_Parameter> { new DB_Parameter { Name = "@Saldo", ParameterWert = 0 } };
                Assert.True(connection.SendUpdate("SET @Saldo = (SELECT Saldo FROM vmgKarte WHERE Nummer2 = '1001')", null, saldo));
                Assert.Equal(15, Convert.ToInt32(saldo[0].ParameterWert));
                List<DB_Parameter> anzahl = new List<DB_Parameter> { new DB_Parameter { Name = "@Anzahl", ParameterWert = 0 } };
                Assert.True(connection.SendSelectStatement("spKartenAnzahl", new List<DB_Parameter> { new DB_Parameter { Name = "@Nummer2", ParameterWert = "1001" } }, anzahl));
                // The procedure gives both a result row and an output value. Saldo comes back as
                // the text "15.00", and the count is one card.
                Assert.Equal(("15.00", 1), (connection.ResultSet[0].GetValue("Saldo"), Convert.ToInt32(anzahl[0].ParameterWert)));

                // a connection test while the connection is open leaves it open for the next command
                Assert.True(connection.Connect());
                Assert.True(connection.TestConnection());
                Assert.True(connection.SendSelectStatement("select Nummer2 from vmgKarte"));
                connection.Disconnect();
            }
        }

        [Fact]
        public void SqliteConnectionRunsEveryQueryAsTextAndStaysOpenThroughAConnectionTest()
        {
            WorkDir.Enter();
            using (DatabaseConnectionSQLLite connection = new DatabaseConnectionSQLLite(new DataBaseSettings { DBType = "sqlite", DB = Path.GetFullPath("karten.db"), PWD = "" }))
            {
                // A statement starting with WITH instead of SELECT must still run as a query.
                Assert.True(connection.SendSelectStatement("WITH t AS (SELECT 7 AS n) SELECT n FROM t"));
                // Values come back as text, so 7 becomes "7".
                Assert.Equal("7", connection.ResultSet[0].GetValue("n"));

                Assert.True(connection.Connect());
                Assert.True(connection.TestConnection());
                Assert.True(connection.SendSelectStatement("SELECT 1 AS n"));
                connection.Disconnect();
            }
        }

        [Fact]
        public void ALocalHostConvertedToItsAddressKeepsItsNamedInstance()
        {
            // "(local)" is replaced by an address. The instance name and port after it are kept.
            string host = new DataBaseSettings(true) { Host = @"(local)\SQLEXPRESS,1433" }.Host;
            Assert.DoesNotContain("(local)", host);
            Assert.EndsWith(@"\SQLEXPRESS,1433", host);
        }
    }
}
