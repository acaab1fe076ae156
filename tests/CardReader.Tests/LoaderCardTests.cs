using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CardReader.Action;
using CardReader.Card;
using CardReader.CardContent;
using CardReader.Device;
using CardReader.Files;
using CardReader.Interfaces.Net;
using CardReader.Reader;
using CardReader.Reader.Legic;
using Xunit;
using static CardReader.Tests.Steps;

namespace CardReader.Tests
{
    /// <summary>
    /// An SM4200 reader whose SetBalance runs the steps that CardReaderBase.SetBalance runs once
    /// its licence check has passed; it adds no logic.
    /// </summary>
    internal class SM4200BehindTheCheck : SM4200_SerielPort
    {
        public SM4200BehindTheCheck(DeviceSettings settings) : base(settings)
        {
        }

        public override int SetBalance(double amount)
        {
            _amounttoWrite = amount;
            _EmRetCode = WriteDataToCard(CardReaderWriteAction.SetBalance);
            return (int)(CardReaderWriteErrorCodes)_EmRetCode;
        }
    }

    /// <summary>
    /// The card station (CardHelperCardsAdministration) on the serial reader stand-in and the
    /// loader database. Without a licence file the reader refuses to poll, so the tests run the
    /// steps of the poll for a new card: the reader's search, select and read, then the loader's
    /// callback.
    /// </summary>
    public class LoaderCardTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>The reader's type and port and the customer in secure/application.ini.</summary>
        internal static void Settings(string port, string customer, bool printReceipt = false)
        {
            string ini = File.ReadAllText(Path.Combine("secure", "application.ini"));
            ini = Regex.Replace(ini, "(?m)^printreciept=.*$", "printreciept=" + (printReceipt ? "1" : "0"));
            ini = Regex.Replace(ini, "(?m)^port=.*$", "port=" + port);
            ini = Regex.Replace(ini, "(?m)^customer=.*$", "customer=" + customer);
            File.WriteAllText(Path.Combine("secure", "application.ini"), ini);
        }

