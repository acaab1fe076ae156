using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using CardReader.Card;
using CardReader.Files;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// Rules of the loader that need no card reader: bookings on databases whose procedures differ
    /// from the shipped ones, the queue of refused bookings, the coins of a payout record and the
    /// sale export row.
    /// </summary>
    public class CardLoaderRulesTests
    {
        private static DravotorLoaderTransaction Transaction(DravotorLoaderTransactionTypes type, decimal amount, decimal saldo, decimal caution)
        {
            return new DravotorLoaderTransaction { Card = new DravotorLoaderCard { CardID = "12345", Saldo = saldo, CardCaution = caution }, Type = type, Amount = amount };
        }

        [Fact]
        public void AnOlderDatabaseBooksThroughItsBaseProcedureAndGivesNoRowForAnUnknownCard()
        {
            WorkDir.Enter(Path.Combine("secure", "application.ini"));
            // no spCardsStoreTransaction3, and a card look-up that gives no row for a card it does not know
            using LoaderDatabase db = new LoaderDatabase(schema: sql => Regex.Replace(sql, @"^CREATE PROCEDURE \[dbo\]\.\[spCardsStoreTransaction3\].*?^GO$", "", RegexOptions.Singleline | RegexOptions.Multiline)
                .Replace("FROM (SELECT 1 AS one) AS d LEFT OUTER JOIN vmgKarte AS k ON k.Nummer2 = @KartenUID", "FROM vmgKarte AS k WHERE k.Nummer2 = @KartenUID"));
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('12345', 10)");
            CardDao_Cards2 dao = new CardDao_Cards2();

            Assert.Null(dao.GetCard("999"));
            Assert.True(dao.BookTransaktion(Transaction(DravotorLoaderTransactionTypes.AUFCH, 5m, 10m, 0m)));
            Assert.Equal(new[] { "AUFCH|5.00|10.00|15.00" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo FROM vmgKarteTransaktionen2"));
            Assert.Equal(new[] { "15.00" }, db.Rows("SELECT Saldo FROM vmgKarte"));
        }

        [Fact]
        public void ABookingOfSeveralRowsFailsAndIsQueuedWhenOneOfThemIsRefused()
        {
            WorkDir.Enter(Path.Combine("secure", "application.ini"));
            // a procedure that refuses top-up rows
            using LoaderDatabase db = new LoaderDatabase(schema: sql => sql.Replace("THEN 0 ELSE -1 END AS ErrorCode", "AND @Type <> 'AUFCH' THEN 0 ELSE -1 END AS ErrorCode"));
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('12345', 0)");
            CardDao_Cards2 dao = new CardDao_Cards2();

            // a guest card sold for 10.00: its top-up row is refused, its deposit row stored
            Assert.False(dao.BookTransaktion(Transaction(DravotorLoaderTransactionTypes.GCAUFCH, 10m, 0m, 5m)));
            Assert.Equal(2L, OTRAHelperSQLite.GetOtraCount());
        }

        [Fact]
        public void TheQueueOfRefusedBookingsIsNotTakenAsOpenAfterItFailedToOpen()
        {
            WorkDir.Enter(Path.Combine("secure", "application.ini"));
            LoaderDatabase.ForgetOtraQueue();
            // the queue file lies in a folder that is not there (a share that is not mounted)
            Directory.CreateDirectory("data");
            File.CreateSymbolicLink(Path.Combine("data", "otras_noDB.db"), Path.Combine(Environment.CurrentDirectory, "share", "otras_noDB.db"));

            Assert.False(OTRAHelperSQLite.InitHelper());
            // a later call tries to open it again, and fails again
            Assert.Equal(-3L, OTRAHelperSQLite.GetOtraCount());
        }

        [Fact]
        public void APayoutRecordListsItsCoinsWhateverTheCulture()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CardTransaction payout = new CardTransaction { Type = "RUECH", Info1 = "3*0,10+8*0,50+21*1,00+9*2,00" };
            Assert.Equal(new Dictionary<CardTransaction.CashDispenserCoin, int>
            {
                [CardTransaction.CashDispenserCoin.C10] = 3,
                [CardTransaction.CashDispenserCoin.C50] = 8,
                [CardTransaction.CashDispenserCoin.E1] = 21,
                [CardTransaction.CashDispenserCoin.E2] = 9,
            }, payout.List());
        }

        [Fact]
        public void TheSaleExportRowCarriesTheArticleCode()
        {
            SaleExportRowCYRETIX row = new SaleExportRowCYRETIX { SaleItem = SaleExportRowCYRETIX.SaleItems.KeyCardLoading };
            Assert.Equal("65001", row.GetRowString().Split(';')[13]);
        }
    }
}
