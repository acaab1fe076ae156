/*
 * Builds the loader's card model by combining what the reader reports with the card's database
 * record, then writes balances back to the card and books transactions through the DAO.
 * GetCombinedCard picks one of four builders by the reader's structure type and fills in the
 * configured limit and deposit where the builder found none. It then folds the card's pending
 * transactions into the model, and a pending amount can make an invalid card valid again.
 * BookOpenTransaction writes those pending amounts to the card and confirms them, while
 * MakeRealTransaktion writes a new balance and books a regular transaction. StartPayoutSecurity
 * and StopPayoutSecurity bracket a payout by blocking the card and flagging it in the database,
 * and they share PayoutCardInfo between them.
 */
namespace CardReader.Card
{
    using CardReader.Action;
    using CardReader.Application;
    using CardReader.DataBase;
    using CardReader.Device;
    using CardReader.Extenstions;
    using CardReader.Files;
    using CardReader.Interfaces;
    using CardReader.Interfaces.Net;
    using CardReader.Logging;
    using CardReader.Settings;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    public class CardHelperCardsAdministration : CardHandlingLoader_Base
    {
        /// <summary>
        /// Reset at the start of every GetCombinedCard and set to true only when a negative pending
        /// amount makes an invalid card valid again.
        /// </summary>
        protected bool RefundSecurity_Activated = false;

        public CardHelperCardsAdministration()
        {
        }

        /// <summary>
        /// Three customer settings use the group-access DAO and every other setting uses
        /// CardDao_Cards2. All later reads and bookings in this class go through the chosen DAO.
        /// </summary>
        protected override void InitDataBase()
        {
            switch (CardReader.Application.Application_Values_CardReader.ReaderSetting.DBSettings.DbSetting)
            {
                case DataBaseSettingCollection.DataBaseCustomer.siemens:
                case DataBaseSettingCollection.DataBaseCustomer.Gruppenberechtigung:
                case DataBaseSettingCollection.DataBaseCustomer.neueKarteErlaubt:
                    this._CardDao = new CardDao_GroupAccess();
                    break;

                default:
                    this._CardDao = new CardDao_Cards2();
                    break;
            }
        }

        protected override void InitReader()
        {
            // The reader type and port come from the reader settings, and HelperStatus is copied
            // from the device status right after initialisation.
            this._CardReader = new ElroRo_Net();
            Settings_Reader readerSettings = CardReader.Application.Application_Values_CardReader.ReaderSetting.ReaderSettings;
            this._CardReader.InitReader(readerSettings.Type, readerSettings.Port, false);
            this.HelperStatus = this._CardReader.DeviceStatus;
        }

        protected void LogCardValues(CardReaderCardInformation Cardinformation, DBRecordSet ResultSet)
        {
            // One log entry holds both sides, so a mismatch between reader data and DB data can be
            // seen in a single line.
            string message = "ReaderInfo:" + Cardinformation.ToString();
            message = message + "| DB_Record:" + ResultSet.ToString();
            Logger_Reader.WriteEntry("GetCard", message, DebugLevel.None, "");
        }

        /// <summary>
        /// Each card read goes through this method, and the reader info decides which builder
        /// interprets the DB record.
        /// </summary>
        protected override DravotorLoaderCard GetCombinedCard(CardReaderCardInformation Cardinformation, DBRecordSet ResultSet)
        {
            this.LogCardValues(Cardinformation, ResultSet);
            // This starting object is returned only when the structure type matches none of the
            // four cases. It then carries only ActionBooked and the defaults applied below.
            DravotorLoaderCard card = new DravotorLoaderCard
            {
                ActionBooked = (int)Cardinformation.ActionBooked
            };
            switch (Cardinformation.StructType)
            {
                case CardInformationType.LEGICCOMMON:
                    card = this.GetLegicCard(Cardinformation, ResultSet);
                    break;

                case CardInformationType.NurCardID:
                case CardInformationType.ONLYUID:
                    // UID-only cards, like LEGICASM cards below, allow a negative end balance in
                    // MakeRealTransaktion. Nothing in this class sets the flag back to false.
                    this._NegativSaldoAvalaible = true;
                    card = this.GetOnlineCard(Cardinformation, ResultSet);
                    break;

                case CardInformationType.OPENPAYMENT:
                    card = this.GetOpenPaymentCard(Cardinformation, ResultSet);
                    break;

                case CardInformationType.LEGICASM:
                    this._NegativSaldoAvalaible = true;
                    card = this.GetLegic_CYRETIXCard(Cardinformation, ResultSet);
                    break;
            }
            // When no record came back, the previous lastResultSet is kept.
            if (ResultSet != null)
            {
                this.lastResultSet = (DBRecordSet)ResultSet.Clone();
            }
            CardHandlerSettings cardSettings = CardReader.Application.Application_Values_CardReader.ReaderSetting.CardSettings;
            card.ActionBooked = (int)Cardinformation.ActionBooked;
            // A zero here means the builder found no usable limit, either because parsing failed
            // or because the DB holds 0, so the configured maximum loading amount applies. The
            // deposit check below works the same way.
            if (card.MaxSaldo == 0M)
            {
                card.MaxSaldo = cardSettings.MaxLoadingAmount;
            }
            if (card.CardCaution == 0M)
            {
                card.CardCaution = cardSettings.Caution;
            }
            // The flag is cleared before the pending transactions are read so that it describes
            // only this card.
            this.RefundSecurity_Activated = false;
            this.FillOpenTransactions(ref card, Cardinformation);
            // This branch runs only for an invalid card that has a pending amount. For example, a
            // card locked in the DB with a pending sum of -5.00 becomes valid with the refund flag
            // set. A positive sum also makes the card valid, but only when its first unsettled ID
            // is above zero.
            if (!(card.Valid || (card.OpenTransactionAmount == null)))
            {
                if (card.OpenTransactionAmount.TransAmount < 0M)
                {
                    card.Valid = true;
                    this.RefundSecurity_Activated = true;
                }
                else if (card.OpenTransactionAmount.TransID > 0L)
                {
                    card.Valid = true;
                }
            }
            // The UID always comes from the current reader info, whichever builder ran.
            card.CardUID = this.ActualCardInfo.UID;
            // History is fetched only when the central database connection is reported online and
            // the card is valid.
            if (this.OnlineRechable() && card.Valid)
            {
                card.CardHistory = this.GetTransactionHistory(card.CardID);
            }
            card.User = this.GetUser(ResultSet);
            return card;
        }

        protected bool OnlineRechable()
        {
            // True only when the settings mark the central connection as available.
            return (CardReader.Application.Application_Values_CardReader.ReaderSetting.DBSettings.IsOnline(CardReader.Settings.DataBaseSettingCollection.AvailableConnections.Central));
        }

        /// <summary>
        /// Loads pending transactions for the card. A pending entry the card already carries
        /// (reader progress counter one past it and reader balance equal to its end balance) is
        /// confirmed in the DB at once and left out of OpenTransactions. All others are summed into
        /// OpenTransactionAmount, keyed by the first unsettled ID.
        /// </summary>
        protected void FillOpenTransactions(ref DravotorLoaderCard card, CardReaderCardInformation Cardinformation)
        {
            List<CardTransactions> list = this._CardDao.GetOtras(card.CardID);
            if ((list != null) && (list.Count != 0))
            {
                // The loop walks the original list, so removing confirmed entries from this
                // separate copy does not disturb the iteration.
                card.OpenTransactions = new List<CardTransactions>(list);
                OpenTransaction openAmount = new OpenTransaction();
                openAmount.TransAmount = 0M;
                foreach (CardTransactions openTransaction in list)
                {
                    // Example: the reader shows counter 8 and a balance of 1250 cents, and the
                    // entry has counter 7 and an end balance of 1250 cents. The card already holds
                    // this booking, so it is confirmed with its start balance (end balance minus
                    // amount) and counter 8.
                    if ((Cardinformation.ProgressCounter == (openTransaction.ProgressCounter + 1L)) && (Cardinformation.Balance == openTransaction.TransEndSaldoCent))
                    {
                        this._CardDao.BookOtra(openTransaction.TransActionID, openTransaction.TransEndsaldo - openTransaction.TransAmount, ((int)openTransaction.ProgressCounter) + 1, openTransaction.TransAmount);
                        card.OpenTransactions.Remove(openTransaction);
                    }
                    else
                    {
                        openAmount.TransAmount += openTransaction.TransAmount;
                        // Only the first unsettled ID is kept. If every entry was confirmed, the
                        // ID keeps its initial value and OpenTransactionAmount is not assigned.
                        if (openAmount.TransID == 0L)
                        {
                            openAmount.TransID = openTransaction.TransActionID;
                        }
                    }
                }
                if (openAmount.TransID != 0L)
                {
                    card.OpenTransactionAmount = openAmount;
                }
            }
        }

        protected override List<CardTransactions> GetTransactionHistory(string CardID)
        {
            return (this._CardDao.GetTransactionHistory(CardID));
        }

        protected DravotorLoaderCard GetOpenPaymentCard(CardReaderCardInformation readerinfo, DBRecordSet DBCard)
        {
            // The reader reports the balance in cents, so 1234 becomes 12.34.
            DravotorLoaderCard card = new DravotorLoaderCard {
                CardID = readerinfo.CardId,
                Saldo = Convert.ToDecimal((decimal)(((decimal)readerinfo.Balance) / 100M)),
                User = this.GetUser(DBCard),
                ProgressCounter = (long)readerinfo.ProgressCounter
            };
            decimal debitLimit = 0M;
            // A missing or unparsable limit becomes 0, which GetCombinedCard later replaces with
            // the configured maximum loading amount.
            if (!decimal.TryParse(DBCard.GetValue("DebitLimit"), out debitLimit))
            {
                debitLimit = 0M;
            }
            card.MaxSaldo = debitLimit;
            decimal caution = 0M;
            if (!decimal.TryParse(DBCard.GetValue("KartenKaution"), out caution))
            {
                caution = 0M;
            }
            card.CardCaution = caution;
            card.CardCategory = CardCategory.EMPLOYEECARD;
            // The group is looked up by main and sub group. When no group is found, the card is
            // returned at once as invalid and skips every check below.
            DBRecordSet validSet = this._CardDao.GetValidSet(new object[] { readerinfo.MainGroup, readerinfo.SubGroup });
            if (validSet == null)
            {
                Logger_Reader.WriteEntry("GetValidCard", "Valid Main-Subgroup not found! Main:" + readerinfo.MainGroup + " Sub:" + readerinfo.SubGroup, DebugLevel.Service, "");
                card.Valid = false;
                card.ValidText = "no Group found for Maingroup=" + readerinfo.MainGroup + " subgroup=" + readerinfo.SubGroup;
                return card;
            }
            string validText = string.Empty;
            long groupId = 0L;
            if (!long.TryParse(validSet.GetValue("ID"), out groupId))
            {
                groupId = 0L;
            }
            // An error code that cannot be parsed counts as a locked card, and the raw value is
            // kept in the text.
            SPErrorCodes errorCode = SPErrorCodes.LockedCard;
            if (!Enum.TryParse<SPErrorCodes>(DBCard.GetValue("ErrorCode"), out errorCode))
            {
                validText = "ErrorCode false:" + DBCard.GetValue("ErrorCode");
                errorCode = SPErrorCodes.LockedCard;
            }
            // A "-1" in keycardeinzug marks a guest card, and a locked guest card with a zero
            // balance can be bought. Otherwise a group ID of 0 or one that cannot be parsed makes
            // the card a cost-centre card.
            if (validSet.GetValue("keycardeinzug") == "-1")
            {
                card.CardCategory = CardCategory.GUESTCARD;
                if ((card.Saldo == 0M) && (readerinfo.CardStatus == CardStatus.LOCKEDCARD))
                {
                    card.BuyAbleCard = true;
                }
            }
            else if (!(groupId > 0L))
            {
                card.CardCategory = CardCategory.COSTCENTERCARD;
                validText = "CostCenterCard";
            }
            bool valid = true;
            // Unknown cards are inserted into the DB.
            if (errorCode == SPErrorCodes.NotInDB)
            {
                validText = "ErrorCode NotInDB";
                // Only a successful insert lifts the code to ValidCard. If the insert fails,
                // NotInDB stays and the card is found invalid below.
                if (this.InsertCard(readerinfo, DBCard))
                {
                    errorCode = SPErrorCodes.ValidCard;
                }
            }
            // First matching reason wins: cost-centre, then the DB error code, then reader
            // status, then locked card status.
            if (card.CardCategory == CardCategory.COSTCENTERCARD)
            {
                validText = "costcentercard";
                valid = false;
            }
            else if (errorCode != SPErrorCodes.ValidCard)
            {
                validText = "ErrorCode " + errorCode;
                valid = false;
            }
            else if ((readerinfo.CardReaderCardStatus != CardReaderCardStatus.NOERROR) && (readerinfo.CardReaderCardStatus != CardReaderCardStatus.CARDPRESENT))
            {
                validText = "KartenleserStatus - NOK";
                valid = false;
            }
            else if (readerinfo.CardStatus == CardStatus.LOCKEDCARD)
            {
                validText = "CardStatus lockedcard";
                valid = false;
            }
            card.ValidText = validText;
            card.Valid = valid;
            return card;
        }

        /// <summary>
        /// Only the UID is read from the card, so the balance, limit and category all come from the
        /// DB record.
        /// </summary>
        protected DravotorLoaderCard GetOnlineCard(CardReaderCardInformation readerinfo, DBRecordSet DBCard)
        {
            DravotorLoaderCard card = new DravotorLoaderCard {
                CardID = readerinfo.CardId
            };
            CardCategory category = CardCategory.EMPLOYEECARD;
            // When both flags are "1", the guest flag wins over the cost-centre flag.
            if (DBCard.GetValue("GastKarte") == "1")
            {
                category = CardCategory.GUESTCARD;
            }
            else if (DBCard.GetValue("KstKarte") == "1")
            {
                category = CardCategory.COSTCENTERCARD;
            }
            card.CardCategory = category;
            SPErrorCodes locked = SPErrorCodes.LockedCard;
            if (!Enum.TryParse<SPErrorCodes>(DBCard.GetValue("ErrorCode"), out locked))
            {
                locked = SPErrorCodes.LockedCard;
            }
            decimal debitLimit = 0M;
            if (!decimal.TryParse(DBCard.GetValue("DebitLimit"), out debitLimit))
            {
                debitLimit = 0M;
            }
            card.MaxSaldo = debitLimit;
            decimal saldo = 0M;
            if (!decimal.TryParse(DBCard.GetValue("Saldo"), out saldo))
            {
                saldo = 0M;
            }
            card.Saldo = saldo;
            bool valid = true;
            // A locked guest card with a zero DB balance is buyable. It still ends up invalid
            // below, because its code is not ValidCard.
            if (((locked == SPErrorCodes.LockedCard) && (category == CardCategory.GUESTCARD)) && (saldo == 0M))
            {
                card.BuyAbleCard = true;
            }
            // A DB code other than ValidCard always makes the card invalid. A valid cost-centre
            // card stays valid only in cash-register mode (KassenModus).
            if (locked != SPErrorCodes.ValidCard)
            {
                card.ValidText = "Datenbank ungültig";
                valid = false;
            }
            else if (category == CardCategory.COSTCENTERCARD)
            {
                card.ValidText = "Kostenstellenkarte";
                if (!CardReader.Application.Application_Values_CardReader.KassenModus)
                {
                    valid = false;
                }
            }
            card.Valid = valid;
            return card;
        }

        /// <summary>
        /// The category is taken straight from the reader's value, not from the DB record.
        /// </summary>
        protected DravotorLoaderCard GetLegicCard(CardReaderCardInformation readerinfo, DBRecordSet DBCard)
        {
            DravotorLoaderCard card = new DravotorLoaderCard {
                CardID = readerinfo.CardId,
                Saldo = Convert.ToDecimal((decimal)(((decimal)readerinfo.Balance) / 100M)),
                ProgressCounter = (long)readerinfo.ProgressCounter,
                CardCategory = (CardCategory)readerinfo.CardCategory
            };
            decimal debitLimit = 0M;
            if (!decimal.TryParse(DBCard.GetValue("DebitLimit"), out debitLimit))
            {
                debitLimit = 0M;
            }
            card.MaxSaldo = debitLimit;
            SPErrorCodes locked = SPErrorCodes.LockedCard;
            if (!Enum.TryParse<SPErrorCodes>(DBCard.GetValue("ErrorCode"), out locked))
            {
                locked = SPErrorCodes.LockedCard;
            }
            decimal caution = 0M;
            if (!decimal.TryParse(DBCard.GetValue("KartenKaution"), out caution))
            {
                caution = 0M;
            }
            card.CardCaution = caution;
            bool valid = true;
            // These checks are not exclusive, and each later failure overwrites ValidText. So the
            // reader-status text wins over the DB text, which wins over the cost-centre text.
            if (card.CardCategory == CardCategory.COSTCENTERCARD)
            {
                if (!CardReader.Application.Application_Values_CardReader.KassenModus)
                {
                    valid = false;
                }
                card.ValidText = "Kostenstellenkarte";
            }
            if (locked != SPErrorCodes.ValidCard)
            {
                valid = false;
                card.ValidText = "Datenbankgültigkeit";
            }
            if (readerinfo.CardReaderCardStatus != CardReaderCardStatus.NOERROR)
            {
                card.ValidText = "KartenleserStatus-NOK";
                valid = false;
            }
            // Balance here is the raw reader value in cents, so this tests for an empty purse just
            // as a test on Saldo would.
            if (((locked == SPErrorCodes.LockedCard) && (card.CardCategory == CardCategory.GUESTCARD)) && (readerinfo.Balance == 0M))
            {
                card.BuyAbleCard = true;
            }
            card.Valid = valid;
            return card;
        }

        protected DravotorLoaderCard GetLegic_CYRETIXCard(CardReaderCardInformation readerinfo, DBRecordSet DBCard)
        {
            DravotorLoaderCard card = new DravotorLoaderCard {
                CardID = readerinfo.CardId,
                Saldo = Convert.ToDecimal((decimal)(((decimal)readerinfo.Balance) / 100M)),
                ProgressCounter = (long)readerinfo.ProgressCounter
            };
            decimal debitLimit = 0M;
            if (!decimal.TryParse(DBCard.GetValue("DebitLimit"), out debitLimit))
            {
                debitLimit = 0M;
            }
            card.MaxSaldo = debitLimit;
            SPErrorCodes locked = SPErrorCodes.LockedCard;
            if (!Enum.TryParse<SPErrorCodes>(DBCard.GetValue("ErrorCode"), out locked))
            {
                locked = SPErrorCodes.LockedCard;
            }
            // An unknown card is inserted, and only a successful insert turns it into a valid
            // card.
            if (locked == SPErrorCodes.NotInDB)
            {
                if (this.InsertCard(readerinfo, DBCard))
                {
                    locked = SPErrorCodes.ValidCard;
                }
            }
            decimal caution = 0M;
            if (!decimal.TryParse(DBCard.GetValue("KartenKaution"), out caution))
            {
                caution = 0M;
            }
            CardCategory category = CardCategory.EMPLOYEECARD;
            card.CardCaution = caution;
            bool valid = true;
            // The reader's KSActiv flag marks a cost-centre card and skips the DB and
            // reader-status checks that follow.
            if (readerinfo.KSActiv)
            {
                card.ValidText = "Kostenstellenkarte";
                category = CardCategory.COSTCENTERCARD;
                if (!CardReader.Application.Application_Values_CardReader.KassenModus)
                {
                    valid = false;
                }
            }
            else if (locked != SPErrorCodes.ValidCard)
            {
                card.ValidText = "Datenbank nok";
                valid = false;
            }
            else if (readerinfo.CardReaderCardStatus != CardReaderCardStatus.NOERROR)
            {
                card.ValidText = "ReaderStatus";
                valid = false;
            }
            // This lookup uses a third key of 0 beside the main and sub group. When no group is
            // found, the category and validity are left as they are.
            DBRecordSet set = this._CardDao.GetValidSet(new object[] { readerinfo.MainGroup, readerinfo.SubGroup, 0 });
            if (set != null)
            {
                // A guest card needs both the keycardeinzug marker and price list 6.
                if ((set.GetValue("keycardeinzug") == "-1") && (readerinfo.PriceList == 6))
                {
                    category = CardCategory.GUESTCARD;
                }
                // A "0" in cashallowed makes the card invalid whatever was decided above.
                if (set.GetValue("cashallowed") == "0")
                {
                    card.ValidText = "Blacklist - not allowed";
                    valid = false;
                }
            }
            // The DB cost-centre flag changes only the category and text, not validity.
            if (DBCard.GetValue("KstKarte") == "1")
            {
                card.ValidText = "Kostenstellenkarte";
                category = CardCategory.COSTCENTERCARD;
            }
            card.BuyAbleCard = this.IsCYRETIXGuestCard(readerinfo, card);
            card.CardCategory = category;
            card.Valid = valid;
            return card;
        }

        /// <summary>
        /// Returns true only when the reader balance is zero and the memory value string holds a
        /// matching tmpf entry. The memory string is read from _ActualCardInfo, while the balance
        /// comes from readerinfo.
        /// </summary>
        private bool IsCYRETIXGuestCard(CardReaderCardInformation readerinfo, DravotorLoaderCard RetCard)
        {
            bool flag = false;
            if ((this._ActualCardInfo.MemoryValueString != null) && (this._ActualCardInfo.MemoryValueString.Length > 0))
            {
                // Example: "x=1|TMPF=C7" splits into two parts. The second is lowercased to
                // "tmpf=c7", and "c7" is parsed as hex, which gives 0xc7 and a match.
                string[] strArray = this._ActualCardInfo.MemoryValueString.Split(new char[] { '|' });
                foreach (string str in strArray)
                {
                    if (str.ToLower().StartsWith("tmpf"))
                    {
                        int num;
                        // A failed parse leaves num at 0, so that part cannot match.
                        int.TryParse(str.ToLower().Replace("tmpf=", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out num);
                        if (num == 0xc7)
                        {
                            flag = true;
                        }
                    }
                }
            }
            if ((readerinfo.Balance == 0M) & flag)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when an entry has no positive ID or a card write fails. Otherwise it returns
        /// the DAO booking result. Each entry is written to the card before it is confirmed in the
        /// DB, and entries confirmed before a failure stay booked.
        /// </summary>
        public override int BookOpenTransaction(DravotorLoaderCard Card)
        {
            int result;
            DravotorLoaderCard card = Card;
            // With more than one pending entry, each is written and booked on its own. With one
            // entry or none, the combined OpenTransactionAmount is used and must be set.
            if ((Card.OpenTransactions != null) && (Card.OpenTransactions.Count > 1))
            {
                // Larger amounts go first. For example, a saldo of 3.00 with entries +10, +2 and
                // -5 writes 1300, then 1500, then 1000 cents.
                List<CardTransactions> list = Card.OpenTransactions.OrderByDescending<CardTransactions, decimal>(el => el.TransAmount).ToList<CardTransactions>();
                decimal balanceCent = Card.Saldo * 100M;
                // This is the balance before the current entry, which is also what
                // FillOpenTransactions passes to BookOtra (end balance minus amount).
                decimal transEndsaldo = Card.Saldo;
                int bookResult = 0;
                foreach (CardTransactions transactions in list)
                {
                    balanceCent += transactions.TransAmount * 100M;
                    if (transactions.TransActionID <= 0L)
                    {
                        return -1;
                    }
                    int progressCounter = 0;
                    int writeResult = this.CardReaderSetBalance(balanceCent, "");
                    if (writeResult != 0)
                    {
                        return -1;
                    }
                    if (this._ActualCardInfo.StructType != CardInformationType.ONLYUID)
                    {
                        // The counter is read from the reader after the write and incremented.
                        // UID-only cards pass 0.
                        progressCounter = this._CardReader.ActualInfo.ProgressCounter + 1;
                    }
                    int otraResult = this._CardDao.BookOtra(transactions.TransActionID, transEndsaldo, progressCounter, transactions.TransAmount);
                    // A negative amount is a payout, so any booking that did not fail ends payout
                    // security with success.
                    if ((otraResult != -1) && (transactions.TransAmount < 0M))
                    {
                        this.StopPayoutSecurity(true);
                    }
                    // The loop returns 1 if any booking returned 1, and 0 otherwise.
                    if (otraResult == 1)
                    {
                        bookResult = 1;
                    }
                    transEndsaldo += transactions.TransAmount;
                }
                result = bookResult;
            }
            else
            {
                // The amount is in cents: a saldo of 5.00 with a pending 2.50 writes 750.
                decimal amount = (card.Saldo + card.OpenTransactionAmount.TransAmount) * 100M;
                if (card.OpenTransactionAmount.TransID <= 0L)
                {
                    return -1;
                }
                int progressCounter = 0;
                int writeResult = this.CardReaderSetBalance(amount, "");
                if (writeResult != 0)
                {
                    return -1;
                }
                decimal endSaldo = card.Saldo;
                if (this._ActualCardInfo.StructType != CardInformationType.ONLYUID)
                {
                    // For cards that carry a balance, the saldo passed to BookOtra comes from the
                    // current card info in cents divided by 100, not from card.Saldo.
                    endSaldo = Convert.ToDecimal((decimal)(((decimal)this._ActualCardInfo.Balance) / 100M));
                    progressCounter = this._ActualCardInfo.ProgressCounter + 1;
                }
                OpenTransaction openTransactionAmount = card.OpenTransactionAmount;
                int otraResult = this._CardDao.BookOtra(openTransactionAmount.TransID, endSaldo, progressCounter, card.OpenTransactionAmount.TransAmount);
                if ((otraResult != -1) && (card.OpenTransactionAmount.TransAmount < 0M))
                {
                    this.StopPayoutSecurity(true);
                }
                result = otraResult;
            }
            return result;
        }

        protected override bool MakeRealTransaktion(DravotorLoaderTransaction transactiontoBook)
        {
            DravotorLoaderTransaction transaction = transactiontoBook;
            // Status "1" or "0" reflects whether the system is online, and "2" marks a transaction
            // whose card write failed or could not be computed.
            string status = CardReader.Application.Application_Values_CardReader.ReaderSetting.DBSettings.OnlineSystem ? "1" : "0";
            int writeResult = 1;
            // Cost-centre cards are never written to and count as a successful write.
            if (transaction.Card.CardCategory != CardCategory.COSTCENTERCARD)
            {
                decimal? endSaldo = transaction.EndSaldo;
                if (!endSaldo.HasValue)
                {
                    Logger_Reader.WriteMessage("MakeTransaction", "Endsaldo couldn´t be calculated");
                    status = "2";
                }
                else
                {
                    // When negative balances are not allowed, a negative end balance writes 0 to
                    // the card instead and records the wanted value as SaldoNeg.
                    if ((endSaldo.GetValueOrDefault() < 0M) && !this._NegativSaldoAvalaible)
                    {
                        transaction.AddDetail("SaldoNeg", transaction.EndSaldo);
                        writeResult = this.CardReaderSetBalance(0M, transaction.Card.CardUID);
                        if (writeResult != 0)
                        {
                            Logger_Reader.WriteMessage("MakeTransaction", "couldn´t write to card ErrorCode:" + writeResult);
                            status = "2";
                        }
                        else
                        {
                            // The card's progress counter follows every successful write so that
                            // later bookings line up with the reader.
                            transactiontoBook.Card.ProgressCounter += 1L;
                        }
                    }
                    else if (status != "2")
                    {
                        endSaldo = transactiontoBook.EndSaldo;
                        writeResult = this.CardReaderSetBalance(endSaldo.Value * 100M, transaction.Card.CardUID);
                        if (writeResult != 0)
                        {
                            Logger_Reader.WriteMessage("MakeTransaction", "couldn´t write to card ErrorCode:" + writeResult);
                            status = "2";
                        }
                        else
                        {
                            transactiontoBook.Card.ProgressCounter += 1L;
                        }
                    }
                }
            }
            else
            {
                writeResult = 0;
            }
            // In cash-register mode (KassenModus) a failed write stops here without booking.
            // Otherwise the transaction is booked with status "2".
            if (status == "2")
            {
                this.TransactionStatus |= TransactionResult.HasError;
                if (CardReader.Application.Application_Values_CardReader.KassenModus)
                {
                    return false;
                }
            }
            string loaderId = CardReader.Application.Application_Values_CardReader.ReaderSetting.ID_Settings.ID;
            // Details already supplied by the caller are kept, except Status, which is always set
            // to this method's result.
            if (!transactiontoBook.Detail.ContainsKey("MainGroup"))
            {
                transaction.AddDetail("MainGroup", this._ActualCardInfo.MainGroup);
            }
            if (!transactiontoBook.Detail.ContainsKey("SubGroup"))
            {
                transaction.AddDetail("SubGroup", this._ActualCardInfo.SubGroup);
            }
            if (!transactiontoBook.Detail.ContainsKey("PriceList"))
            {
                transaction.AddDetail("PriceList", this._ActualCardInfo.PriceList);
            }
            if (!transactiontoBook.Detail.ContainsKey("GUID"))
            {
                transaction.AddDetail("GUID", Guid.NewGuid());
            }
            if (!transactiontoBook.Detail.ContainsKey("cashier"))
            {
                transaction.AddDetail("cashier", CardReader.Application.Application_Values_CardReader.ReaderSetting.ID_Settings.User);
            }
            if (!transactiontoBook.Detail.ContainsKey("BelegNr"))
            {
                transaction.AddDetail("BelegNr", StaticStdLib.GetBelegNr(true, loaderId));
            }
            if (!transactiontoBook.Detail.ContainsKey("LoaderID"))
            {
                transaction.AddDetail("LoaderID", loaderId);
            }
            if (!transactiontoBook.Detail.ContainsKey("Status"))
            {
                transaction.AddDetail("Status", status);
            }
            else if (transaction.Detail["Status"].SafeString() != status)
            {
                transactiontoBook.Detail["Status"] = status;
            }
            object cuidDetail = transaction.GetDetail("CUID");
            // A missing, empty or "0" CUID is replaced by the reader's hex UID converted to a
            // number.
            if ((cuidDetail == null) || (cuidDetail.ToString() == string.Empty) || (cuidDetail.ToString() == "0"))
            {
                long cardUid = this._ActualCardInfo.UID.HexString_To_Long();
                transaction.AddDetail("CUID", cardUid);
                if (status == "2")
                {
                    Logger_Reader.WriteMessage("MakeTransaction", "Create openTransaction: " + writeResult + "For Card:" + transactiontoBook.Card.CardID);
                }
            }
            // When the DB booking fails on an electronic purse, the result follows the card write.
            // In cash-register mode, FileWriteOK is added and a failed write returns false.
            if (!this._CardDao.BookTransaktion(transaction))
            {
                this.TransactionStatus |= TransactionResult.BookResult_DB_Error;
                if (!this._CardReader.ElectronicPurse)
                {
                    return false;
                }
                if (CardReader.Application.Application_Values_CardReader.KassenModus)
                {
                    try
                    {
                        this.TransactionStatus |= TransactionResult.FileWriteOK;
                        if (writeResult != 0)
                        {
                            this.TransactionStatus |= TransactionResult.CardWriteError;
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        this.TransactionStatus |= TransactionResult.CardWriteError;
                    }
                }
            }
            return (writeResult == 0);
        }

        public void CreateOpenTransactionFileThread(DravotorLoaderTransaction transactiontoBook)
        {
            FileTransaction transaction = new FileTransaction
            {
                Amount = transactiontoBook.Amount,
                CardID = transactiontoBook.Card.CardID,
                TransDate = DateTime.Now,
                Type = transactiontoBook.Type.ToString(),
                Details = transactiontoBook.Detail
            };
            // Only electronic purses have a balance and progress counter to record with the
            // transaction.
            if (this._CardReader.ElectronicPurse)
            {
                transaction.Details.Add("alterSaldo", transactiontoBook.Card.Saldo);
                transaction.Details.Add("VZ", transactiontoBook.Card.ProgressCounter);
            }
            // A non-empty CUID is converted from hex and stored on the transaction as
            // KartenDaten5.
            string str = transactiontoBook.GetDetail("CUID").SafeString();
            if (str != string.Empty)
            {
                long num = str.HexString_To_Long();
                transactiontoBook.AddDetail("KartenDaten5", num);
            }
        }

        public override List<CardTransactions> GetOtras(string CardID)
        {
            List<CardTransactions> list = this._CardDao.GetOtras(CardID);
            return list;
        }

        public override List<CardTransactions> GetOtras()
        {
            List<CardTransactions> list = this._CardDao.GetOtras();
            return list;
        }

        public override string[] GetTransactionNotes()
        {
            return (this._CardDao.GetTransactionNotes());
        }

        protected CardUser GetUser(DBRecordSet DBCard)
        {
            CardUserGroup userGroup;
            // An access level that cannot be parsed gives a user with group NONE, and the PIN is
            // passed through as read.
            if (!Enum.TryParse<CardUserGroup>(DBCard.GetValue("Berechtigungsebene"), out userGroup))
            {
                userGroup = CardUserGroup.NONE;
            }
            string pin = DBCard.GetValue("PIN");
            return new CardUser(userGroup, pin);
        }

        /// <summary>
        /// Books an inventory transaction with no card write, adding the standard details
        /// unconditionally. It returns the DAO result.
        /// </summary>
        public override bool BookInventory(DravotorLoaderTransaction transactiontoBook)
        {
            string status = CardReader.Application.Application_Values_CardReader.ReaderSetting.DBSettings.OnlineSystem ? "1" : "0";
            string loaderId = CardReader.Application.Application_Values_CardReader.ReaderSetting.ID_Settings.ID;
            transactiontoBook.AddDetail("MainGroup", this._ActualCardInfo.MainGroup);
            transactiontoBook.AddDetail("SubGroup", this._ActualCardInfo.SubGroup);
            transactiontoBook.AddDetail("GUID", Guid.NewGuid());
            transactiontoBook.AddDetail("cashier", CardReader.Application.Application_Values_CardReader.ReaderSetting.ID_Settings.User);
            transactiontoBook.AddDetail("BelegNr", StaticStdLib.GetBelegNr(true, loaderId));
            transactiontoBook.AddDetail("LoaderID", loaderId);
            transactiontoBook.AddDetail("Status", status);
            return this._CardDao.BookTransaktion(transactiontoBook);
        }

        /// <summary>
        /// The card info is saved before the card is blocked, so StopPayoutSecurity can unblock the
        /// same card later.
        /// </summary>
        public override void StartPayoutSecurity()
        {
            this.SaveActualCardForTransaction();
            this.SaveActualCardForPayout();
            // The valid-to date is read before the reader call and is passed to the DB only for
            // OPENPAYMENT and LEGICASM cards. Other structure types are blocked on the reader but
            // not flagged in the DB.
            DateTime validTo = this._ActualCardInfo.ValidTo;
            this.EnableNewInfo = false;
            this._CardReader.BlockUndBlockCard(SperrFlags.Komplett_gesperrt);
            switch (this._ActualCardInfo.StructType)
            {
                case CardInformationType.ONLYUID:
                case CardInformationType.LEGICCOMMON:
                    this._CardDao.MarkCard_TransactionInProgress(this._ActualCardInfo.CardId);
                    break;

                case CardInformationType.OPENPAYMENT:
                case CardInformationType.LEGICASM:
                    this._CardDao.MarkCard_TransactionInProgress(this._ActualCardInfo.CardId, new DateTime?(validTo));
                    break;
            }
        }

        private void SaveActualCardForPayout()
        {
            // With an empty reader, PayoutCardInfo keeps the card from the previous payout.
            if (this._CardReader.ActualInfo.CardReaderCardStatus != CardReaderCardStatus.READEREMPTY)this.PayoutCardInfo = this.ActualCardInfo;
        }

        public override void StopPayoutSecurity(bool Success)
        {
            // The DB flag is always cleared with the outcome. The card is unblocked only on
            // success, using the info saved at the start, so after a failure it stays blocked.
            this._CardDao.MemarcateCard_TransactionInProgress(this._ActualCardInfo.CardId, Success);
            this.EnableNewInfo = false;
            if (Success)
            {
                this._CardReader.BlockUndBlockCard(SperrFlags.Nicht_gesperrt, this.PayoutCardInfo);
            }
        }
    }
}
