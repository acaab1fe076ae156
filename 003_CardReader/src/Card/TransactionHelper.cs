/*
 * Converts card transactions between their storage shapes and the CardTransaction object. It reads
 * a transaction from a database record using the main table's column names, or from a record whose
 * columns are named after the stored procedure parameters. It can also read one from a split text
 * line whose fields follow the spTransactionParamter order. In the other direction it builds the
 * parameter list for a stored procedure call, and the spTransactionType value decides how many
 * optional parameter groups are added. All methods are static and share no state, so they can be
 * called in any order.
 */
using CardReader.DataBase;
using CardReader.Extenstions;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CardReader.Card
{
    public static class TransactionHelper
    {
        /// <summary>
        /// The order of these members matters, because GetTransParameter compares them with &gt;=:
        /// Std is 0, WithCardData is 1 and OtraBookingDate is 2, and each later member also
        /// includes the parameter groups of the earlier ones.
        /// </summary>
        public enum spTransactionType {
            Std,
            WithCardData,
            OtraBookingDate
        }

        /// <summary>
        /// Stored Procedure Parameters
        /// </summary>
        public enum spTransactionParamter {
		/// <summary>
		/// The members run in the same order as the fields of a text line in
		/// GetTransactionFileArray. Trancaction_ID is position 0 and KartenDaten5 is position 24,
		/// while CashDatum at 25 is not read from the line.
		/// </summary>
		Trancaction_ID,
		KartenUID,
        BelegNr,
        InventarNr,
         Terminal,
         User,
         Type,
         TransDateTime,
         Saldo_alt,
         Saldo_neu,
         Betrag,
         Vorgangszaehler,
         Info1,
         Info2,
         Info3,
         Info4,
         Info5,
         Status,
         WVNr,
         GUID,
         KartenDaten1,
         KartenDaten2,
         KartenDaten3,
         KartenDaten4,
         KartenDaten5,
         CashDatum,
        }
        /// <summary>
        /// Maps one row of the main transaction table, using its own column names such as KT_ID,
        /// Nummer and neuerSaldo. Unlike the other two readers, it also fills the card database ID
        /// and the card number. KartenDaten4 is never read.
        /// </summary>
        public static CardTransaction GetTransaction(DBRecordSet Values)
        {
            CardTransaction cardTransaction = new CardTransaction();
            cardTransaction.TransactionId = Values.GetLongFromRecord("KT_ID");
            cardTransaction.CardDbId = Values.GetLongFromRecord("K_ID");
            cardTransaction.CardNo = Values.GetLongFromRecord("Nummer");
            cardTransaction.CardNo2 = Values.GetValue("Nummer2");
            cardTransaction.Date = Values.GetDateTimeFromRecord("Datum");
            cardTransaction.Type = Values.GetValue("Typ");
            cardTransaction.User = Values.GetValue("User");
            cardTransaction.VoucherNo = Values.GetValue("BelegNr");
            cardTransaction.Terminal = Values.GetValue("Terminal");
            cardTransaction.Counter = Values.GetLongFromRecord("Zaehler");
            cardTransaction.Amount = Values.GetDecimalFromRecord("Betrag");
            cardTransaction.Balance = Values.GetDecimalFromRecord("neuerSaldo");
            cardTransaction.BalanceOld = Values.GetDecimalFromRecord("alterSaldo");
            cardTransaction.DeviceId = Values.GetValue("InventarNr");
            cardTransaction.TransactionDate = Values.GetDateTimeFromRecord("TransDatum");
            cardTransaction.Info1 = Values.GetValue("Info1");
            cardTransaction.Info2 = Values.GetValue("Info2");
            cardTransaction.Info3 = Values.GetValue("Info3");
            cardTransaction.Info4 = Values.GetValue("Info4");
            cardTransaction.Info5 = Values.GetValue("Info5");
            cardTransaction.GUID = Values.GetValue("GUID");
            cardTransaction.WVNR = Values.GetLongFromRecord("WVNr");
            cardTransaction.TransStatus = Values.GetIntFromRecord("Status");
            cardTransaction.UserGroup = Values.GetLongFromRecord("KartenDaten1");
            cardTransaction.SubGroup = Values.GetLongFromRecord("KartenDaten2");
            cardTransaction.PriceList = Values.GetIntFromRecord("KartenDaten3");
            cardTransaction.SyncState = Values.GetIntFromRecord("SyncStatus");
            cardTransaction.CashDate = Values.GetDateTimeFromRecord("CashDatum");
            cardTransaction.CardUID = Values.GetValue("KartenDaten5");

            // A cash date in year 1900 or year 1 is treated as not set and replaced by the
            // transaction date. A later date is kept, even if it differs from the transaction
            // date.
            if (cardTransaction.CashDate.Year == 1900 || cardTransaction.CashDate.Year==1)
                cardTransaction.CashDate = cardTransaction.TransactionDate;

            return cardTransaction;
        }

        /// <summary>
        /// Builds the named parameters in a fixed order. Std yields 19 parameters, WithCardData
        /// adds five card-data parameters for 24, and OtraBookingDate adds the cash date for 25. No
        /// transaction ID parameter is produced at any level.
        /// </summary>
        public static List<DB_Parameter> GetTransParameter(spTransactionType spType, CardTransaction Transaction)
        {
            List<DB_Parameter> DB_List = new List<DB_Parameter>();
            DB_List.Add(new DB_Parameter() { Name= "@KartenUID", ParameterWert=Transaction.CardNo2 });
            DB_List.Add(new DB_Parameter() { Name = "@BelegNr", ParameterWert = Transaction.VoucherNo });
            DB_List.Add(new DB_Parameter() { Name = "@InventarNr", ParameterWert = Transaction.DeviceId});
            DB_List.Add(new DB_Parameter() { Name = "@Terminal", ParameterWert = Transaction.Terminal });
            DB_List.Add(new DB_Parameter() { Name = "@User", ParameterWert = Transaction.User });
            DB_List.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaction.Type });
            DB_List.Add(new DB_Parameter() { Name = "@TransDateTime", ParameterWert = Transaction.TransactionDate });
            DB_List.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaction.BalanceOld });
            DB_List.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaction.Balance });
            DB_List.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaction.Amount });
            DB_List.Add(new DB_Parameter() { Name = "@Vorgangszaehler", ParameterWert = Transaction.Counter });
            DB_List.Add(new DB_Parameter() { Name = "@Info1", ParameterWert = Transaction.Info1 });
            // Line breaks in Info2 are replaced with "+" so the value is stored on a single line.
            // Info2 must not be null here, because Replace is called on it directly.
            DB_List.Add(new DB_Parameter() { Name = "@Info2", ParameterWert = Transaction.Info2.Replace(Environment.NewLine,"+") });
            DB_List.Add(new DB_Parameter() { Name = "@Info3", ParameterWert = Transaction.Info3 });
            DB_List.Add(new DB_Parameter() { Name = "@Info4", ParameterWert = Transaction.Info4 });
            DB_List.Add(new DB_Parameter() { Name = "@Info5", ParameterWert = Transaction.Info5 });
            DB_List.Add(new DB_Parameter() { Name = "@Status", ParameterWert = Transaction.TransStatus });
            DB_List.Add(new DB_Parameter() { Name = "@WVNr", ParameterWert = Transaction.WVNR });
            DB_List.Add(new DB_Parameter() { Name = "@GUID", ParameterWert = Transaction.GUID });
            if (spType>=spTransactionType.WithCardData)
            {
                DB_List.Add(new DB_Parameter() { Name = "@KartenDaten1", ParameterWert = Transaction.UserGroup });
                DB_List.Add(new DB_Parameter() { Name = "@KartenDaten2", ParameterWert = Transaction.SubGroup });
                DB_List.Add(new DB_Parameter() { Name = "@KartenDaten3", ParameterWert = Transaction.PriceList });
                // KartenDaten4 is always sent as a database null, whatever the transaction holds.
                DB_List.Add(new DB_Parameter() { Name = "@KartenDaten4", ParameterWert = DBNull.Value });
                DB_List.Add(new DB_Parameter() { Name = "@KartenDaten5", ParameterWert = Transaction.CardUID });
            }
            // Because of the >= test, this parameter is only added at the highest enum level.
            if (spType>=spTransactionType.OtraBookingDate)
            {
                DB_List.Add(new DB_Parameter() { Name = "@CashDatum", ParameterWert = Transaction.CashDate });
            }

            return DB_List;
        }

        /// <summary>
        /// Reads a record whose columns carry the stored procedure parameter names, plus
        /// SyncStatus. CardDbId and CardNo are not set here and keep their defaults.
        /// </summary>
        public static CardTransaction GetTransactionSQLite_exp(DBRecordSet Values)
        {
            CardTransaction cardTransaction = new CardTransaction();
            cardTransaction.TransactionId = Values.GetLongFromRecord("Trancaction_ID");
            cardTransaction.CardNo2 = Values.GetValue("KartenUID");
            cardTransaction.VoucherNo = Values.GetValue("BelegNr");
            cardTransaction.DeviceId = Values.GetValue("InventarNr");
            cardTransaction.Terminal = Values.GetValue("Terminal");
            cardTransaction.User = Values.GetValue("User");
            cardTransaction.Type = Values.GetValue("Type");
            cardTransaction.TransactionDate = Values.GetDateTimeFromRecord("TransDateTime");
            cardTransaction.BalanceOld = Values.GetDecimalFromRecord("Saldo_alt");
            cardTransaction.Balance = Values.GetDecimalFromRecord("Saldo_neu");
            cardTransaction.Amount = Values.GetDecimalFromRecord("Betrag");
            cardTransaction.Counter = Values.GetLongFromRecord("Vorgangszaehler");
            cardTransaction.Info1 = Values.GetValue("Info1");
            cardTransaction.Info2 = Values.GetValue("Info2");
            cardTransaction.Info3 = Values.GetValue("Info3");
            cardTransaction.Info4 = Values.GetValue("Info4");
            cardTransaction.Info5 = Values.GetValue("Info5");
            cardTransaction.TransStatus = Values.GetIntFromRecord("Status");
            cardTransaction.WVNR = Values.GetLongFromRecord("WVNr");
            cardTransaction.GUID = Values.GetValue("GUID");
            cardTransaction.UserGroup = Values.GetLongFromRecord("KartenDaten1");
            cardTransaction.SubGroup = Values.GetLongFromRecord("KartenDaten2");
            cardTransaction.PriceList = Values.GetIntFromRecord("KartenDaten3");
            cardTransaction.CardUID = Values.GetValue("KartenDaten5");
            cardTransaction.SyncState = Values.GetIntFromRecord("SyncStatus");
            cardTransaction.CashDate = Values.GetDateTimeFromRecord("CashDatum");
            // Only the year-1 default counts as an unset cash date here, so a year-1900 value is
            // kept as it is.
            if (cardTransaction.CashDate.Year == 1)
                cardTransaction.CashDate= cardTransaction.TransactionDate;

            return cardTransaction;
        }

        /// <summary>
        /// Field 0, the transaction ID position, is skipped because index starts at 1. Each later
        /// field is taken in turn up to field 24, so the array needs at least 25 entries or the
        /// indexer throws. Field 23 (KartenDaten4) is skipped, and a field 25 is never read.
        /// </summary>
        public static CardTransaction GetTransactionFileArray(string[] line)
        {
            int index;
            CardTransaction cardTransaction = new CardTransaction();
            // The card UID column is taken as the text it is, leading zeros included.
            cardTransaction.CardNo2 = line[(index = 1)];
            cardTransaction.VoucherNo = line[++index];
            cardTransaction.DeviceId = line[++index];
            cardTransaction.Terminal = line[++index];
            cardTransaction.User = line[++index];
            cardTransaction.Type = line[++index];

            // The date must match "dd.MM.yyyy HH:mm:ss" exactly under the invariant culture. The
            // outcome is only written to the console and does not stop the method.
            string ADate = line[++index];
            string format = "dd.MM.yyyy HH:mm:ss"; DateTime myDate;
            if (DateTime.TryParseExact(ADate, format, CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out myDate
                ))
            { Console.WriteLine(myDate); }
            else
            {
                Console.WriteLine("Not a date");
            }

            // If parsing failed, TryParseExact has left myDate at DateTime.MinValue, and that
            // value is stored here without any further check.
            cardTransaction.TransactionDate = myDate;
            cardTransaction.BalanceOld = ObjectExtension.Get_Decimal(line[++index]);
            cardTransaction.Balance = ObjectExtension.Get_Decimal(line[++index]);
            cardTransaction.Amount = ObjectExtension.Get_Decimal(line[++index]);
            cardTransaction.Counter = ObjectExtension.Get_Long(line[++index]);
            cardTransaction.Info1 = line[++index];
            cardTransaction.Info2 = line[++index];
            cardTransaction.Info3 = line[++index];
            cardTransaction.Info4 = line[++index];
            cardTransaction.Info5 = line[++index];
            cardTransaction.TransStatus = ObjectExtension.Get_Int(line[++index]);
            cardTransaction.WVNR = ObjectExtension.Get_Long(line[++index]);
            cardTransaction.GUID = line[++index];
            cardTransaction.UserGroup = ObjectExtension.Get_Long(line[++index]);
            cardTransaction.SubGroup = ObjectExtension.Get_Long(line[++index]);
            cardTransaction.PriceList = ObjectExtension.Get_Int(line[++index]);
            index++;// Kartendaten 4
            cardTransaction.CardUID = line[++index];
            // The cash date is always set equal to the transaction date, so a file line cannot
            // carry a separate cash date.
            cardTransaction.CashDate = myDate;

            return cardTransaction;
        }
    }
}
