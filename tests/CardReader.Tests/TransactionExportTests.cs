using System;
using System.Globalization;
using System.IO;
using System.Text;
using CardReader.Transaction;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// Transactions export and import of a loader whose database (the shipped loader.sql) runs on
    /// the SQL Server stand-in; secure/db.ini names the database that the helper works on.
    /// </summary>
    public class TransactionExportTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory with
        /// application.ini copied in.
        /// </summary>
        private readonly string Dir = WorkDir.Enter(Path.Combine("secure", "application.ini"));

        public TransactionExportTests()
        {
            // Expected values are text such as "-3.50"; the invariant culture keeps their decimal
            // point the same on every machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Inserts a booked row for LOADER01 with old balance 20 and new balance 20 + amount, e.g.
        /// 16.5 for -3.5.
        /// </summary>
        private static void Booked(LoaderDatabase db, string card, string type, decimal amount, string guid, int status)
        {
            db.Execute("INSERT INTO vmgKarteTransaktionen2 (K_ID, Nummer2, Datum, Typ, [User], BelegNr, Terminal, Zaehler, Betrag, alterSaldo, neuerSaldo, InventarNr, TransDatum, Info2, GUID, Status, CashDatum) " +
                "VALUES (1, @p0, @p1, @p2, '1', '7', 'T1', 3, @p3, 20, @p4, 'LOADER01', @p1, '', @p5, @p6, @p1)", card, new DateTime(2024, 5, 6, 12, 0, 0), type, amount, 20 + amount, guid, status);
        }

        [Fact]
        public void ExportedFileIsProtectedAndImportsIntoAnotherLoaderOnlyOnce()
        {
            string target = Directory.CreateDirectory(Path.Combine(Dir, "export")).FullName;
            string file;
            using (LoaderDatabase loader = new LoaderDatabase())
            {
                Booked(loader, "4711", "AUFCH", 10m, "g1", 0);
                Booked(loader, "4712", "VERK", -3.5m, "g2", 0);
                Booked(loader, "4711", "OTRAG", 5m, "g3", 0);
                TransactionHelperSQLite.TransactionInformation listed;
                using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
                {
                    TransactionHelperSQLite.TransactionInformation open = helper.GetActualTransactionInfo();
                    // Only the AUFCH and VERK rows count: 10 - 3.5 = 6.5. The OTRAG row is in
                    // neither the count nor the sum.
                    Assert.Equal((2, 6.5m), (open.TransactionCount, open.TransactionAmount));
                    // a folder that is not there takes no export file: nothing is exported
                    TransactionHelperSQLite.TransactionInformation refused = helper.ExportTransactions(Path.Combine(target, "missing"));
                    Assert.Equal((0, 0m, 0L), (refused.TransactionCount, refused.TransactionAmount, refused.ExportID));
                    Assert.Equal(2, helper.GetActualTransactionInfo().TransactionCount);
                    TransactionHelperSQLite.TransactionInformation exported = helper.ExportTransactions(target);
                    // The export takes all three rows, OTRAG included, yet the amount stays 6.5;
                    // the first export gets ID 1.
                    Assert.Equal((3, 6.5m, 1L), (exported.TransactionCount, exported.TransactionAmount, exported.ExportID));
                    Assert.Equal(0, helper.GetActualTransactionInfo().TransactionCount);
                    listed = Assert.Single(helper.GetActualTransactionInfoList());
                }
                file = Assert.Single(Directory.GetFiles(target));
                // The listed export reports 2 rows, like the open info, not the 3 that the export
                // result gave.
                Assert.Equal((file, 2, 6.5m, 1L), (listed.FileName, listed.TransactionCount, listed.TransactionAmount, listed.ExportID));
                Assert.StartsWith("transactionexport_LOADER01_", Path.GetFileName(file));
                // The file does not begin with the SQLite header.
                Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 15));
                Assert.Equal(new[] { "3" }, loader.Rows("SELECT count(*) FROM vmgKarteTransaktionen2 WHERE ExportID = 1"));
                Assert.Equal(new[] { "TransactionExportAufwerterSQLite" }, loader.Rows("SELECT Typ FROM vmgExport WHERE Pfad = @p0", file));
            }

            // Import renames the file it reads, so a copy is needed to offer the same rows a
            // second time.
            string again = Path.Combine(target, "again.pld");
            File.Copy(file, again);
            using (LoaderDatabase central = new LoaderDatabase())
            using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
            {
                // This database is fresh: afterwards only the imported rows carry LOADER01. Both
                // cards start at 20, so VERK -3.50 leaves 4712 at 16.50.
                central.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('4711', 20), ('4712', 20)");
                TransactionHelperSQLite.TransactionImportInformation first = helper.ImportTransactions(file);
                Assert.Equal((3, 3, 0, 0), (first.TransactionCount_ges, first.TransactionCount_imported, first.TransactionCount_allready_imported, first.TransactionCount_errors));
                TransactionHelperSQLite.TransactionImportInformation second = helper.ImportTransactions(again);
                // The copy holds the same rows, so all three count as already imported and none is
                // booked twice.
                Assert.Equal((3, 0, 3), (second.TransactionCount_ges, second.TransactionCount_imported, second.TransactionCount_allready_imported));
                // A finished import leaves the file renamed to .imp and no .tmp behind.
                Assert.True(File.Exists(file + ".imp") && !File.Exists(file) && !File.Exists(file + ".tmp"));
                Assert.Equal(new[] { "4711|AUFCH|10.00|g1", "4712|VERK|-3.50|g2", "4711|OTRAG|5.00|g3" }, central.Rows("SELECT Nummer2, Typ, Betrag, GUID FROM vmgKarteTransaktionen2 WHERE InventarNr = 'LOADER01' ORDER BY KT_ID"));
                Assert.Equal(new[] { "16.50" }, central.Rows("SELECT Saldo FROM vmgKarte WHERE Nummer2 = '4712'"));
            }
        }

        /// <summary>
        /// A '|'-separated file: a row not there is stored, an open one (status 2) is booked, one
        /// already there is left alone; a card ID is kept as written, leading zeros included.
        /// </summary>
        [Fact]
        public void TextFileImportStoresNewRowsBooksOpenOnesAndSkipsKnownOnes()
        {
            string file = Path.Combine(Dir, "tcpos.txt");
            // card, receipt, loader, terminal, user, type, date, old and new balance, amount, counter,
            // Info1 to Info5, status, WVNr, GUID, card data 1 to 4, card UID
            File.WriteAllLines(file, new[]
            {
                "1|4711|8|LOADER01|T1|1|AUFCH|06.05.2024 12:00:00|20.00|30.00|10.00|4||||||0|0|g1|1|0|0||",
                "1|4711|9|LOADER01|T1|1|VERK|06.05.2024 12:05:00|30.00|28.00|-2.00|5||||||0|0|g2|1|0|0||",
                "1|4711|10|LOADER01|T1|1|VERK|06.05.2024 12:10:00|28.00|25.50|-2.50|6||||||0|0|g3|1|0|0||",
                "1|04712|11|LOADER01|T1|1|AUFCH|06.05.2024 12:15:00|0.00|4.00|4.00|1||||||0|0|g4|1|0|0||",
            });
            using (LoaderDatabase loader = new LoaderDatabase())
            {
                loader.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('4711', 20), ('04712', 0)");
                Booked(loader, "4711", "AUFCH", 10m, "g1", 2);
                Booked(loader, "4711", "VERK", -2m, "g2", 0);
                TransactionHelperSQLite.TransactionImportInformation result;
                using (TransactionHelperSQLite helper = new TransactionHelperSQLite())
                {
                    result = helper.ImportTransactions(file);
                }
                // g2, already stored with status 0, is the one known row. g1, stored open with
                // status 2, counts as imported.
                Assert.Equal((4, 3, 1, 0), (result.TransactionCount_ges, result.TransactionCount_imported, result.TransactionCount_allready_imported, result.TransactionCount_errors));
                Assert.True(File.Exists(file + ".imp") && !File.Exists(file) && !File.Exists(file + ".tmp"));
                Assert.Equal(new[] { "g1|0", "g2|0", "g3|0", "g4|0" }, loader.Rows("SELECT GUID, Status FROM vmgKarteTransaktionen2 ORDER BY KT_ID"));
                // Each balance equals the new-balance column of that card's last row, and 04712
                // keeps its leading zero.
                Assert.Equal(new[] { "4711|25.50", "04712|4.00" }, loader.Rows("SELECT Nummer2, Saldo FROM vmgKarte ORDER BY K_ID"));
            }
        }
    }
}
