/*
 * Moves card transactions between the local card database and portable files. Export reads
 * unexported rows, or the rows of one earlier export, and writes them into a newly created SQLite
 * .pld file inside one transaction. It then records an export row and stamps its ID on the
 * exported rows; InitDataBase, the list export and BookTransactions must run in that order because
 * they share _targetConnection, _targetName and _updateIDS. Import accepts either such a SQLite
 * file or a pipe-delimited text file, renames it while reading, and stores each transaction unless
 * a matching row already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using CardReader.DataBase;
using CardReader.Application;
using CardReader.Logging;
using CardReader.Card;
using CardReader.Files;

namespace CardReader.Transaction
{
    public class TransactionHelperSQLite : IDisposable
	{
		#region Konstanten
		private DataBaseSettings _sourceSettings;
		
		protected const string _DATABASENAME = "transactionexport";
		protected const string _DATABASEEXT = "pld";
		/// <summary>
		/// Full path of the export file created by InitDataBase; BookTransactions writes it into
		/// the export record.
		/// </summary>
		protected string _targetName = string.Empty;


		#endregion

		#region Member
		/// <summary>
		/// These settings are shared by export and import: InitDataBase sets DB to the new export
		/// file, and the import paths point it at the file being read.
		/// </summary>
		private DataBaseSettings _targetSettings = new DataBaseSettings() { DBType="sqlite",PWD="DB_PASSWORD_PLACEHOLDER"};
		private DatabaseConnectionSQLLite _targetConnection;
		private DataBaseConnectionBase _sourceConnection;
		private TransactionExportTableSchema _tables =  new TransactionExportTableSchema();
		/// <summary>
		/// Comma-separated IDs of the exported transactions, with a trailing comma; the list export
		/// builds it and BookTransactions consumes it.
		/// </summary>
		protected string _updateIDS = string.Empty;
		#endregion

		#region Konstruktor/Destruktor
		public TransactionHelperSQLite()
		{

			_sourceSettings = Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(Settings.DataBaseSettingCollection.AvailableConnections.Local);
			_sourceConnection = DataBaseConnectionHelper.GetConnection(_sourceSettings);

			// A missing source connection is only logged here; the object is still constructed.
			if (_sourceConnection == null)
				Logger_Reader.WriteEntry("sourceconnection cannot establish", _sourceSettings.Host, DebugLevel.Min, "");
 
		}
		#endregion

        #region Transactions Exportieren SQLite
        /// <summary>
        /// File name without directory of the file being imported, used only in import log
        /// messages.
        /// </summary>
        private string filename = string.Empty;

		
		public TransactionInformation GetActualTransactionInfo( )
		{
			TransactionInformation ti= new  TransactionInformation();
			// Counts and sums the rows not yet exported (ExportID null or 0), leaving out OTRAG
			// rows.
			string selstmnt = "Select count(kt_id) as anz, sum(betrag) as sum from vmgkartetransaktionen2 where isnull(exportid,0)=0 and typ != 'OTRAG'";

			if (!_sourceConnection.SendSelectStatement(selstmnt))
			{
				Logger_Reader.WriteEntry("GetActualTransactionInfo", "Error on Statement", DebugLevel.Service);
				return ti;
			}
			// Exactly one aggregate row is expected; in any other case the zeroed default info is
			// returned.
			if (_sourceConnection.ResultSet.Count != 1)
			{
				Logger_Reader.WriteEntry("GetActualTransactionInfo", "Error on Statement", DebugLevel.Service);
				return ti;
			}

			DBRecordSet rs = _sourceConnection.ResultSet[0];
			ti.TransactionAmount = rs.GetDecimalFromRecord("sum");
			ti.TransactionCount = rs.GetIntFromRecord("anz");
			return ti;
			 
		}
		

		protected bool InitDataBase(string target)
		{
			
			bool result = true;
			try
			{
				// Example: reader ID 7 gives transactionexport_7_<yyyyMMddHHmmss>.pld inside
				// target, so each call creates a new file.
				_targetName = Path.Combine(target, _DATABASENAME + "_" + Application_Values_CardReader.ReaderSetting.ID_Settings.ID + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "." + _DATABASEEXT);
				_targetSettings.DB = _targetName;
				_targetConnection = new DatabaseConnectionSQLLite(_targetSettings);

				_targetConnection.CreateDatabase(_targetSettings.DB, _targetSettings.PWD);
				// Creates every table of the export schema in the new file.
				foreach (DataTableBase table in _tables.tables)
				{
					_targetConnection.SendUpdate(table.GetTableStatementCRIFEX());
				}
			}
			catch (Exception ex)
			{
				// Any failure in naming, creating the file or setting up its tables is logged and
				// reported as false.
				Logger_Reader.WriteError(ex, DebugLevel.None);
				result = false;
			}

			return result;
		}

		public TransactionInformation ExportTransactions(string target, long TransID)
		{
			TransactionInformation ti = new TransactionInformation();


			// TransID 0 selects unexported rows; any other value re-reads the rows of that
			// existing export.
			List<CardTransaction> transtoexport = ReadTransactionLocal(TransID);
			if (transtoexport == null)
				return ti;
			// The count is taken from the rows read, before any insert, so it includes rows whose
			// insert later fails.
			ti.TransactionCount = transtoexport.Count;
			if (!InitDataBase(target))
				return new TransactionInformation();

			decimal? ret = ExportTransactions(transtoexport);
			if (ret != null)
			{
				ti.TransactionAmount = (decimal)ret;
				// Booking relies on the _updateIDS and _targetName values left by the two calls
				// above. With a nonzero TransID no new export row is made, and TransID itself
				// becomes ExportID.
				long? exportid = BookTransactions(TransID);
				// A failed booking leaves ExportID at 0, while the count and amount stay filled.
				if (exportid != null) ti.ExportID = (long)exportid;
			}
			return ti;
		}

		public TransactionInformation ExportTransactions(string target)
		{
			return ExportTransactions(target, 0);
		}

		
		protected long? BookTransactions(long exportid)
		{
			long retval = exportid;
			// A new export record is made only for a first export (exportid 0) that inserted at
			// least one row; otherwise exportid is returned unchanged. The trailing comma is
			// dropped first, e.g. "12,15," becomes "12,15", so the list fits the IN clause.
			if (_updateIDS != string.Empty && exportid == 0)
			{
				//BookingGroup
				_updateIDS = _updateIDS.Substring(0, _updateIDS.Length - 1);

				// Records the export file path, with single quotes doubled for the SQL literal.
				string stmnt = "Insert Into vmgExport (Typ,Datum,Von,Pfad) VALUES('TransactionExportAufwerterSQLite',getdate(),'FRM_TransactionExport','" + this._targetName.Replace("'", "''") + "')";

				long newExportID = _sourceConnection.SendInsert(stmnt);

				// An insert ID of 0 counts as failure, and no rows are stamped.
				if (newExportID == 0)
				{
					return null;
				}

				retval = newExportID;

				// Stamping the new ID removes these rows from the unexported set read by
				// ReadTransactionLocal(0) and GetActualTransactionInfo.
				string updstmnt = "Update vmgKarteTransaktionen2 set ExportID = " + retval + " WHERE kt_ID in (" + _updateIDS + ")";

				if (!_sourceConnection.SendUpdate(updstmnt))
				{ 
					return null;
				}

			}
			return retval;

		}

		public decimal? ExportTransactions(List<CardTransaction> transtoexport)
		{
			// Reset so that only rows inserted by this call are booked later.
			_updateIDS = string.Empty;
			// Sommer über die Transaktionen
			decimal retval = 0;

			if (transtoexport == null) return retval;

			//Einfüge-Schleife
			_targetConnection.Connect();
			// All inserts share one target transaction that is ended after the loop; this requires
			// InitDataBase to have set _targetConnection.
			_targetConnection.BeginTransaktion();
			foreach (CardTransaction trans in transtoexport)
			{
                string statement = "INSERT INTO [Trancactions] ([KartenUID],[BelegNr],[InventarNr],[Terminal],[User],[Type],[TransDateTime],[Saldo_alt],[Saldo_neu],[Betrag],[Vorgangszaehler],[Info1],[Info2],[Info3],[Info4],[Info5],[Status],[WVNr],[GUID],[KartenDaten1],[KartenDaten2],[KartenDaten3],[KartenDaten4],[KartenDaten5],[Cashdatum],[syncstatus])  VALUES (@KartenUID,@BelegNr,@InventarNr,@Terminal,@User,@Type,@TransDateTime,@Saldo_alt,@Saldo_neu,@Betrag,@Vorgangszaehler,@Info1,@Info2,@Info3,@Info4,@Info5,@Status,@WVNr,@GUID,@KartenDaten1,@KartenDaten2,@KartenDaten3,@KartenDaten4,@KartenDaten5,@CashDatum,@syncState)";
                
				// The shared parameter builder supplies the column values; @syncState is added
				// here because the export table also has a syncstatus column.
				List<CardReader.DataBase.DB_Parameter> pars = TransactionHelper.GetTransParameter(TransactionHelper.spTransactionType.OtraBookingDate, trans);

				pars.Add(new DB_Parameter() { Name = "@syncState", ParameterWert = trans.SyncState });
				
				long id = _targetConnection.SendInsert(statement,pars,null);
				// A failed insert is logged and skipped, so that row is neither summed nor added
				// to _updateIDS, and it stays unexported.
				if (id <= 0)
				{
					Logger_Reader.WriteEntry("Error on insert", statement, DebugLevel.Min);
					continue;
				}

				_updateIDS += trans.TransactionId + ",";

				// OTRAG rows are exported and booked but not summed. Example: amounts 10, OTRAG 5
				// and 3 return 13, with all three IDs listed.
				switch (trans.Type)
				{
					case "OTRAG":
						break;
					default:
						retval += trans.Amount;
						break;
				}
			}
			_targetConnection.EndTransaktion();
			_targetConnection.Disconnect();

			return retval;

		}


		public List<CardTransaction> ReadTransactionLocal(long id)
		{		//Times 10 000
			List<CardTransaction> transtoexport = new List<CardTransaction>();
			string statement;
			if (id == 0)
			{
				// Without an export ID, at most 10000 unexported rows are read per call, lowest
				// KT_ID first; the remaining rows wait for the next export.
				statement = "select TOP 10000 * from vmgKarteTransaktionen2 WHERE isnull(exportid,0)=0 order by KT_ID";
			}
			else
			{
				statement = "select * from vmgKarteTransaktionen2 WHERE exportid = '" + id + "'";
			}
			// A failed select yields null, which callers treat differently from an empty list.
			if (!_sourceConnection.SendSelectStatement(statement)) return null;

			if (_sourceConnection != null)
			{
                if (_sourceConnection.ResultSet != null)
                {
                    if (_sourceConnection.ResultSet.Count > 0)
                    {

                        for (int i = 0; i < _sourceConnection.ResultSet.Count; i++)
                        {
                            DBRecordSet record = _sourceConnection.ResultSet[i];
                            CardTransaction transaction = TransactionHelper.GetTransaction(record);
                            transtoexport.Add(transaction);
                        }
                    }
                }
                else
                {
                    Logger_Reader.WriteEntry("ReadTransactionLocal", "no result", DebugLevel.None);
                }
			}
			else {
				Logger_Reader.WriteEntry("ReadTransactionLocal", "sourceconnection not available", DebugLevel.None);
			}

			return transtoexport;

		}

		public List<TransactionInformation> GetActualTransactionInfoList()
		{
			List<TransactionInformation> lti = new List<TransactionInformation>();
			// Returns one entry per completed export, joined to its vmgExport row for path and
			// date, again without OTRAG rows.
			string selstmnt = "Select count(t.kt_id) as anz, sum(t.betrag) as sum ,t.exportid,e.Pfad,e.Datum from vmgkartetransaktionen2 t inner join vmgexport e on t.exportid = e.id where t.typ != 'OTRAG' group by t.exportid,e.Pfad,e.Datum";

			if (! _sourceConnection.SendSelectStatement(selstmnt))
			{
				Logger_Reader.WriteEntry("GetActualTransactionInfo", "Error on Statement", DebugLevel.Min);
				return lti;
			}

			if (_sourceConnection.ResultSet.Count < 1)
			{
				Logger_Reader.WriteEntry("GetActualTransactionInfo", "Error on Statement", DebugLevel.Min);
				return lti;
			}

			foreach (KeyValuePair<int, DBRecordSet> kvp in _sourceConnection.ResultSet)
			{
				TransactionInformation ti = new TransactionInformation();
				DBRecordSet rs = kvp.Value;
				// These are unboxing casts, so each column must come back exactly as decimal, int,
				// long and DateTime, or an InvalidCastException is thrown.
				ti.TransactionAmount = (decimal)rs.GetObjectValue("sum");
				ti.TransactionCount = (int)rs.GetObjectValue("anz");
				ti.ExportID = (long)rs.GetObjectValue("exportid");
				ti.FileName = rs.GetValue("Pfad");
				ti.ExportTime = (DateTime)rs.GetObjectValue("Datum");
				lti.Add(ti);
			}
			return lti;
		}


		#endregion

		#region Transactions Importieren SQLite

		/// <summary>
		/// Import tally: TransactionCount_ges is the total read, and the other three counts split
		/// it by outcome.
		/// </summary>
		[ComVisible(true)]
		public struct TransactionImportInformation
		{
			public int TransactionCount_ges;
			public int TransactionCount_imported;
			public int TransactionCount_allready_imported;
			public int TransactionCount_errors;
			public string ErrorMessage;
		}


		public struct TransactionInformation
		{
			public string FileName;
			public int TransactionCount;
			public decimal TransactionAmount;
			public long ExportID;
			public DateTime ExportTime;
		}



		public TransactionImportInformation ImportTransactions(string FilenameWithPath)
		{

			if (!File.Exists(FilenameWithPath))
			{
				// A missing file is reported only through ErrorMessage, with all counts at zero.
				return new TransactionImportInformation() { ErrorMessage="FileNotFound"};
			}

			filename = Path.GetFileName(FilenameWithPath);

			_targetSettings.DB = FilenameWithPath;

			List<CardTransaction> transtoimport;

			string ext = Path.GetExtension(filename).Replace(".","");
			// The extension check is case-sensitive; a .pld file that fails the SQLite test
			// connection is parsed as a text file instead.
			if (ext == _DATABASEEXT)
			{
				using (DatabaseConnectionSQLLite conn = new DatabaseConnectionSQLLite(_targetSettings))
				{
					if (conn.TestConnection())
					{
						transtoimport = GetTransactionsToImportSQLite();

					}
					else
					{
						transtoimport = GetTransactionsToImportTCPos(FilenameWithPath);
					}
				}
			}
			else
			{
				transtoimport = GetTransactionsToImportTCPos(FilenameWithPath);
			}

			TransactionImportInformation importinfo = new TransactionImportInformation();
			
			// A null list from either reader gives all-zero counts and no ErrorMessage.
			if (transtoimport != null)
			{
				importinfo = ImportTransactions(transtoimport);
			}
			return importinfo;

		}

		protected List<CardTransaction> GetTransactionsToImportSQLite()
		{
			List<CardTransaction> transToImport = null;
			string statement = "Select * from Trancactions";
			string originalname = _targetSettings.DB;
			string neworiginalname = originalname + ".imp";
			

			// The file is renamed to a .tmp name while it is read, and the path returned by
			// Filemove is used from here on.
			string tmpCopy = StaticStdLib.Filemove(_targetSettings.DB, _targetSettings.DB + ".tmp");
			_targetSettings.DB = tmpCopy;

			using (DatabaseConnectionSQLLite connTarget = new DatabaseConnectionSQLLite(_targetSettings))
			{
				if (! connTarget.SendSelectStatement(statement))
				{
					Logger_Reader.WriteEntry("GetTransactionsToImportSQLite", "error on select", DebugLevel.Min);
					// On a failed select the file gets its original name back.
					StaticStdLib.Filemove(tmpCopy, originalname);
                    return null;
				}
				if (connTarget.ResultSet != null)
				{
					if (connTarget.ResultSet.Count > 0)
					{

						transToImport = new List<CardTransaction>();
						for (int i = 0; i < connTarget.ResultSet.Count; i++)
						{
							CardTransaction transaction = TransactionHelper.GetTransactionSQLite_exp(connTarget.ResultSet[i]);
							transToImport.Add(transaction);
						}

					}
					// Any non-null result set, even an empty one, marks the file as processed by
					// renaming it to <original>.imp; with no rows the method still returns null.
					StaticStdLib.Filemove(tmpCopy, neworiginalname);
				}
				else
				{
					StaticStdLib.Filemove(tmpCopy, originalname);
					return null;
				}
			}
			

			return transToImport;
		}

		protected List<CardTransaction> GetTransactionsToImportTCPos(string FileNameWithPath)
		{
			string originalname = FileNameWithPath;
			string neworiginalname = FileNameWithPath + ".imp";
			// The file is renamed to a .tmp name for reading, as in the SQLite path.
			string tmpCopy = StaticStdLib.Filemove(FileNameWithPath, FileNameWithPath + ".tmp");

			List<CardTransaction> retval = null;


			char Delimiter = '|';
			List<string[]> transitems = new List<string[]>();
			using (StreamReader TCPosVmgFile = new StreamReader(tmpCopy))
			{
				while (!TCPosVmgFile.EndOfStream)
				{
					// Each non-blank line is one transaction with its fields separated by '|';
					// trailing whitespace is trimmed before splitting.
					string s = TCPosVmgFile.ReadLine().TrimEnd();
					if (s != string.Empty) transitems.Add(s.Split(Delimiter));
				}
			}
			
			retval = new List<CardTransaction>();
			foreach (string[] s in transitems)
			{
				CardTransaction transaction = TransactionHelper.GetTransactionFileArray(s);
				retval.Add(transaction);
			}
			
			// Only a file that produced at least one transaction is renamed to .imp; an empty file
			// gets its old name back and returns an empty list, not null.
			if (retval.Count > 0)
			{
				StaticStdLib.Filemove(tmpCopy, neworiginalname);
				
			}
			else
			{
				StaticStdLib.Filemove(tmpCopy, originalname);
			}
			return retval;
		}


		protected TransactionImportInformation ImportTransactions(List<CardTransaction> Transtoimport)
		{

			List<CardTransaction> transtoimport = Transtoimport;


			TransactionImportInformation result = new TransactionImportInformation() { TransactionCount_ges = Transtoimport.Count};
			
			

			foreach (CardTransaction trans in transtoimport)
			{
				// ImportOneTransaction returns only 0, -1 or 1, so the three counters add up to
				// TransactionCount_ges.
				switch (ImportOneTransaction(trans))
				{
					case 0:
						result.TransactionCount_imported++;
						break;
					case -1:
						result.TransactionCount_errors++;
						break;
					case 1:
						result.TransactionCount_allready_imported++;
						break;
				}
			}

			return result;
		}

		protected int ImportOneTransaction(CardTransaction transtoimport)
		{


			// The cardsKartenFremdsystem setting is read again for every transaction. A numeric
			// value other than 0 turns it on, e.g. "1" is on and "0" or empty is off; a
			// non-numeric value makes Convert.ToInt32 throw.
			_sourceConnection.SendSelectStatement("select Wert from Global where Name = 'cardsKartenFremdsystem'");
			bool useferntropautomatik = false;
			if (_sourceConnection.ResultSet.Count > 0)
			{
				Logger_Reader.WriteEntry("ImportOneTransaction", "cardsKartenFremdsystem vorhanden. Wert: " + _sourceConnection.ResultSet[0].GetValue("Wert"),DebugLevel.Min);
				if (_sourceConnection.ResultSet[0].GetValue("Wert") != string.Empty)
					useferntropautomatik = Convert.ToBoolean(Convert.ToInt32(_sourceConnection.ResultSet[0].GetValue("Wert")));
				else
					useferntropautomatik = false;
			}
            
			// An existing row is matched by GUID, inventory number, card UID (nummer2) and type.
			string vergleichstmnt = "Select kt_id,status FROM vmgkarteTransaktionen2 WHERE guid=@GUID and inventarnr=@InventarNr and nummer2=@KartenUID and typ=@Type";

			List<DB_Parameter> pars = TransactionHelper.GetTransParameter(TransactionHelper.spTransactionType.OtraBookingDate, transtoimport);

			if (useferntropautomatik)
			{
				// With the setting on, the stored procedure call below also receives CreateCard =
				// 1.
				DB_Parameter createCard = new DB_Parameter() { Name = "CreateCard", ParameterWert = "1"};
				pars.Add(createCard);
				Logger_Reader.WriteEntry("ImportOneTransaction", createCard.Name + " hinzugefügt. Wert: " + createCard.ParameterWert, DebugLevel.Min);
			}
			


			if (!_sourceConnection.SendSelectStatement(vergleichstmnt, pars, null))
			{
				Logger_Reader.WriteEntry("ImportOneTransaction", "Error on search if existst", DebugLevel.Min);
				return -1;
			}

			if (_sourceConnection.ResultSet == null)
			{
				Logger_Reader.WriteEntry("ImportOneTransaction", "Error on search if existst", DebugLevel.Min);
				return -1;
			}

			// Only exactly one match counts as existing; no match or several matches fall through
			// to the stored procedure.
			if (_sourceConnection.ResultSet.Count == 1)
			{
				long status = _sourceConnection.ResultSet[0].GetLongFromRecord("status");
				// A stored row with status 2 is completed by an incoming row with status 0, taking
				// over its date, balances and counter. Any other existing match counts as already
				// imported (1).
				if (status == 2 && transtoimport.TransStatus == 0)
				{
					string updstmt = "Update vmgkartetransaktionen2 set Status = " + transtoimport.TransStatus + ",StatusDatum=getdate(),TransDatum=@TransDateTime,alterSaldo= @Saldo_alt ,neuerSaldo=@Saldo_neu ,Zaehler=@Vorgangszaehler where guid=@GUID and inventarnr=@InventarNr and nummer2=@KartenUID and typ=@Type";
					if (!_sourceConnection.SendUpdate(updstmt, pars, null))
					{
						return -1;
					}
					else
					{
						return 0;
					}
				}
				else
					return 1;
			}

			// The procedure name is run through SendSelectStatement with the same parameters, and
			// its first row reports ErrorCode and ErrorMessage.
			string spname = "spCardsStoreTransaction3";

			if (!_sourceConnection.SendSelectStatement(spname, pars, null))
			{
				Logger_Reader.WriteEntry("ImportOneTransaction", "Error on "+spname, DebugLevel.Min);
				return -1;
			}

			if (_sourceConnection.ResultSet.Count > 0)
			{
				DBRecordSet rs = _sourceConnection.ResultSet[0];
				string _errorCode = rs.GetValue("ErrorCode");

				int errorCode;
				// A non-numeric ErrorCode counts as an error without logging; a nonzero code is
				// logged with the file name and card number.
				if (!int.TryParse(_errorCode, out errorCode))
				{
					return -1;
				}

				if (errorCode != 0)
				{
					Logger_Reader.WriteEntry("ImportOneTransaction File:" + this.filename, "Error on "+spname+" " + rs.GetValue("ErrorMessage") + " CardID:" + transtoimport.CardNo2, DebugLevel.Min);
					return -1;
				}


			}
			else
			{
				// A missing result row is logged but still counted as imported (0).
				Logger_Reader.WriteEntry("ImportOneTransaction File:" + this.filename, "Error on "+spname+" SP have no return (Does SP exists) CardID:" + transtoimport.CardNo2, DebugLevel.Min);
			}

			return 0;


		}

		#endregion

		#region IDisposable Member

		public void Dispose()
		{
			// Only the references are cleared; no Disconnect or Dispose is called on the
			// connections here.
			_sourceConnection = null;
			_targetConnection = null;
		}

		#endregion
    }
}
