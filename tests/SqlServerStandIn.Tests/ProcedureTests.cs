using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.Json;
using Xunit;

namespace SqlServerStandIn.Tests
{
    /// <summary>
    /// Stored procedures and the sysobjects look-up, as SqlClient sends them: CREATE PROCEDURE as a
    /// batch, the call as an RPC with bound parameters.
    /// </summary>
    public class ProcedureTests : IClassFixture<StandIn>
    {
        private readonly StandIn Sql;

        public ProcedureTests(StandIn sql)
        {
            Sql = sql;
        }

        private SqlConnection Open(string database)
        {
            // Opening through SQLDatabase first creates the database if needed; the plain
            // SqlConnection then opens on it.
            Sql.Open(database).CloseConnection();
            SqlConnection connection = new SqlConnection(Sql.ConnectionString(database));
            connection.Open();
            return connection;
        }

        private static SqlCommand Procedure(SqlConnection connection, string name, params (string, object)[] args)
        {
            SqlCommand cmd = new SqlCommand(name, connection) { CommandType = CommandType.StoredProcedure };
            foreach ((string arg, object value) in args)
            {
                cmd.Parameters.AddWithValue(arg, value);
            }
            return cmd;
        }

        [Fact]
        public void ProcedureRunsItsStatementsWithBoundParametersAndDefaults()
        {
            using (SqlConnection connection = Open("procedures"))
            {
                new SqlCommand("CREATE TABLE [moves] ([ID] INT IDENTITY(1,1) NOT NULL, [Card] NVARCHAR(20) NOT NULL, [Amount] DECIMAL(18,2) NOT NULL, [At] DATETIME NOT NULL, [Ref] NVARCHAR(50) NULL)", connection).ExecuteNonQuery();
                // The leading comment line, the [dbo] prefix and a parameter default are all part
                // of what the server must parse.
                new SqlCommand("-- books a move\nCREATE PROCEDURE [dbo].[spMove]\n    @Card NVARCHAR(20),\n    @Amount DECIMAL(18,2),\n    @At DATETIME,\n    @Ref NVARCHAR(50) = N'none'\nAS\nINSERT INTO moves (Card, Amount, At, Ref) VALUES (@Card, @Amount, @At, @Ref);\nSELECT Card, Amount, At, Ref FROM moves WHERE Card = @Card AND At = @At;", connection).ExecuteNonQuery();

                DateTime at = new DateTime(2026, 3, 4, 10, 30, 0);
                // @Ref is left out here, so the stored row takes the default 'none', which is
                // checked below.
                Procedure(connection, "spMove", ("@Card", "C1"), ("@Amount", 12.5m), ("@At", at)).ExecuteNonQuery();
                // A Guid bound to the NVARCHAR parameter is stored as its string form.
                using (SqlDataReader r = Procedure(connection, "spMove", ("@Card", "C1"), ("@Amount", -2.25m), ("@At", at.AddDays(1)), ("@Ref", Guid.Empty)).ExecuteReader())
                {
                    Assert.True(r.Read());
                    // The closing SELECT returns only the row just added, since its At is one day
                    // later than the first row's.
                    Assert.Equal(("C1", -2.25m, at.AddDays(1), Guid.Empty.ToString()), (r.GetString(0), r.GetDecimal(1), r.GetDateTime(2), r.GetString(3)));
                }
                using (SqlDataReader r = new SqlCommand("SELECT Amount, Ref FROM moves ORDER BY ID", connection).ExecuteReader())
                {
                    Assert.True(r.Read() && r.GetDecimal(0) == 12.5m && r.GetString(1) == "none");
                    Assert.True(r.Read() && r.GetDecimal(0) == -2.25m && r.GetString(1) == Guid.Empty.ToString());
                }

                // Leaving out @Amount and @At, which have no default, fails. So does an unknown
                // parameter or an unknown procedure, each with its own error number.
                SqlException missing = Assert.Throws<SqlException>(() => Procedure(connection, "spMove", ("@Card", "C1")).ExecuteNonQuery());
                Assert.Equal(201, missing.Number);
                SqlException extra = Assert.Throws<SqlException>(() => Procedure(connection, "spMove", ("@Card", "C1"), ("@Amount", 1m), ("@At", at), ("@Other", 1)).ExecuteNonQuery());
                Assert.Equal(8145, extra.Number);
                Assert.Equal(2812, Assert.Throws<SqlException>(() => Procedure(connection, "spNone").ExecuteNonQuery()).Number);

                // the look-up the card loader makes to choose its booking procedure
                string probe = "select  name from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsProcedure') = 1";
                Assert.Equal("spMove", new SqlCommand(string.Format(probe, "spMove"), connection).ExecuteScalar());
                // A table has an object id but is not a procedure, so the look-up gives null.
                Assert.Null(new SqlCommand(string.Format(probe, "moves"), connection).ExecuteScalar());
                Assert.Null(new SqlCommand(string.Format(probe, "spNone"), connection).ExecuteScalar());
            }
        }

        [Fact]
        public void LoaderSchemaLoadsAndBooksThroughItsProcedures()
        {
            Sql.Server.RunScript("loader", "loader.sql");
            using (SqlConnection connection = Open("loader"))
            {
                new SqlCommand("INSERT INTO vmgKarte (Nummer2, Saldo, Vorgangszaehler) VALUES ('4711', 20, 3)", connection).ExecuteNonQuery();
                // Info fields take either DBNull or an empty string, and the booking accepts both.
                SqlCommand book = Procedure(connection, "spCardsStoreTransaction", ("@KartenUID", "4711"), ("@BelegNr", "1"), ("@InventarNr", "L1"), ("@Terminal", ""), ("@User", "1"),
                    ("@TransDateTime", DateTime.Now), ("@Vorgangszaehler", 4L), ("@Info1", DBNull.Value), ("@Info2", ""), ("@Info3", DBNull.Value), ("@Info4", DBNull.Value), ("@Info5", DBNull.Value),
                    ("@GUID", Guid.NewGuid()), ("@Status", 1), ("@WVNr", ""), ("@Type", "AUFCH"), ("@Saldo_alt", 20m), ("@Saldo_neu", 30m), ("@Betrag", 10m));
                // A successful booking returns 0 as its scalar.
                Assert.Equal(0L, book.ExecuteScalar());
                using (SqlDataReader r = Procedure(connection, "spCardsGetCardInfo", ("@KartenUID", "4711"), ("@CardSaldo", DBNull.Value)).ExecuteReader())
                {
                    Assert.True(r.Read());
                    // Booking 10 on a balance of 20, with stored counter 3 and passed counter 4,
                    // leaves 30 and 4.
                    Assert.Equal((30m, 4L, 0L), (r.GetDecimal(r.GetOrdinal("Saldo")), r.GetInt64(r.GetOrdinal("Vorgangszaehler")), r.GetInt64(r.GetOrdinal("ErrorCode"))));
                }
                // @CardSaldo may be omitted. An unknown card still yields a row, with ErrorCode
                // -1.
                using (SqlDataReader r = Procedure(connection, "spCardsGetCardInfo", ("@KartenUID", "0815")).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(-1L, r.GetInt64(r.GetOrdinal("ErrorCode")));
                }
            }
        }
    }
}
