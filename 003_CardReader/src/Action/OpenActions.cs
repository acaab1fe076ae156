/*
 * Reads and writes card actions for a card reader through two data sources. IActionDao parses
 * semicolon-separated text rows into CardAction objects and formats booked actions back into lines
 * with the same column order for a daily booking file. DravotorActionDao works on the
 * vmgkarteAktionen table. The import methods replace the pending rows (status 0). GetCardActions
 * hands out the next pending action for a card and, unless HasCardActionQuery is set, marks it as
 * taken (status 3). ActionBooked runs the booking stored procedure and writes the action's status
 * back. GetDBParameterFromAction builds that procedure's parameters and also keeps the same values
 * in _Transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using CardReader.Logging;
using System.Data.SQLite;
using CardReader.Files;
using CardReader.Extenstions;
using System.Net;
using System.Data;
using CardReader.DataBase;
using System.Data.SqlClient;

namespace CardReader.Action {
    /// <summary>
    /// File-based action source: each text row holds one action, read by GetActionFromRow, and each
    /// booked action becomes one line of the daily file named by GetBookingFileName.
    /// </summary>
    public class IActionDao : ActionDaoFiles {

        public IActionDao(string Directory) {
            this._directory = Directory;
        }

        /// <summary>
        /// Only the OPENPAYMENT card type is written by this source; every other value, null
        /// included, falls to the default branch and gives false.
        /// </summary>
        protected override bool IsWriteCardType(string cardtype) {
            switch (cardtype) {
                case "OPENPAYMENT":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Expected fields after splitting on ';': 0 card id, 1 valid-from date, 2 lock flag, 3
        /// lock reason, 4 locked-from date, 5 action type, 6 HGrp, 7 UGrp; extra fields are
        /// ignored.
        /// </summary>
        public override CardAction GetActionFromRow(string row) {
            CardAction resultRow = new CardAction() { ActionBaseType = "iaction" };
            try {
                // Quotes are stripped before splitting, so the "" markers that GetBookedLine
                // writes for empty values read back as empty fields.
                row = row.Replace("\"", "");
                string[] rowArr = row.Split(';');
                // The action type is read first, so a row with fewer than six fields throws here
                // and lands in the catch with Status -1.
                resultRow.ActionType = rowArr[5].Get_Int();
                resultRow.CardId = rowArr[0];
                resultRow.GueltigAb = rowArr[1].Get_DateTime("d.m.Y");
                // A non-numeric lock field does not fail the row; TryParse leaves gesp at 0.
                int gesp = 0; int.TryParse(rowArr[2], out gesp);
                resultRow.gesperrt = (SperrFlags)gesp;
                resultRow.SperrGrund = rowArr[3];
                resultRow.GesperrtAb = rowArr[4].Get_DateTime("d.m.Y");
                // Year 1 is DateTime's default value, so a completely locked card without a lock
                // date is treated as locked since yesterday.
                if (resultRow.gesperrt == SperrFlags.Komplett_gesperrt && resultRow.GesperrtAb.Year == 1)
                    resultRow.GesperrtAb = DateTime.Now.AddDays(-1);

                // A lock date after 2011 turns a Chargment into SperrungVermindert; because the
                // default above is yesterday, every completely locked Chargment row without a date
                // also takes this path.
                if (resultRow.GesperrtAb.Year > 2011) {
                    if (resultRow.ActionType == (int)ActionTypes.Chargment)
                        resultRow.ActionType = (int)ActionTypes.SperrungVermindert;
                }
                resultRow.HGrp = rowArr[6].Get_Int();
                resultRow.UGrp = rowArr[7].Get_Int();

                // Status 0 marks a fully parsed row; the catch sets -1 and still returns the
                // partly filled action to the caller.
                resultRow.Status = 0;

            }
            catch (Exception ex) {
                _logger.WriteError(ex, DebugLevel.None);
                resultRow.Status = -1;
            }
            return resultRow;

        }

        /// <summary>
        /// Built from today's date, so every call on the same day returns the same file name.
        /// </summary>
        protected override string GetBookingFileName() {
            return "oaction_" + DateTime.Now.ToString("yyyyMMdd") + "_loader.txt";
        }

        /// <summary>
        /// Writes the fields in the order GetActionFromRow reads them, but slot 1 carries the
        /// execution date instead of the valid-from date, and PriceList is added as a ninth field.
        /// </summary>
        protected override string GetBookedLine(CardAction bookedAction) {
            string delimeter = ";";
            string dtFormat = "dd.MM.yyyy";
            string Row = bookedAction.CardId + delimeter;
            // An execution year before 2013 (for example the default year 1 of an action never
            // executed) is replaced with today's date.
            Row += (bookedAction.DurchGefuehrtAm.Year < 2013 ? DateTime.Now.ToString(dtFormat) : bookedAction.DurchGefuehrtAm.ToString(dtFormat)) + delimeter;
            Row += ((int)bookedAction.gesperrt).ToString() + delimeter;
            // An empty reason is written as two quote characters; a null reason concatenates as
            // nothing, leaving the field empty.
            Row += (bookedAction.SperrGrund == string.Empty ? "\"\"" : bookedAction.SperrGrund) + delimeter;
            // Years 1900 and 1 both mean "no date" and are written as two quote characters.
            Row += (bookedAction.GesperrtAb.Year == 1900 || bookedAction.GesperrtAb.Year == 1 ? "\"\"" : bookedAction.GesperrtAb.ToString(dtFormat)) + delimeter;
            // SperrungVermindert is written back as the literal 1 rather than its own numeric
            // value.
            Row += (bookedAction.ActionType == (int)ActionTypes.SperrungVermindert ? "1" : bookedAction.ActionType.ToString()) + delimeter;
            // Null nullable values concatenate as empty text, so a missing group leaves an empty
            // field.
            Row += bookedAction.HGrp + delimeter;
            Row += bookedAction.UGrp + delimeter;
            Row += bookedAction.PriceList + delimeter;
            // Every line ends with a delimiter before the newline, so splitting it gives a
            // trailing empty field.
            Row += "\n";
            return Row;
        }

        /// <summary>
        /// Intentionally does nothing for this source.
        /// </summary>
        public override void ResetAction(long p) {
            //Nicht Implementiert
        }
    }

    /// <summary>
    /// Database action source on vmgkarteAktionen: the import methods insert pending rows,
    /// GetCardActions takes them one at a time, and ActionBooked books them and stores the final
    /// status.
    /// </summary>
    public class DravotorActionDao : ActionDaoDataBase {


        /// <summary>
        /// Lower bound for GetCardActions: only pending rows whose Aktionszaehler (null counts as
        /// 0) is greater than this value are returned.
        /// </summary>
        public int ActionCounter { get; set; }
        private const string ActionTransFolder = "cardreader";

        /// <summary>
        /// One-shot card filter for GetExecutedActions(); it is cleared as soon as a query has used
        /// it.
        /// </summary>
        protected string keyCard;
        public int ActionsInserted = 0;
        private string ComputerName = Dns.GetHostName();


        public DravotorActionDao()
            : base() {
            // Starting at -1 lets rows with counter 0 or null pass the "greater than" filter in
            // GetCardActions.
            ActionCounter = -1;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null is passed on, and concatenating it yields an empty literal.
        /// </summary>
        private static string SqlEscape(string value) {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Replaces all pending rows with actionrows using hand-built multi-row INSERT statements;
        /// returns true when the connection is offline, because nothing is attempted then.
        /// </summary>
        public Boolean InsertActionRows_old(List<CardAction> actionrows) {
            Boolean result = true;

            if (ConnectionIsOnline) {
                // If deleting the old pending rows fails, the method stops before inserting
                // anything.
                string sqlStoredProcedure = "Delete from vmgkarteAktionen where status =0";
                if (!_CardsConnection.SendUpdate(sqlStoredProcedure)) {
                    return false;
                }
                int rows = 0;
                sqlStoredProcedure = "insert into vmgkarteAktionen ([Keycard],[gueltigAb],[gesperrt],[Sperrgrund],[gesperrtAb],[AktionsArt],[Aktionszaehler],[Typ],[status],[daten1],[daten2],[Preisliste],[daten3],[betrag1],[aktionsnr]) VALUES ";
                foreach (var row in actionrows) {
                    string Values = string.Empty;
                    Values = "(" + "'" + SqlEscape(row.CardId) + "',";
                    // Dates up to year 1900 count as unset and are sent as an empty string; later
                    // dates are sent as yyyy-MM-dd with CONVERT style 120.
                    if (row.GueltigAb.Year > 1900)  //Gueltigab nicht einfüllen wenn datum kleiner 1900
                        Values = Values + "Convert(datetime,'" + row.GueltigAb.ToString("yyyy-MM-dd")+"',120)" + ",";
                    else
                        Values +="'',";
                    Values += (int)row.gesperrt + "," +
                               "'" + SqlEscape(row.SperrGrund) + "',";
                    if (row.GesperrtAb.Year > 1900) //GesperrtAb nicht einfüllen wenn datum kleiner 1900
                        Values = Values + "Convert(datetime,'" + row.GesperrtAb.ToString("yyyy-MM-dd") + "',120)" + ",";
                    else
                        Values += "'',"; 
                    // Values follow the column list exactly: HGrp goes to daten1, UGrp to daten2,
                    // BackBookingNumber to daten3, the amount to betrag1, and status is always 0.
                    Values += row.ActionType + "," +
                            row.ActionCounter + "," +
                            "'" + SqlEscape(row.ActionBaseType) + "'" + "," +
                            "0,'" +
                            row.HGrp + "'" + ",'" +
                            row.UGrp + "'" + "," +
                            (row.PriceList == null ? "null" : "'" + row.PriceList + "'") + ",'" +
                            row.BackBookingNumber + "'" + ",'" +
                            row.AmountToBook.ToString().Replace(",", ".") + "','" +
                            row.ActionNumber
                            + "')";

                    sqlStoredProcedure = sqlStoredProcedure + Values + ",";
                    rows++;
                    // Every 1000 rows the statement is flushed and restarted, since SQL Server
                    // accepts at most 1000 row value expressions in one INSERT ... VALUES; the
                    // result of these intermediate inserts is not checked.
                    if (rows == 1000) {
                        rows = 0;
                        // Drops the comma left after the last value tuple.
                        sqlStoredProcedure = sqlStoredProcedure.Substring(0, sqlStoredProcedure.Length - 1);
                        _CardsConnection.SendInsert(sqlStoredProcedure);
                        sqlStoredProcedure = "insert into vmgkarteAktionen ([Keycard],[gueltigAb],[gesperrt],[Sperrgrund],[gesperrtAb],[AktionsArt],[Aktionszaehler],[Typ],[status],[daten1],[daten2],[Preisliste],[daten3],[betrag1],[aktionsnr]) VALUES ";
                    }
                }
                sqlStoredProcedure = sqlStoredProcedure.Substring(0, sqlStoredProcedure.Length - 1);
                // Only the final batch decides the result: zero or fewer affected rows gives
                // false.
                if (_CardsConnection.SendInsert(sqlStoredProcedure) <= 0) 
                    return false;
            }
            return result;
        }

        /// <summary>
        /// Replaces all pending rows with actionrows through a DataTable and SqlDataAdapter,
        /// keeping one row per card id and action counter; returns false only when the adapter
        /// update throws.
        /// </summary>
        public Boolean InsertActionRows(List<CardAction> actionrows) {
            Boolean result = true;

            if (ConnectionIsOnline) {
                // The delete result is not checked; the insert goes ahead either way.
                string sqlStoredProcedure = "Delete from vmgkarteaktionen where status = 0 ";

                _CardsConnection.SendUpdate(sqlStoredProcedure);

                using SqlConnection cn = new SqlConnection();
                cn.ConnectionString = _CardsConnection.ConnectionString;
                cn.Open();
                using SqlCommand cmd = cn.CreateCommand();
                // Filling with the same status filter supplies the table schema and any pending
                // rows still present after the delete, which the duplicate lookup below checks
                // against.
                cmd.CommandText = "Select * from vmgkarteaktionen where status = 0 ";
                using SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataTable insertTable = new DataTable();
                // The command builder gives the adapter the INSERT command that Update needs for
                // the added rows.
                SqlCommandBuilder scb = new SqlCommandBuilder(adapter);
                adapter.Fill(insertTable);
                // With this key, Rows.Add would throw a ConstraintException on a repeated card and
                // counter pair; the grouping and the Select lookup keep that from happening.
                insertTable.PrimaryKey = new DataColumn[] { insertTable.Columns["Keycard"], insertTable.Columns["Aktionszaehler"] };

                // Groups on card id and counter joined by "-"; for example, rows (C1,5), (C1,5),
                // (C2,7) form two groups, and the log shows vorher 3 nachher 2.
                var d = actionrows.GroupBy(x =>(x.CardId + "-" + x.ActionCounter)).Select(g=> new { test = g.Key, len = g }).ToList();
                Logger_Reader.WriteEntry("Aktionenimport", " dubletten prüfung:( CardId + ActionCounter) vorher : " +actionrows.Count +" nachher "+ d.Count, DebugLevel.Service, String.Empty);
  
                Stopwatch watch = new Stopwatch();
                watch.Start();
                bool continueOuter = false;
                foreach (var item in d) {
                    continueOuter = false;
                    foreach (CardAction row in item.len) {
                  
                    
                        // continueOuter turns true once a group's first row has been added; the
                        // next row of that group is then logged as a duplicate and the group is
                        // left.
                        if (!continueOuter) {
                            // A key already present in the loaded table is logged and skipped
                            // without setting continueOuter, so each further row of that group
                            // gets the same check.
                            DataRow[] watch1 = insertTable.Select("KeyCard='" + SqlEscape(row.CardId) + "' And Aktionszaehler=" + row.ActionCounter);
                            if (watch1.Length != 0) {
                                Logger_Reader.WriteEntry("Aktionenimport", "Aktion bereits durchgeführt! Karte: " + row.CardId + " Actionszähler: " + row.ActionCounter + " Type: " + row.ActionType, DebugLevel.Service, String.Empty);
                                continue;
                            }

                            DataRow insertRow = insertTable.NewRow();
                            insertRow["Keycard"] = row.CardId;
                            // A date up to year 1900 is not assigned, so the column keeps DBNull.
                            if (row.GueltigAb.Year > 1900)  //Gueltigab nicht einfüllen wenn datum kleiner 1900
                                insertRow["gueltigAb"] = row.GueltigAb;
                            insertRow["gesperrt"] = row.gesperrt;
                            insertRow["Sperrgrund"] = row.SperrGrund;
                            if (row.GesperrtAb.Year > 1900)  //GesperrtAb nicht einfüllen wenn datum kleiner 1900
                                insertRow["gesperrtAb"] = row.GesperrtAb;
                            insertRow["AktionsArt"] = row.ActionType;
                            insertRow["Aktionszaehler"] = row.ActionCounter;
                            insertRow["Typ"] = row.ActionBaseType;
                            insertRow["status"] = 0;
                            // Null nullable values become DBNull so the database receives NULL
                            // instead of the conversion failing.
                            insertRow["daten1"] = (row.HGrp == null ? DBNull.Value : (object)row.HGrp);
                            insertRow["daten2"] = (row.UGrp == null ? DBNull.Value : (object)row.UGrp);
                            insertRow["Preisliste"] = (row.PriceList == null ? DBNull.Value : (object)row.PriceList);
                            insertRow["daten3"] = row.BackBookingNumber;
                            insertRow["betrag1"] = row.AmountToBook;
                            insertRow["aktionsnr"] = row.ActionNumber;
                            insertTable.Rows.Add(insertRow);
                            continueOuter = true;
                        }
                        else {
                            Logger_Reader.WriteEntry("Aktionenimport", "Aktion doppelt?? Karte: " + row.CardId + " Actionszähler: " + row.ActionCounter + " Type: " + row.ActionType, DebugLevel.Service, String.Empty);
                            // Only the first action per card and counter is kept; later ones are
                            // dropped on purpose.
                            break; // Wir brauchen nur eine Aktion!  Die zweite ist Absicht(fremdsystemhaftmeldung)
                        }
                    
                    }
                }

                
                
                try {
                    watch.Stop();
                    // Update sends one INSERT per added row; any exception is logged and the
                    // method returns false.
                    adapter.Update(insertTable);
                }
                catch (Exception ex) {
                    Logger_Reader.WriteError(ex, DebugLevel.None);
                    result = false;
                }
            }
            else {
                // When the connection is offline, the method only logs this and still returns
                // true.
                Logger_Reader.WriteEntry("Aktionenimport", "Connection not online", DebugLevel.None, String.Empty);
            }
            return result;
        }

        /// <summary>
        /// Maps one vmgkarteAktionen record to a CardAction; the table's ID goes to TabID, which
        /// the status updates use later.
        /// </summary>
        protected CardAction GetActionFromDBRecord(DBRecordSet set) {
            CardAction ca = new CardAction();
            ca.ActionType = set.GetLongFromRecord("AktionsArt");
            ca.CardId = set.GetValue("Keycard");
            ca.DurchGefuehrtAm = set.GetDateTimeFromRecord("durchgefuehrtAm");
            int gesperrt = set.GetValue("gesperrt").Get_Int();
            ca.gesperrt = (SperrFlags)gesperrt;
            ca.GesperrtAb = set.GetDateTimeFromRecord("gesperrtAb");
            ca.SperrGrund = set.GetValue("Sperrgrund");
            ca.TabID = set.GetLongFromRecord("ID");
            // Null or empty Daten1, Daten2 and Preisliste become null, so a missing value stays
            // distinguishable from 0.
            ca.HGrp = (set.Values["Daten1"] == null || set.Values["Daten1"].SafeString() == string.Empty ? new int?() : set.GetIntFromRecord("Daten1"));
            ca.UGrp = (set.Values["Daten2"] == null || set.Values["Daten2"].ToString() == string.Empty ? new int?() : set.GetIntFromRecord("Daten2"));
            ca.AmountToBook = set.GetDecimalFromRecord("Betrag1");
            // Daten3 is read as BackBookingNumber, mirroring where the import methods store it.
            ca.BackBookingNumber = set.GetIntFromRecord("Daten3");
            ca.PriceList = (set.Values["Preisliste"] == null || set.Values["Preisliste"].SafeString() == string.Empty ? new int?() : set.GetIntFromRecord("Preisliste"));
            ca.ActionNumber = set.GetLongFromRecord("AktionsNr");
            // The counter lands in Zaehler; ActionCounter on the returned action is not set here.
            ca.Zaehler = set.GetIntFromRecord("Aktionszaehler");
            return ca;
        }
        /// <summary>
        /// Sets the one-shot filter and runs the query, limiting the result to this card.
        /// </summary>
        public List<CardAction> GetExecutedActions(string KeyCard) {
            keyCard = KeyCard;
            return GetExecutedActions();
        }
        public List<CardAction> GetExecutedActions() {
            List<CardAction> result = new List<CardAction>();
            if (ConnectionIsOnline) {
                // Statuses 1 and 99 count as executed.
                string sqlStatement = "Select * from vmgKarteAktionen where Status in( 1,99) ";
                if (keyCard != null && keyCard != string.Empty) {
                    sqlStatement += " and Keycard = '" + SqlEscape(keyCard) + "'";
                    // Clearing the filter means the next parameterless call returns executed
                    // actions for all cards.
                    keyCard = string.Empty;
                }
                if (!_CardsConnection.SendSelectStatement(sqlStatement)) {
                    return result;
                }
                // A failed query and an empty result both return the empty list, so callers cannot
                // tell them apart.
                if (_CardsConnection.ResultSet.Count <= 0) {
                    return result;
                }
                foreach (KeyValuePair<int, DBRecordSet> row in _CardsConnection.ResultSet) {
                    var set = row.Value;
                    var ca = GetActionFromDBRecord(set);
                    result.Add(ca);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the next pending action for a card, or null when there is no connection, the
        /// query fails, or no row matches.
        /// </summary>
        public override CardAction GetCardActions(string CardID) {
            CardAction card = null;
            try {
                if (_CardsConnection != null) {
                    if (ConnectionIsOnline) {
                        // Lowest counter first, and for equal counters the highest id; with
                        // counters 2 and 5 pending and ActionCounter -1, the row with counter 2 is
                        // returned.
                        string sqlStatement = "Select top 1 * FROM vmgkarteAktionen WHERE keycard = '" + SqlEscape(CardID) + "' and status=0 and isnull(Aktionszaehler,0) > " + ActionCounter + " order by Aktionszaehler, id desc";
                        if (!_CardsConnection.SendSelectStatement(sqlStatement)) {
                            return card;
                        }
                        // Anything other than exactly one row is treated as "no action".
                        if (_CardsConnection.ResultSet.Count != 1) {
                            return null;
                        }
                        var row = _CardsConnection.ResultSet[0];
                        card = GetActionFromDBRecord(row);
                        // Setting status 3 takes the row out of the status=0 filter, so the next
                        // call moves on; with counters 2 and 5, the second call returns 5.
                        if (!HasCardActionQuery) {
                            sqlStatement = "Update vmgkarteAktionen set status = 3,durchgefuehrtAm=getdate(), inventarnr='" + LoaderID + "' WHERE id = " + card.TabID;
                            if (!_CardsConnection.SendUpdate(sqlStatement)) {
                                // If the status update fails, null is returned even though the row
                                // was read, so it stays pending for the next call.
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Exceptions are only logged; the caller gets whatever card had been read so far,
                // possibly null.
                _logger.WriteError(ex, DebugLevel.None);
            }
            return card;
        }

        /// <summary>
        /// Books one action; returns the result of the final vmgkarteAktionen update, or false when
        /// offline or for action types that do not match a case.
        /// </summary>
        public override Boolean ActionBooked(CardAction Action) {
            Boolean result = false;
            if (ConnectionIsOnline) {
                string sqlStatement = "spCardsStoreTransaction3";
                //cardreader beachtet seite 3 createcard
                List<DB_Parameter> Parameters = GetDBParameterFromAction(Action);
                _CardsConnection.SendSelectStatement("select Wert from Global where Name = 'cardsKartenFremdsystem'");
                Boolean karteNichtInVmgkarte = false;
                if (_CardsConnection.ResultSet.Count > 0) {
                    // An empty Wert means false; a non-empty value is read as an integer, any
                    // nonzero number means true, and non-numeric text throws.
                    if (_CardsConnection.ResultSet[0].GetValue("Wert") != string.Empty)
                        karteNichtInVmgkarte = Convert.ToBoolean(Convert.ToInt32(_CardsConnection.ResultSet[0].GetValue("Wert")));
                    else
                        karteNichtInVmgkarte = false;
                }
                // When the global flag is set, a CreateCard parameter with value 1 is added to the
                // procedure call.
                if (karteNichtInVmgkarte) {
                    DB_Parameter dbparameter = new DB_Parameter();
                    dbparameter.Name = "CreateCard";
                    dbparameter.ParameterWert = "1";
                    Parameters.Add(dbparameter);
                }

                switch (Action.ActionType) {
                    case (long)ActionTypes.Booking:
                    case (long)ActionTypes.Chargment:
                    case (long)ActionTypes.SperrungVermindert:
                        // The procedure and the vmgkarte update run only for Status 1; other
                        // statuses skip straight to the status update.
                        if (Action.Status == 1) {
                            int sperrflag = 0;
                            // Only a complete lock writes gesperrt=1 on the card; every other flag
                            // writes 0.
                            if (Action.gesperrt == SperrFlags.Komplett_gesperrt) {
                                sperrflag = 1;
                            }
                            // When the stored procedure fails, its statement, parameters and card
                            // id go to CReateSQLIteOTRa, and booking continues.
                            if (!_CardsConnection.SendSelectStatement(sqlStatement, Parameters, null)) {
                                CReateSQLIteOTRa(sqlStatement, Parameters, Action.CardId);
                            }
                            // The card row is matched on nummer2 against the action's card id; the
                            // result of this update is ignored.
                            sqlStatement = "update vmgkarte set BearbeitetAm=getdate(),BearbeitetVon = '" + LoaderID + "' ,gesperrt=" + sperrflag + ",gesperrtAb=convert(datetime,'" + Action.GesperrtAb.ToString("yyyy-MM-dd HH:mm:ss") + "',120) where nummer2 = '" + SqlEscape(Action.CardId) + "'";
                            _CardsConnection.SendUpdate(sqlStatement);
                        }
                        // For these types the action's status is written back whatever it is, so a
                        // non-1 status closes the row without running the procedure.
                        string sqlStatement2 = "update vmgkarteAktionen set status =" + Action.Status +
                            ",durchgefuehrtAm=getdate(),durchgefuehrtVon='" + LoaderID + "' where id = " + Action.TabID;
                        return _CardsConnection.SendUpdate(sqlStatement2);
                    case (long)ActionTypes.Sperrung:
                    case (long)ActionTypes.Kartensperrung:
                        // Lock actions are booked only with Status 1; any other status breaks out
                        // of the switch and the method returns false.
                        if (Action.Status == 1) {
                            if (!_CardsConnection.SendSelectStatement(sqlStatement, Parameters, null)) {
                                CReateSQLIteOTRa(sqlStatement, Parameters, Action.CardId);
                            }
                            sqlStatement2 = "update vmgkarteAktionen set status =" + Action.Status +
                                ",durchgefuehrtAm=getdate(),durchgefuehrtVon='" + LoaderID + "' where id = " + Action.TabID;
                            return _CardsConnection.SendUpdate(sqlStatement2);
                        }
                        break;
                }
            }
            return result;
        }


        private void CReateSQLIteOTRa(string statement, List<DB_Parameter> parameter, string cardid) {

            List<List<DB_Parameter>> dbparameters = new List<List<DB_Parameter>>();
            dbparameters.Add(parameter);
        }

        private void CreateOpenTransactionFileThread() {

        }
        /// <summary>
        /// Rebuilds the same 25 procedure parameters, in the same order as
        /// GetDBParameterFromAction, from a FileTransaction; the Details keys read here are all
        /// ones that GetDBParameterFromAction stores, and a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        private List<DB_Parameter> GetParameterFromFileTransaction(FileTransaction trans) {
            List<DB_Parameter> Parameters = new List<DB_Parameter>();
            DB_Parameter d1 = new DB_Parameter() { Name = "@KartenUID", ParameterWert = trans.CardID };
            List<DB_Parameter> ListPara = new List<DB_Parameter>();

            ListPara.Add(d1);

            Guid GuID = Guid.NewGuid();
            string BelegNr = StaticStdLib.GetBelegNr(true, LoaderID);
            ListPara.Add(new DB_Parameter { Name = "@BelegNr", ParameterWert = trans.Details["@BelegNr"] });
            ListPara.Add(new DB_Parameter { Name = "@InventarNr", ParameterWert = trans.Details["@InventarNr"] });
            ListPara.Add(new DB_Parameter { Name = "@Terminal", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@User", ParameterWert = ComputerName });
            // The transaction date serves as both @TransDateTime and @CashDatum.
            ListPara.Add(new DB_Parameter { Name = "@TransDateTime", ParameterWert = trans.TransDate });
            ListPara.Add(new DB_Parameter { Name = "@Vorgangszaehler", ParameterWert = trans.Details["@Vorgangszaehler"] });
            ListPara.Add(new DB_Parameter { Name = "@Info1", ParameterWert = trans.Details["@Info1"] });
            ListPara.Add(new DB_Parameter { Name = "@Info2", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info3", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info4", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info5", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@GUID", ParameterWert = trans.Details["@GUID"] });
            int status = 1;
            ListPara.Add(new DB_Parameter { Name = "@Status", ParameterWert = status });
            ListPara.Add(new DB_Parameter { Name = "@WVNr", ParameterWert = string.Empty });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten1", ParameterWert = trans.Details["@KartenDaten1"] });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten2", ParameterWert = trans.Details["@KartenDaten2"] });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten3", ParameterWert = trans.Details["@KartenDaten3"] });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten4", ParameterWert = DBNull.Value });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten5", ParameterWert = trans.Details["@KartenDaten5"] });
            ListPara.Add(new DB_Parameter { Name = "@Type", ParameterWert = trans.Type });
            ListPara.Add(new DB_Parameter { Name = "@Saldo_alt", ParameterWert = trans.Details["@Saldo_alt"] });
            ListPara.Add(new DB_Parameter { Name = "@Saldo_neu", ParameterWert = trans.Details["@Saldo_neu"] });
            ListPara.Add(new DB_Parameter { Name = "@Betrag", ParameterWert = trans.Amount });
            ListPara.Add(new DB_Parameter { Name = "@CashDatum", ParameterWert = trans.TransDate });
            return ListPara;
        }

        /// <summary>
        /// Builds the parameter list for spCardsStoreTransaction3 and mirrors the values into a new
        /// _Transaction.
        /// </summary>
        private List<DB_Parameter> GetDBParameterFromAction(CardAction Action) {
            DB_Parameter param = new DB_Parameter() { Name = "@KartenUID", ParameterWert = Action.CardId };
            string actionType = string.Empty;
            // Booking, Chargment and SperrungVermindert share the code AKTUM; any type not listed
            // leaves the code empty.
            switch (Action.ActionType) {
                case (long)ActionTypes.Booking:
                case (long)ActionTypes.Chargment:
                case (long)ActionTypes.SperrungVermindert:
                    actionType = "AKTUM";
                    break;
                case (long)ActionTypes.Kartensperrung:
                    actionType = "AKTAC";
                    break;
                case (long)ActionTypes.Sperrung:
                    actionType = "AKTWW";
                    break;
            }
            List<DB_Parameter> ListPara = new List<DB_Parameter>();
            ListPara.Add(param);

            Guid GuID = Guid.NewGuid();
            // A new receipt number is requested from LoaderID on every call.
            string BelegNr = StaticStdLib.GetBelegNr(true, LoaderID);
            ListPara.Add(new DB_Parameter { Name = "@BelegNr", ParameterWert = BelegNr });
            ListPara.Add(new DB_Parameter { Name = "@InventarNr", ParameterWert = LoaderID });
            ListPara.Add(new DB_Parameter { Name = "@Terminal", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@User", ParameterWert = ComputerName });
            ListPara.Add(new DB_Parameter { Name = "@TransDateTime", ParameterWert = DateTime.Now });
            ListPara.Add(new DB_Parameter { Name = "@Vorgangszaehler", ParameterWert = Action.ProgressCounter });
            ListPara.Add(new DB_Parameter { Name = "@Info1", ParameterWert = Action.TabID });
            ListPara.Add(new DB_Parameter { Name = "@Info2", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info3", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info4", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@Info5", ParameterWert = "" });
            ListPara.Add(new DB_Parameter { Name = "@GUID", ParameterWert = GuID });
            int status = 1;
            ListPara.Add(new DB_Parameter { Name = "@Status", ParameterWert = status });
            ListPara.Add(new DB_Parameter { Name = "@WVNr", ParameterWert = string.Empty });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten1", ParameterWert = Action.HGrp });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten2", ParameterWert = Action.UGrp });
            // A missing price list is sent as 0, while the transaction details below keep the raw
            // null.
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten3", ParameterWert = (Action.PriceList == null ? 0 : Action.PriceList) });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten4", ParameterWert = DBNull.Value });
            ListPara.Add(new DB_Parameter { Name = "@KartenDaten5", ParameterWert = Action.KeyCardUID });
            ListPara.Add(new DB_Parameter { Name = "@Type", ParameterWert = actionType });
            // The old balance is derived from the current one, e.g. ActualAmount 50 and
            // AmountToBook 20 give Saldo_alt 30, Saldo_neu 50 and Betrag 20.
            ListPara.Add(new DB_Parameter { Name = "@Saldo_alt", ParameterWert = Action.ActualAmount - Action.AmountToBook });
            ListPara.Add(new DB_Parameter { Name = "@Saldo_neu", ParameterWert = Action.ActualAmount });
            ListPara.Add(new DB_Parameter { Name = "@Betrag", ParameterWert = Action.AmountToBook });
            ListPara.Add(new DB_Parameter { Name = "@CashDatum", ParameterWert = DateTime.Now });

            // Each call replaces the previous transaction, so _Transaction always reflects the
            // last action that was prepared.
            _Transaction = new FileTransaction();
            _Transaction.Amount = (decimal)Action.AmountToBook;
            _Transaction.CardID = Action.CardId;
            _Transaction.Type = actionType;
            Dictionary<string, object> details = new Dictionary<string, object>();
            details.Add("@KartenDaten1", Action.HGrp);
            details.Add("@KartenDaten2", Action.UGrp);
            details.Add("@KartenDaten3", Action.PriceList);
            details.Add("@KartenDaten5", Action.KeyCardUID);
            details.Add("@Info1", Action.TabID);
            details.Add("@Vorgangszaehler", Action.ProgressCounter);
            details.Add("@BelegNr", BelegNr);
            details.Add("@InventarNr", LoaderID);
            details.Add("@User", ComputerName);
            details.Add("@Saldo_alt", Action.ActualAmount - Action.AmountToBook);
            details.Add("@Saldo_neu", Action.ActualAmount);
            // The @GUID detail is filled from HGrp, while the parameter list above carries the
            // freshly created Guid.
            details.Add("@GUID", Action.HGrp);
            _Transaction.Details = details;
            return ListPara;
        }

        /// <summary>
        /// Holds the FileTransaction built by the most recent GetDBParameterFromAction call.
        /// </summary>
        FileTransaction _Transaction;
        bool withbalance = false;

        /// <summary>
        /// Unlike IActionDao, every card type is accepted; the type only decides withbalance, which
        /// is false just for ONLYUID.
        /// </summary>
        protected override bool IsWriteCardType(string cardtype) {
            withbalance = cardtype != "ONLYUID";
            return true;
        }

    }
}