        /// <summary>
        /// The steps of the poll thread for a new card (CardReaderBase.GetCardID): search and
        /// select, then IdentifyCard; then the callback the loader gave to StartCardAccepting.
        /// </summary>
        internal static DravotorLoaderCard PollCard(CardHelperCardsAdministration helper, CardReaderBase reader)
        {
            DravotorLoaderCard polled = null;
            helper.StartCardAccepting(new NewDravotorCard(card => polled = card));
            reader.CardMemoryClss = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPayment);
            Step(reader, "SearchandSelectCard");
            Step(reader, "IdentifyCard");
            Step(helper, "GetPolledCard", reader._CristrCardReaderInformation);
            return polled;
        }

        /// <summary>The reader that InitHelper made, or in its place one behind the licence check.</summary>
        internal static CardReaderBase Reader(CardHelperCardsAdministration helper, string port, bool behindTheCheck)
        {
            ElroRo_Net facade = (ElroRo_Net)Field(helper, "_CardReader");
            CardReaderBase reader = (CardReaderBase)Field(facade, "_cardReader");
            if (!behindTheCheck)
            {
                return reader;
            }
            reader.DisposeDevice();
            SM4200BehindTheCheck unlocked = new SM4200BehindTheCheck(new DeviceSettings { Port = port });
            unlocked.InitializeDevice();
            typeof(ElroRo_Net).GetField("_cardReader", Any).SetValue(facade, unlocked);
            return unlocked;
        }

        [Fact]
        public void CardLookUpGivesTheCardWithItsDatabaseValuesGroupAndHistory()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--uid", "A1B2C3D4", "--keyb", "000000000000", "--field", "KeyCard_0=00003039", "--field", "Credit_1=000003E8", "--field", "Group_0=0001", "--field", "SubGroup_0=0002");
            Settings(standIn.Port, "Gruppenberechtigung");
            using LoaderDatabase db = new LoaderDatabase();
            db.Execute("INSERT INTO vmgHGUG (HG_Nr, UG_Nr, Bezeichnung, keycardeinzug, CashAllowed) VALUES (1, 2, 'Mitarbeiter', 0, -1)");
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo, DebitBetrag, KartenKaution, Berechtigungsebene, PIN) VALUES ('12345', 10, 50, 5, 2, '4711')");
            db.Execute("INSERT INTO vmgKarteTransaktionen2 (Nummer2, Datum, Typ, Betrag, alterSaldo, neuerSaldo, InventarNr, TransDatum, Zaehler, Status) VALUES ('12345', getdate(), 'AUFCH', 10, 0, 10, 'LOADER01', @p0, 0, 1)", new DateTime(2026, 3, 1, 9, 0, 0));

            CardHelperCardsAdministration helper = new CardHelperCardsAdministration();
            helper.InitHelper();
            CardReaderBase reader = Reader(helper, standIn.Port, false);
            try
            {
                Assert.IsType<SM4200_SerielPort>(reader);
                DravotorLoaderCard card = PollCard(helper, reader);

                Assert.Equal(("12345", "A1B2C3D4", 10.00m, 50m, 5m, CardCategory.EMPLOYEECARD, true), (card.CardID, card.CardUID, card.Saldo, card.MaxSaldo, card.CardCaution, card.CardCategory, card.Valid));
                Assert.Equal((CardUserGroup.ADMIN, "4711"), (card.User.usergroup, card.User.PinCode));
                CardTransactions history = Assert.Single(card.CardHistory);
                Assert.Equal(("AUFCH", 10m, 10m, new DateTime(2026, 3, 1, 9, 0, 0)), (history.TransType, history.TransAmount, history.TransEndsaldo, history.TransDatum));
                Assert.Null(card.OpenTransactionAmount);

                // a card that the database locks is not valid
                db.Execute("UPDATE vmgKarte SET gesperrt = 1");
                Assert.False(PollCard(helper, reader).Valid);
                db.Execute("UPDATE vmgKarte SET gesperrt = 0");

                // a card that the database does not know is taken into vmgKarte as it is read
                db.Execute("UPDATE vmgHGUG SET CashAllowed = 0");
                Assert.False(PollCard(helper, reader).Valid);
                standIn.Send("uid 0A0B0C0E");
                db.Execute("UPDATE vmgHGUG SET CashAllowed = -1");
                db.Execute("DELETE FROM vmgKarte");
                card = PollCard(helper, reader);
                Assert.True(card.Valid);
                Assert.Equal(new[] { "12345|10.00|1" }, db.Rows("SELECT Nummer2, Saldo, Status FROM vmgKarte"));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        private static bool Book(CardHelperCardsAdministration helper, DravotorLoaderCard card, DravotorLoaderTransactionTypes type, decimal amount)
        {
            return helper.MakeTransaktion(new DravotorLoaderTransaction { Card = card, Type = type, Amount = amount });
        }

        [Fact]
        public void TransactionsWriteTheNewBalanceToTheCardAndTheProcedureStoresThem()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--uid", "A1B2C3D4", "--keyb", "000000000000", "--field", "KeyCard_0=00003039", "--field", "Credit_1=000003E8", "--field", "Group_0=0001", "--field", "SubGroup_0=0002");
            Settings(standIn.Port, "Gruppenberechtigung");
            using LoaderDatabase db = new LoaderDatabase();
            db.Execute("INSERT INTO vmgHGUG (HG_Nr, UG_Nr, keycardeinzug, CashAllowed) VALUES (1, 2, 0, -1)");
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo, DebitBetrag) VALUES ('12345', 10, 50)");
            CardHelperCardsAdministration helper = new CardHelperCardsAdministration();
            helper.InitHelper();
            CardReaderBase reader = Reader(helper, standIn.Port, true);
            try
            {
                Assert.True(Book(helper, PollCard(helper, reader), DravotorLoaderTransactionTypes.AUFCH, 5m));
                Assert.True(Book(helper, PollCard(helper, reader), DravotorLoaderTransactionTypes.RUECH, 3m));
                Assert.True(Book(helper, PollCard(helper, reader), DravotorLoaderTransactionTypes.PARTPAYMENT, 2m));
                DravotorLoaderCard card = PollCard(helper, reader);
                Assert.Equal((10.00m, 3L), (card.Saldo, card.ProgressCounter));
                Assert.Equal(new[] { "AUFCH|5.00|10.00|15.00|1|0|LOADER01|1|2", "RUECH|-3.00|15.00|12.00|2|0|LOADER01|1|2", "PARTPAYMENT|-2.00|12.00|10.00|3|0|LOADER01|1|2" },
                    db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Zaehler, Status, InventarNr, KartenDaten1, KartenDaten2 FROM vmgKarteTransaktionen2 ORDER BY KT_ID"));
                Assert.Equal(new[] { "10.00|3" }, db.Rows("SELECT Saldo, Vorgangszaehler FROM vmgKarte"));

                // a stock count, then notes put in since it
                DravotorLoaderTransaction count = new DravotorLoaderTransaction { Card = card, Type = DravotorLoaderTransactionTypes.NONE, Amount = 0m };
                count.AddDetail("OtherType", "INVN");
                Assert.True(helper.BookInventory(count));
                Assert.Equal(new[] { "INVN|0.00|0.00|0.00" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo FROM vmgKarteTransaktionen2 WHERE Typ = 'INVN'"));
                Assert.Equal(new[] { "10.00" }, db.Rows("SELECT Saldo FROM vmgKarte"));
                Assert.True(Book(helper, PollCard(helper, reader), DravotorLoaderTransactionTypes.AUFCH, 10m));
                Assert.True(Book(helper, PollCard(helper, reader), DravotorLoaderTransactionTypes.AUFCH, 10m));
                Assert.Equal(new[] { "0", "2", "0", "0", "0" }, helper.GetTransactionNotes());
                card = PollCard(helper, reader);
                Assert.Equal(30.00m, card.Saldo);

                // a manual balance correction (SALKO) of +2.50
                DravotorLoaderTransaction salko = new DravotorLoaderTransaction { Card = card, Type = DravotorLoaderTransactionTypes.NONE, Amount = 2.5m };
                salko.AddDetail("OtherType", "SALKO");
                Assert.True(helper.MakeTransaktion(salko));
                card = PollCard(helper, reader);
                Assert.Equal(32.50m, card.Saldo);
                Assert.Equal(new[] { "32.50" }, db.Rows("SELECT Saldo FROM vmgKarte"));

                // a booking that the database refuses is queued in the OTRA file
                long queued = OTRAHelperSQLite.GetOtraCount();
                db.Execute("DELETE FROM vmgKarte");
                Book(helper, card, DravotorLoaderTransactionTypes.AUFCH, 1m);
                Assert.Equal(queued + 1, OTRAHelperSQLite.GetOtraCount());
                Assert.True(File.Exists(Path.Combine("data", "otras_noDB.db")));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        /// <summary>The card station as its program starts it.</summary>
        private static CardHelperCardsAdministration Station()
        {
            CardHelperCardsAdministration helper = new CardHelperCardsAdministration();
            helper.InitHelper();
            return helper;
        }

        /// <summary>Mifare card 12345 with the credit (cents) and main group given, subgroup 2.</summary>
        private static SerialCardStandIn MifareCard(string credit, string group)
        {
            return SerialCardStandIn.Start("--type", "mifare", "--uid", "A1B2C3D4", "--keyb", "000000000000", "--field", "KeyCard_0=00003039", "--field", "Credit_1=" + credit, "--field", "Group_0=" + group, "--field", "SubGroup_0=0002");
        }

        [Fact]
        public void AGuestCardIsSoldWithItsDepositAndTakenBack()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = MifareCard("00000000", "0003");
            Settings(standIn.Port, "Gruppenberechtigung");
            using LoaderDatabase db = new LoaderDatabase();
            CardHelperCardsAdministration helper = Station();
            db.Execute("INSERT INTO vmgHGUG (HG_Nr, UG_Nr, keycardeinzug, CashAllowed) VALUES (3, 2, -1, -1)");
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo, GastKarte) VALUES ('12345', 0, 1)");
            CardReaderBase reader = Reader(helper, standIn.Port, true);
            try
            {
                DravotorLoaderCard card = PollCard(helper, reader);
                Assert.Equal((CardCategory.GUESTCARD, 5m), (card.CardCategory, card.CardCaution));
                // sold for 10.00, of which 5.00 deposit
                Assert.True(Book(helper, card, DravotorLoaderTransactionTypes.GCAUFCH, 10m));
                card = PollCard(helper, reader);
                Assert.Equal(5.00m, card.Saldo);
                // taken back: balance and deposit paid out
                Assert.True(Book(helper, card, DravotorLoaderTransactionTypes.GCRUECH, 10m));
                Assert.Equal(0m, PollCard(helper, reader).Saldo);
                Assert.Equal(new[] { "AUFCH|10.00|0.00|10.00", "PFAND|-5.00|10.00|5.00", "PFAND|5.00|5.00|10.00", "RUECH|-10.00|10.00|0.00" },
                    db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo FROM vmgKarteTransaktionen2 ORDER BY KT_ID"));
                Assert.Equal(new[] { "0.00" }, db.Rows("SELECT Saldo FROM vmgKarte"));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void AnUnwrittenBookingStaysOpenUntilItIsSettledOnTheCard()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = MifareCard("000003E8", "0001");
            Settings(standIn.Port, "Gruppenberechtigung");
            using LoaderDatabase db = new LoaderDatabase();
            CardHelperCardsAdministration helper = Station();
            db.Execute("INSERT INTO vmgHGUG (HG_Nr, UG_Nr, keycardeinzug, CashAllowed) VALUES (1, 2, 0, -1)");
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('12345', 10)");
            CardReaderBase reader = Reader(helper, standIn.Port, true);
            try
            {
                // the card leaves the reader before the top-up is written: booked as open (status 2)
                DravotorLoaderCard card = PollCard(helper, reader);
                standIn.Send("out");
                Assert.False(Book(helper, card, DravotorLoaderTransactionTypes.AUFCH, 5m));
                Assert.Equal(new[] { "AUFCH|5.00|10.00|15.00|2" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Status FROM vmgKarteTransaktionen2"));

                standIn.Send("in");
                card = PollCard(helper, reader);
                Assert.Equal((5m, 10.00m), (card.OpenTransactionAmount.TransAmount, card.Saldo));
                Assert.Equal("AUFCH", Assert.Single(helper.GetOtras()).TransType);
                Assert.Equal(0, helper.BookOpenTransaction(card));
                Assert.Equal(15.00m, PollCard(helper, reader).Saldo);
                Assert.Equal(new[] { "AUFCH|5.00|10.00|15.00|0|1" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Status, Zaehler FROM vmgKarteTransaktionen2"));
                Assert.Null(helper.GetOtras("12345"));

                // two open top-ups, +5.00 and +3.00; the first one's write did reach the card
                card = PollCard(helper, reader);
                standIn.Send("out");
                Assert.False(Book(helper, card, DravotorLoaderTransactionTypes.AUFCH, 5m));
                Assert.False(Book(helper, card, DravotorLoaderTransactionTypes.AUFCH, 3m));
                standIn.Send("in");
                PollCard(helper, reader);
                Assert.Equal(0, reader.SetBalance(2000));
                // reading the card confirms the first one; only the second is still to be written
                card = PollCard(helper, reader);
                Assert.Equal((3m, 20.00m), (card.OpenTransactionAmount.TransAmount, card.Saldo));
                Assert.Equal(0, helper.BookOpenTransaction(card));
                Assert.Equal(23.00m, PollCard(helper, reader).Saldo);
                Assert.Equal(new[] { "AUFCH|5.00|15.00|20.00|0", "AUFCH|3.00|20.00|23.00|0" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Status FROM vmgKarteTransaktionen2 WHERE KT_ID > 1"));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        /// <summary>The steps of CardReaderBase.BlockUndBlockCard behind its licence check.</summary>
        private static void BlockSteps(CardReaderBase reader, SperrFlags flag, CardReaderCardInformation info)
        {
            CardAction action = new CardAction { gesperrt = flag };
            if (flag == SperrFlags.Nicht_gesperrt)
            {
                if (info.ValidTo.Year < DateTime.Now.Year)
                {
                    info.ValidTo = new DateTime(2034, 12, 31);
                }
                action.GesperrtAb = info.ValidTo;
                action.GueltigAb = info.ValidFrom;
            }
            else
            {
                action.GesperrtAb = DateTime.Now.AddDays(-1);
            }
            reader.SetAction(action);
            // the step of WriteAction
            Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction);
        }

        [Fact]
        public void PayoutSecurityBlocksAndMarksTheCardUntilThePayoutEnds()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = MifareCard("000003E8", "0001");
            Settings(standIn.Port, "Gruppenberechtigung");
            using LoaderDatabase db = new LoaderDatabase();
            db.Execute("INSERT INTO vmgHGUG (HG_Nr, UG_Nr, keycardeinzug, CashAllowed) VALUES (1, 2, 0, -1)");
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('12345', 10)");
            CardHelperCardsAdministration helper = Station();
            CardReaderBase reader = Reader(helper, standIn.Port, false);
            try
            {
                Assert.True(PollCard(helper, reader).Valid);
                helper.StartPayoutSecurity();
                // its card block was refused by the licence check: the steps behind it
                BlockSteps(reader, SperrFlags.Komplett_gesperrt, new CardReaderCardInformation());
                Assert.Equal(new[] { "3|0|2034-12-31 00:00:00" }, db.Rows("SELECT Status, gesperrt, gueltigBis FROM vmgKarte"));
                DravotorLoaderCard card = PollCard(helper, reader);
                Assert.Equal((false, CardStatus.LOCKEDCARD), (card.Valid, reader._CristrCardReaderInformation.CardStatus));

                helper.StopPayoutSecurity(true);
                BlockSteps(reader, SperrFlags.Nicht_gesperrt, (CardReaderCardInformation)typeof(CardHandlingLoader_Base).GetProperty("PayoutCardInfo", Any).GetValue(helper));
                Assert.Equal(new[] { "1|0|" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") }, db.Rows("SELECT Status, gesperrt, substr(gesperrtAb, 1, 10) FROM vmgKarte"));
                Assert.True(PollCard(helper, reader).Valid);

                // a payout that failed leaves the card locked in the database
                helper.StartPayoutSecurity();
                helper.StopPayoutSecurity(false);
                Assert.Equal(new[] { "5|1" }, db.Rows("SELECT Status, gesperrt FROM vmgKarte"));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        /// <summary>
        /// The reader's steps for a new card with an action DAO in place: search, select,
        /// IdentifyCard, then DoAction (CardReaderBase.GetCardID).
        /// </summary>
        private static void PollWithActions(SM4200_SerielPort reader, ActionDaoBase dao)
        {
            // as InitCardHandling takes it from ChipControll_Base.GetActionDao
            typeof(CardReaderBase).GetField("_ActionDao", Any).SetValue(reader, dao);
            reader.CardMemoryClss = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPayment);
            Step(reader, "SearchandSelectCard");
            Step(reader, "IdentifyCard");
            Step(reader, "DoAction", reader._CristrCardReaderInformation.CardId);
        }

        private static CardReaderCardInformation Read(SM4200_SerielPort reader)
        {
            reader.CardMemoryClss = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPayment);
            Step(reader, "SearchandSelectCard");
            Step(reader, "IdentifyCard");
            return reader._CristrCardReaderInformation;
        }

        [Fact]
        public void ADatabaseActionIsWrittenToTheCardBookedAndPrintedFromItsTemplateOrTheReceiptTexts()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = MifareCard("000003E8", "0001");
            Settings(standIn.Port, "", true);
            Directory.CreateDirectory("print");
            Directory.CreateDirectory("actionreport");
            File.WriteAllText(Path.Combine("actionreport", "Firmenwechsel.txt"), "Karte [CARD] Betrag [AMOUNT]");
            using LoaderDatabase db = new LoaderDatabase();
            db.Execute("INSERT INTO vmgKarte (Nummer2, Saldo) VALUES ('12345', 10)");
            db.Execute("INSERT INTO vmgkarteAktionen (Keycard, AktionsArt, Aktionszaehler, Typ, Status, gesperrt, Sperrgrund, Daten1, Daten2, Betrag1) VALUES ('12345', 1, 1, 'sql', 0, 0, 'Firmenwechsel', 5, 6, 0)");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                DravotorActionDao dao = new DravotorActionDao();
                dao.InitActionDao();
                PollWithActions(reader, dao);

                Assert.Equal(2u, reader._CristrCardReaderInformation.ActionBooked);
                Assert.Equal((5, 6), (Read(reader).MainGroup, reader._CristrCardReaderInformation.SubGroup));
                Assert.Equal(new[] { "1|LOADER01" }, db.Rows("SELECT Status, durchgefuehrtVon FROM vmgkarteAktionen"));
                Assert.Equal(new[] { "AKTUM|0.00|10.00|10.00|1" }, db.Rows("SELECT Typ, Betrag, alterSaldo, neuerSaldo, Info1 FROM vmgKarteTransaktionen2"));
                Assert.Equal("Karte 12345 Betrag 0.00", File.ReadAllText(Assert.Single(Directory.GetFiles("print", "*.job"))));

                // balance actions without a template print the receipt texts: a top-up, then a deduction
                foreach ((int type, decimal amount, string receipt) in new[] { (3, 7.50m, "Neuer Saldo von:17.5\nAlter Saldo von:10\nAufwertung von:7.50"), (4, -2.50m, "Neuer Saldo von:15\nAlter Saldo von:17.5\nAbwertung von:-2.50") })
                {
                    File.Delete(Assert.Single(Directory.GetFiles("print", "*.job")));
                    db.Execute("INSERT INTO vmgkarteAktionen (Keycard, AktionsArt, Aktionszaehler, Typ, Status, gesperrt, Sperrgrund, Betrag1) VALUES ('12345', @p0, 2, 'sql', 0, 0, 'Saldo', @p1)", type, amount);
                    PollWithActions(reader, dao);
                    Assert.Equal("Aktion:\n" + receipt + "\n", File.ReadAllText(Assert.Single(Directory.GetFiles("print", "*.job"))));
                }
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void AFileActionIsWrittenToTheCardBookedAndPrintedFromTheReceiptTexts()
        {
            WorkDir.Enter("secure/application.ini", "mifareopenpayment");
            using SerialCardStandIn standIn = MifareCard("000003E8", "0001");
            Settings(standIn.Port, "", true);
            Application.Application_Values_CardReader.Initialize(true);
            Directory.CreateDirectory("print");
            Directory.CreateDirectory("DravotorIAction");
            File.WriteAllText(Path.Combine("DravotorIAction", "aktionen.txt"), "12345;01.02.2026;0;Gruppe;;1;7;8\n");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                IActionDao dao = new IActionDao("DravotorIAction");
                dao.InitActionDao();
                PollWithActions(reader, dao);

                CardReaderCardInformation card = Read(reader);
                Assert.Equal((7, 8), (card.MainGroup, card.SubGroup));
                Assert.Equal("12345;" + DateTime.Now.ToString("dd.MM.yyyy") + ";0;Gruppe;\"\";1;7;8;" + card.PriceList + ";\n",
                    File.ReadAllText(Path.Combine("DravotorIAction", "oaction_" + DateTime.Now.ToString("yyyyMMdd") + "_loader.txt")));
                Assert.Equal("Aktion:\nFirmenwechsel\n", File.ReadAllText(Assert.Single(Directory.GetFiles("print", "*.job"))));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void TheReaderRefusesABlacklistedCard()
        {
            WorkDir.Enter("cyretix_prime");
            Directory.CreateDirectory("ka_sperr");
            File.WriteAllText(Path.Combine("ka_sperr", "ka_sperr.txt"), "3004,3039,0,7,258\n");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--layout", "cyretix_prime", "--field", "User_ID=00003039", "--field", "SSC=07", "--field", "SC=0102", "--field", "Sal=0003E8", "--field", "Sal_sh=0003E8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                // its card ID is SSC-SC-card number: 7-258-3039, listed as 3004,<card>,<locked>,<SSC>,<SC>
            // as InitCardHandling takes it from ChipControll_Base.GetLockingHelper
                typeof(CardReaderBase).GetField("_LockingHelper", Any).SetValue(reader, new LockingHelper("ka_sperr"));
                Func<CardStatus> read = () =>
                {
                    CardMemoryBase layout = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX);
                    reader.CardMemoryClss = layout;
                    Step(reader, "SearchandSelectCard");
                    Step(reader, "ReadLEgicData", layout);
                    reader.FillActualSegmentToCardStruct(layout);
                    return reader._CristrCardReaderInformation.CardStatus;
                };
                Assert.Equal(CardStatus.VALIDCARD, read());
                File.AppendAllText(Path.Combine("ka_sperr", "ka_sperr.txt"), "3004,3039,1,7,258\n");
                Assert.True(LoaderTests.WatcherRead(() => !reader.IsValidCard()));
                Assert.Equal(CardStatus.LOCKEDCARD, read());
                Assert.Equal(CardReaderCardStatus.CARDINVALID, reader._CristrCardReaderInformation.CardReaderCardStatus);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }
    }
}
