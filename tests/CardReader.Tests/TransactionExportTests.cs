using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CardReader.Application;
using CardReader.Transaction;
using SqlServerStandIn;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// Transactions export and import of a loader whose databases (the shipped loader.sql) run on
    /// the SQL Server stand-in; secure/db.ini names the database that the helper works on.
    /// </summary>
    public class TransactionExportTests : IDisposable
    {
        private readonly string Dir = WorkDir.Enter(Path.Combine("secure", "application.ini"), Path.Combine("secure", "db.ini"));
        private readonly TdsServer Server;

        public TransactionExportTests()
        {
            Server = new TdsServer(Path.Combine(Dir, "data"), 0);
            Server.RunScript("cardloader", Path.Combine(AppContext.BaseDirectory, "sql", "loader.sql"));
            Server.RunScript("central", Path.Combine(AppContext.BaseDirectory, "sql", "loader.sql"));
            Server.Start();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Server.Dispose();
        }

        /// <summary>Points secure/db.ini at the database and reads the settings again.</summary>
        private void Use(string database)
        {
            string ini = Path.Combine(Dir, "secure", "db.ini");
            File.WriteAllLines(ini, File.ReadAllLines(ini).Select(l => l.StartsWith("host=") ? "host=127.0.0.1," + Server.Port : l.StartsWith("database=") ? "database=" + database : l));
            Application_Values_CardReader.Initialize(true);
        }

        private object Sql(string database, string statement)
        {
            using (SqlConnection connection = new SqlConnection($"Data Source=127.0.0.1,{Server.Port};Initial Catalog={database};User ID=sa;Password=x;Encrypt=false"))
            {
                connection.Open();
                return new SqlCommand(statement, connection).ExecuteScalar();
            }
        }

        private void Booked(string database, string card, string type, decimal amount, string guid, int status)
        {
            Sql(database, "INSERT INTO vmgKarteTransaktionen2 (K_ID, Nummer2, Datum, Typ, [User], BelegNr, Terminal, Zaehler, Betrag, alterSaldo, neuerSaldo, InventarNr, TransDatum, Info2, GUID, Status, CashDatum) " +
                $"VALUES (1, '{card}', '2024-05-06 12:00:00', '{type}', '1', '7', 'T1', 3, {amount.ToString(CultureInfo.InvariantCulture)}, 20, {(20 + amount).ToString(CultureInfo.InvariantCulture)}, 'LOADER01', '2024-05-06 12:00:00', '', '{guid}', {status}, '2024-05-06 12:00:00')");
        }

        [Fact]
        public void ExportedFileIsProtectedAndImportsIntoAnotherLoaderOnlyOnce()
        {
            Booked("cardloader", "4711", "AUFCH", 10m, "g1", 0);
            Booked("cardloader", "4712", "VERK", -3.5m, "g2", 0);
            Booked("cardloader", "4711", "OTRAG", 5m, "g3", 0);
            Sql("central", "INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('4711', 20)");
            Sql("central", "INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('4712', 20)");
            string target = Directory.CreateDirectory(Path.Combine(Dir, "export")).FullName;
            Use("cardloader");

            TransactionHelperSQLite.TransactionInformation exported, listed;
            using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
            {
                TransactionHelperSQLite.TransactionInformation open = helper.GetActualTransactionInfo();
                Assert.Equal((2, 6.5m), (open.TransactionCount, open.TransactionAmount));
                exported = helper.ExportTransactions(target);
                Assert.Equal((3, 6.5m, 1L), (exported.TransactionCount, exported.TransactionAmount, exported.ExportID));
                Assert.Equal(0, helper.GetActualTransactionInfo().TransactionCount);
                listed = Assert.Single(helper.GetActualTransactionInfoList());
            }
            string file = Assert.Single(Directory.GetFiles(target));
            Assert.Equal((file, 2, 6.5m, 1L), (listed.FileName, listed.TransactionCount, listed.TransactionAmount, listed.ExportID));
            Assert.StartsWith("transactionexport_LOADER01_", Path.GetFileName(file));
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 15));
            Assert.Equal(3, Convert.ToInt32(Sql("cardloader", "SELECT count(*) FROM vmgKarteTransaktionen2 WHERE ExportID = 1")));
            Assert.Equal("TransactionExportAufwerterSQLite", Sql("cardloader", $"SELECT Typ FROM vmgExport WHERE Pfad = '{file}'"));

            string again = Path.Combine(target, "again.pld");
            File.Copy(file, again);
            Use("central");
            using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
            {
                TransactionHelperSQLite.TransactionImportInformation first = helper.ImportTransactions(file);
                Assert.Equal((3, 3, 0, 0), (first.TransactionCount_ges, first.TransactionCount_imported, first.TransactionCount_allready_imported, first.TransactionCount_errors));
                TransactionHelperSQLite.TransactionImportInformation second = helper.ImportTransactions(again);
                Assert.Equal((3, 0, 3), (second.TransactionCount_ges, second.TransactionCount_imported, second.TransactionCount_allready_imported));
            }
            Assert.True(File.Exists(file + ".imp") && !File.Exists(file) && !File.Exists(file + ".tmp"));
            Assert.Equal(3, Convert.ToInt32(Sql("central", "SELECT count(*) FROM vmgKarteTransaktionen2")));
            Assert.Equal(-3.5m, Convert.ToDecimal(Sql("central", "SELECT Betrag FROM vmgKarteTransaktionen2 WHERE GUID = 'g2' AND Typ = 'VERK' AND InventarNr = 'LOADER01'")));
            Assert.Equal(16.5m, Convert.ToDecimal(Sql("central", "SELECT Saldo FROM vmgKarte WHERE Nummer2 = '4712'")));
        }

        /// <summary>
        /// A '|'-separated file: a row not there is stored, an open one (status 2) is booked, one
        /// already there is left alone.
        /// </summary>
        [Fact]
        public void TextFileImportStoresNewRowsBooksOpenOnesAndSkipsKnownOnes()
        {
            Sql("cardloader", "INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('4711', 20)");
            Booked("cardloader", "4711", "AUFCH", 10m, "g1", 2);
            Booked("cardloader", "4711", "VERK", -2m, "g2", 0);
            string file = Path.Combine(Dir, "tcpos.txt");
            // card, receipt, loader, terminal, user, type, date, old and new balance, amount, counter,
            // Info1 to Info5, status, WVNr, GUID, card data 1 to 4, card UID
            File.WriteAllLines(file, new[]
            {
                "1|4711|8|LOADER01|T1|1|AUFCH|06.05.2024 12:00:00|20.00|30.00|10.00|4||||||0|0|g1|1|0|0||",
                "1|4711|9|LOADER01|T1|1|VERK|06.05.2024 12:05:00|30.00|28.00|-2.00|5||||||0|0|g2|1|0|0||",
                "1|4711|10|LOADER01|T1|1|VERK|06.05.2024 12:10:00|28.00|25.50|-2.50|6||||||0|0|g3|1|0|0||",
            });
            Use("cardloader");

            TransactionHelperSQLite.TransactionImportInformation result;
            using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
            {
                result = helper.ImportTransactions(file);
            }
            Assert.Equal((3, 2, 1, 0), (result.TransactionCount_ges, result.TransactionCount_imported, result.TransactionCount_allready_imported, result.TransactionCount_errors));
            Assert.True(File.Exists(file + ".imp") && !File.Exists(file) && !File.Exists(file + ".tmp"));
            Assert.Equal(0, Convert.ToInt32(Sql("cardloader", "SELECT Status FROM vmgKarteTransaktionen2 WHERE GUID = 'g1'")));
            Assert.Equal(3, Convert.ToInt32(Sql("cardloader", "SELECT count(*) FROM vmgKarteTransaktionen2")));
            Assert.Equal(25.5m, Convert.ToDecimal(Sql("cardloader", "SELECT Saldo FROM vmgKarte WHERE Nummer2 = '4711'")));
        }
    }
}
