using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using CardReader.Action;
using CardReader.Application;
using CardReader.Card;
using CardReader.Files;
using CardReader.Settings;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// The card loader's jobs on the loader database (SQL Server stand-in) and its action and
    /// blacklist files.
    /// </summary>
    public class LoaderTests
    {
        [Fact]
        public void SqlActionDaoImportsBooksAndListsTheActionsOfACard()
        {
            WorkDir.Enter("secure/application.ini");
            using (LoaderDatabase db = new LoaderDatabase())
            {
                db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo, Vorgangszaehler) VALUES ('1001', 15, 2)");
                // as ChipControll_Base.GetActionDao builds it for FeatureByte 2
                DravotorActionDao dao = new DravotorActionDao();
                dao.InitActionDao();
                Assert.True(dao.InsertActionRows(new List<CardAction>
                {
                    new CardAction { CardId = "1001", ActionCounter = 1, ActionType = (long)ActionDaoBase.ActionTypes.Booking, AmountToBook = 5m, HGrp = 1, UGrp = 2, SperrGrund = "Aufwertung", ActionBaseType = "sql", ActionNumber = 77 },
                    // the same card and counter again: only the first is taken
                    new CardAction { CardId = "1001", ActionCounter = 1, ActionType = (long)ActionDaoBase.ActionTypes.Booking, AmountToBook = 9m, HGrp = 1, UGrp = 2, SperrGrund = "", ActionBaseType = "sql" },
                    new CardAction { CardId = "1002", ActionCounter = 4, ActionType = (long)ActionDaoBase.ActionTypes.Sperrung, gesperrt = SperrFlags.Komplett_gesperrt, HGrp = 1, UGrp = 2, SperrGrund = "Verlust", GesperrtAb = new DateTime(2026, 1, 2), ActionBaseType = "sql" },
                    // an action that sets no groups
                    new CardAction { CardId = "1003", ActionCounter = 2, ActionType = (long)ActionDaoBase.ActionTypes.Booking, AmountToBook = 1m, SperrGrund = "", ActionBaseType = "sql" }
                }));
                Assert.Equal(new[] { "1001|1|5.00|0|77|1", "1002|4|0.00|0|0|1", "1003|2|1.00|0|0|" }, db.Rows("SELECT Keycard, Aktionszaehler, Betrag1, Status, AktionsNr, Daten1 FROM vmgkarteAktionen ORDER BY ID"));
                // the import has closed its connection: none is left open once the pools are emptied
                SqlConnection.ClearAllPools();
                string port = Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(DataBaseSettingCollection.AvailableConnections.Central).Host.Split(',')[1];
                Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), c => c.RemoteEndPoint.Port.ToString() == port && c.State == TcpState.Established);

                // the DAO calls of CardReaderBase.DoAction for card 1001 once the card is written
                Assert.True(dao.HasCardAction("1001"));
                CardAction action = dao.GetCardActions("1001", true);
                Assert.Equal((5m, 1, 2), (action.AmountToBook, (int)action.HGrp, (int)action.UGrp));
                Assert.Equal(new[] { "3|LOADER01" }, db.Rows("SELECT Status, inventarnr FROM vmgkarteAktionen WHERE Keycard = '1001'"));
                action.Status = 1;
                action.ActualAmount = 20m;
                action.ProgressCounter = 3;
                Assert.True(dao.ActionBooked(action));
                Assert.Null(dao.GetCardActions("1001"));

                Assert.Equal(new[] { "AKTUM|5.00|15.00|20.00|3|1|LOADER01" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Zaehler, Status, InventarNr FROM vmgKarteTransaktionen2"));
                Assert.Equal(new[] { "20.00|3|0" }, db.Rows("SELECT Saldo, Vorgangszaehler, gesperrt FROM vmgKarte WHERE Nummer2 = '1001'"));
                List<CardAction> executed = dao.GetExecutedActions("1001");
                Assert.Equal(("1001", 5m, 1), (Assert.Single(executed).CardId, executed[0].AmountToBook, executed[0].Zaehler));
                Assert.Empty(dao.GetExecutedActions("1002"));

                // an import that the database refuses (SQL Server keeps a Sperrgrund to its 50 characters)
                db.Execute("ALTER TABLE vmgkarteAktionen ADD COLUMN Laenge INT NULL CHECK (length(Sperrgrund) <= 50)");
                Assert.False(dao.InsertActionRows(new List<CardAction> { new CardAction { CardId = "1005", ActionCounter = 1, ActionType = (long)ActionDaoBase.ActionTypes.Sperrung, SperrGrund = new string('x', 51), ActionBaseType = "sql" } }));
            }
        }

        /// <summary>
        /// Waits up to five seconds for a file watcher to have read a changed file. Its reload is not
        /// locked against readers, which may meet a half-filled list meanwhile.
        /// </summary>
        internal static bool WatcherRead(Func<bool> done)
        {
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    if (done())
                    {
                        return true;
                    }
                }
                catch (KeyNotFoundException)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void FileActionDaoReadsAndWatchesTheActionFiles()
        {
            WorkDir.Enter();
            Directory.CreateDirectory("DravotorIAction");
            File.WriteAllText(Path.Combine("DravotorIAction", "aktionen.txt"), "2001;01.02.2026;0;Aufwertung;;5;3;4\n\"2002\";01.02.2026;5;Verlust;;7;3;4\n");
            File.WriteAllText(Path.Combine("DravotorIAction", "weitere.txt"), "2004;01.02.2026;0;Gruppe;;0;8;9\n");
            // as ChipControll_Base.GetActionDao builds it for FeatureByte 1
            IActionDao dao = new IActionDao("DravotorIAction");
            dao.InitActionDao();

            Assert.True(dao.HasCardAction("2001"));
            CardAction action = dao.GetCardActions("2001", true);
            Assert.Equal((5L, 3, 4, "Aufwertung", SperrFlags.Nicht_gesperrt), (action.ActionType, (int)action.HGrp, (int)action.UGrp, action.SperrGrund, action.gesperrt));
            Assert.Null(dao.GetCardActions("2001"));
            Assert.True(dao.HasCardAction("2002"));
            CardAction locking = dao.GetCardActions("2002");
            // locked without a date: locked since yesterday
            Assert.Equal((SperrFlags.Komplett_gesperrt, DateTime.Today.AddDays(-1)), (locking.gesperrt, locking.GesperrtAb.Date));

            // a changed file in the watched folder is read again, and the actions of the file that
            // did not change are kept
            File.AppendAllText(Path.Combine("DravotorIAction", "aktionen.txt"), "2003;01.03.2026;0;Gruppe;;0;6;7\n");
            Assert.True(WatcherRead(() => dao.HasCardAction("2004") && dao.HasCardAction("2003")));
            CardAction changed = dao.GetCardActions("2003");
            Assert.Equal((0L, 6, 7), (changed.ActionType, (int)changed.HGrp, (int)changed.UGrp));
        }

        [Fact]
        public void CyretixActionFileGivesTheValidToDateAndAGroupChangeForACardWithACounter()
        {
            WorkDir.Enter();
            Directory.CreateDirectory("cyretix");
            // record 4013: action 17 of type 4 (groups), card 1-2-345, counter 3, groups 6/7, valid to 31.12.2027
            File.WriteAllText(Path.Combine("cyretix", "export.txt"), "4013;17;4;;PLU;345;1;2;3;;6;7;;31.12.2027;KST\n");
            CYRETIX_ActionDao dao = new CYRETIX_ActionDao("cyretix");
            dao.InitActionDao();

            Assert.True(dao.HasCardAction("1-2-345"));
            CardAction action = dao.GetCardActions("1-2-345");
            Assert.Equal((new DateTime(2027, 12, 31), DateTime.MinValue), (action.GesperrtAb, action.GueltigAb));
            // the card's groups 1/2 differ, though its counter 5 is past the action's
            Dictionary<string, object> card = new Dictionary<string, object> { { "counter", 5 }, { "cardtype", "LEGICASM" }, { "hgrp", 1 }, { "ugrp", 2 }, { "cardstatus", "VALIDCARD" } };
            Assert.True(dao.IsActionWorkable(action, card));

            // this export has no booking file: the booking fails, and the next change is read
            Assert.False(dao.ActionBooked(action));
            File.AppendAllText(Path.Combine("cyretix", "export.txt"), "4013;18;4;;PLU;346;1;2;3;;6;7;;31.12.2027;KST\n");
            Assert.True(WatcherRead(() => dao.HasCardAction("1-2-346")));
        }

        [Fact]
        public void BlacklistTakesTheLastLockLineOfACardFromTheKaSperrFiles()
        {
            WorkDir.Enter();
            Directory.CreateDirectory("ka_sperr");
            File.WriteAllText(Path.Combine("ka_sperr", "ka_sperr_1.txt"), "3004,12,1,100,7\n3004,13,1,100,7\n3004,13,0,100,7\n4000,14,1,100,7\n");
            File.WriteAllText(Path.Combine("ka_sperr", "other.txt"), "3004,15,1,100,7\n");
            // as ChipControll_Base.GetLockingHelper builds it for FeatureByte 16
            LockingHelper helper = new LockingHelper("ka_sperr");
            Assert.Equal((true, false, false, false), (helper.IsCardLocked("100-7-12"), helper.IsCardLocked("100-7-13"), helper.IsCardLocked("100-7-14"), helper.IsCardLocked("100-7-15")));
        }
    }
}
