/*
 * Reads and writes card data through stored procedures and SQL on the SQL Server tables vmgKarte
 * and vmgKarteTransaktionen2, using the _DataBaseConnection inherited from CardDaoBase. The
 * constructor checks which transaction procedure exists, and that choice decides both the name
 * BookTransaktion calls and how many parameters GetStandartParameter builds for it.
 * BookTransaktion turns one loader transaction into an ordered list of parameter sets, one per
 * booking row, and sends each set to that procedure. GetOtras, GetTransactionHistory and BookOtra
 * work on stored transaction rows. The Mark and Memarcate methods XOR status bits on the card row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CardReader.DataBase;
using CardReader.Card;
using CardReader.Logging;
using CardReader.Extenstions;
using System.Data;
using CardReader.Application;
using CardReader.Files;

namespace CardReader.Card
{
    /// <summary>
    /// Every method reads results from the connection's ResultSet after each statement, so a method
    /// reads the rows of one select before it sends the next statement. BookOtra, for example,
    /// reads the PFAND row's betrag and kt_id before it reuses the connection for the update.
    /// </summary>
    public class CardDao_Cards2 : CardDaoBase
    {
        /// <summary>
        /// When not null, _CardID filters GetOtras() by Nummer2. GetOtras(string) sets it for one
        /// call and clears it afterwards, and GetOtras() also clears it once it has built a list.
        /// </summary>
        protected string _CardID;
        protected DateTime? _DateTime;

        public override DBRecordSet GetCard(string CardID)
        {
            // @CardSaldo is NULL when no balance is known. The first result row is returned, or
            // null if the select fails or gives no row.
            DB_Parameter uid = new DB_Parameter() { Name = "@KartenUID", ParameterWert = CardID };
            DB_Parameter balance = new DB_Parameter() { Name = "@CardSaldo" };
			if (this._Balance.HasValue)
			{
				balance.ParameterWert = this._Balance;
			}
			else
			{
				balance.ParameterWert = DBNull.Value;
			}
            List<DB_Parameter> param = new List<DB_Parameter>();
            param.Add(uid);
            param.Add(balance);
			string sp = "spCardsGetCardInfo";
            if (!_DataBaseConnection.SendSelectStatement(sp, param, null))
            {
                Logger_Reader.WriteEntry("GetCardDB", "Select Error", DebugLevel.Service, "");
                return null;
            }
            if (_DataBaseConnection.ResultSet.Count < 1)
            {
                return null;
            }
            return _DataBaseConnection.ResultSet[0];
        }
		
		/// <summary>
		/// Starts as spCardsStoreTransaction3, and the constructor may switch it to
		/// spCardsStoreTransaction. BookTransaktion sends every booking row to this name and passes
		/// the name to OTRAHelperSQLite when a booking fails.
		/// </summary>
		private string StoredProcedure = "spCardsStoreTransaction3";
		
		private bool SP2Available = false;
		private bool SP3Available = false;


        /// <summary>
        /// Looks up StoredProcedure in dbo.sysobjects as a procedure. If the first lookup finds it,
        /// SP3Available is set and the name stays. Otherwise the same lookup is sent again. If that
        /// fails or returns no row, the name falls back to spCardsStoreTransaction with both flags
        /// false. If it returns a row, SP2Available is set and the name stays. The field
        /// initializer runs before this body, so the lookup starts from the
        /// spCardsStoreTransaction3 name.
        /// </summary>
        public CardDao_Cards2()
        {
			if(!_DataBaseConnection.SendSelectStatement("select  * from dbo.sysobjects where id = object_id(N'[dbo].[" + StoredProcedure + "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1") || _DataBaseConnection.ResultSet.Count < 1)
			{
				if(!_DataBaseConnection.SendSelectStatement("select  * from dbo.sysobjects where id = object_id(N'[dbo].[" + StoredProcedure + "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1"))
				{
					StoredProcedure = "spCardsStoreTransaction";
				}
				else
				{
					if(_DataBaseConnection.ResultSet.Count < 1)
					{
						StoredProcedure = "spCardsStoreTransaction";					
					}
					else
					{
						SP2Available = true;						
					}
				}
			}
			else
			{
				SP3Available = true;
			}
			
        }

        /// <summary>
        /// Lists every row that spCardsGetCardTransactions returns for the card, each mapped by
        /// ReadTransaction. A failed select gives an empty list, not null, unlike GetOtras.
        /// </summary>
        public override List<CardTransactions> GetTransactionHistory(string CardID)
        {
            string sp = "spCardsGetCardTransactions";
            List<CardTransactions> ct_lst = new List<CardTransactions>();
            List<DB_Parameter> param = new List<DB_Parameter>();
            param.Add(new DB_Parameter() { Name = "@KartenUID", ParameterWert = CardID });
            if (!_DataBaseConnection.SendSelectStatement(sp, param, null))
            {
                return ct_lst;
            }
            foreach (KeyValuePair<int, DBRecordSet> row in _DataBaseConnection.ResultSet)
            {
                ct_lst.Add(ReadTransaction(row.Value));
            }
            return ct_lst;
        }

		/// <summary>
		/// Marks transaction OtraID with _TransactionStatus and resets ExportId to 0. It writes
		/// alterSaldo = actualSaldo and neuerSaldo = actualSaldo + amount, so actualSaldo 20 with
		/// amount -15 stores 20 and 5. Returns -1 when this update fails and 0 when it succeeds
		/// with no linked PFAND row. _TransactionStatus is concatenated into the SQL text as a
		/// number.
		/// </summary>
		public override int BookOtra(long OtraID,decimal actualSaldo,int ProgressCounter,decimal amount)
		{
			bool returntValue = true;

			//Save Otra as Successfull

			DB_Parameter transId = new DB_Parameter() { Name = "@TransId", ParameterWert = OtraID };
			DB_Parameter oldsaldo =  new DB_Parameter() { Name = "@oldsaldo", ParameterWert = actualSaldo };
			DB_Parameter newsaldo =  new DB_Parameter() { Name = "@newsaldo", ParameterWert = actualSaldo + amount };
			DB_Parameter progress =  new DB_Parameter() { Name = "@ProgressCounter", ParameterWert = ProgressCounter };
			List<DB_Parameter> param1 = new List<DB_Parameter>();
			param1.Add(transId);
			param1.Add(newsaldo);
			param1.Add(oldsaldo);
			param1.Add(progress);
			string updateString=@"Update vmgkartetransaktionen2 set Status = "+_TransactionStatus+",ExportId=0,   StatusDatum=getdate(),TransDatum=getDate(),alterSaldo= @oldsaldo ,neuerSaldo= @newsaldo ,Zaehler=@ProgressCounter where kt_id = @TransId";
			
			if(!_DataBaseConnection.SendUpdate(updateString,param1,null))
			{
				returntValue = false;
			}
			else
			{
				//Get if there is old book of Pfand and Update
				
				//save Otra2 as Success					
					
				string newPfandBook = @"select kt_id,betrag from vmgKarteTransaktionen2 where typ = 'PFAND' and  guid = (select guid from vmgKarteTransaktionen2 where kt_id="+OtraID+"and typ like 'RUE%') ";
				// Looks for a PFAND row with the same guid as OtraID, provided OtraID's row has a
				// typ starting with RUE. If one is found, that PFAND row gets the same status with
				// alterSaldo = actualSaldo - betrag and neuerSaldo = actualSaldo, so actualSaldo
				// 20 and betrag 3 store 17 and 20. A failed or empty select leaves the result at
				// 0.
				if(this._DataBaseConnection.SendSelectStatement(newPfandBook, null, null))
				{
					if(this._DataBaseConnection.ResultSet.Count>0)
					{
						decimal pfand = this._DataBaseConnection.ResultSet[0].GetDecimalFromRecord("betrag");
						transId = new DB_Parameter() { Name = "@TransId", ParameterWert=this._DataBaseConnection.ResultSet[0].GetLongFromRecord("kt_id")};
						oldsaldo =  new DB_Parameter() { Name = "@oldsaldo", ParameterWert = actualSaldo - pfand };
						newsaldo =  new DB_Parameter() { Name = "@newsaldo", ParameterWert = actualSaldo };
						progress =  new DB_Parameter() { Name = "@ProgressCounter", ParameterWert = ProgressCounter };
						param1.Clear();
						param1.Add(transId);
						param1.Add(newsaldo);
						param1.Add(oldsaldo);
						param1.Add(progress);
						updateString=@"Update vmgkartetransaktionen2 set Status = "+_TransactionStatus+",ExportId=0,   StatusDatum=getdate(),TransDatum=getDate(),alterSaldo= @oldsaldo ,neuerSaldo= @newsaldo ,Zaehler=@ProgressCounter where kt_id = @TransId";
						this._DataBaseConnection.SendUpdate(updateString,param1,null);
						
						// 1 reports that a linked PFAND row was found and its update was sent.
						return 1;
					}
				}
			}
			
			return returntValue? 0:-1;
		}

        /// <summary>
        /// Always logs and returns null. This DAO answers no group lookups, and the log text points
        /// to the reader configuration instead.
        /// </summary>
        public override DBRecordSet GetValidSet(object[] Parameter)
        {
            Logger_Reader.WriteEntry("GetValidSet", "CardHandler search for groups but false function. Please look into app.ini customer- or the lizenz of reader", DebugLevel.None, "");
            return null; 
        }

        /// <summary>
        /// Inserts a vmgKarte row for a new card. gueltigAb, gesperrtAb and ausgestelltAm all take
        /// today at midnight, and gueltigBis takes a fixed end date. Values must contain the keys
        /// Balance, DebitLimit, UID, UserID and ProgressCounter, because the dictionary indexer
        /// throws for a missing key. The ?? fallbacks only cover keys that are present with a null
        /// value. Returns true when SendInsert reports at least one row.
        /// </summary>
        public override bool InsertCard(DBRecordSet CardSet, Dictionary <string,string> Values)
        {
            DB_Parameter GueltigBis, GueltigVon;
            GueltigBis = new DB_Parameter() { Name = "@GueltigBis", ParameterWert = new DateTime(2035, 12, 31, 0, 0, 0) };
            DateTime gueltig = DateTime.Now;
            GueltigVon = new DB_Parameter() { Name = "@GueltigVon", ParameterWert = new DateTime(gueltig.Year, gueltig.Month, gueltig.Day, 0, 0, 0) };
            // Replce Dezimalzeichencomma

            string saldo = Values["Balance"].ToString();
            // Balance and DebitLimit are sent as strings, so "12,50" is sent as "12.50".
            saldo = saldo.Replace(',', '.');

            string debit = Values["DebitLimit"].ToString();
            debit = debit.Replace(',', '.');

            string uid = Values["UID"] ?? string.Empty;
            // The UID goes into the SQL text as a 0x binary literal, not as a parameter. Any
            // character outside 0-9, a-f and A-F rejects the card before the insert. An empty UID
            // passes this check, because Any finds no character to test.
            if (uid.Any(c => !Uri.IsHexDigit(c)))
            {
                Logger_Reader.WriteEntry("Insert Card", "Error on insert Card", DebugLevel.Service, "");
                return false;
            }
            
            List<DB_Parameter> param = new List<DB_Parameter>();
            param.Add(GueltigBis);
            param.Add(GueltigVon);
            param.Add(new DB_Parameter() { Name = "@DebitBetrag", ParameterWert = debit });
            param.Add(new DB_Parameter() { Name = "@Saldo", ParameterWert = saldo });
            param.Add(new DB_Parameter() { Name = "@Nummer2", ParameterWert = Values["UserID"] ?? string.Empty });
            param.Add(new DB_Parameter() { Name = "@Vorgangszaehler", ParameterWert = Values["ProgressCounter"] });
            param.Add(new DB_Parameter() { Name = "@AngelegtVon", ParameterWert = Application_Values_CardReader.ReaderSetting.ID_Settings.ID ?? string.Empty });

            // KA_ID and Debit are fixed at 1, gesperrt at 0 and Status at 1. AngelegtAm and
            // SyncBearbeitetAm take the server time from getdate().
            string sql = "INSERT INTO [vmgKarte] ([KA_ID],[Nummer],[gueltigAb],[gueltigBis],[gesperrtAb],[Debit],[DebitBetrag],[ausgestelltAm],[Saldo],[gesperrt],[Nummer2],[Vorgangszaehler],[AngelegtVon],[AngelegtAm],[Status],[SyncBearbeitetAm])"+
               "VALUES (1,0x"+ uid +",@GueltigVon,@GueltigBis,@GueltigVon,1,@DebitBetrag,@GueltigVon,@Saldo,0,@Nummer2,@Vorgangszaehler,@AngelegtVon,getdate()," + 1 + ",getdate())";

            if (_DataBaseConnection.SendInsert(sql, param, null) > 0)
                return true;
            Logger_Reader.WriteEntry("Insert Card", "Error on insert Card", DebugLevel.Service, "");
            return false;

        }
        /// <summary>
        /// returns a setlist with the standart Transactionvalues
        /// </summary>
        /// <param name="Transaktiontobook"></param>
        /// <returns></returns>
        protected List<DB_Parameter> GetStandartParameter(DravotorLoaderTransaction Transaktiontobook)
		
        {
            // BookTransaktion starts every booking row from a new list returned here, so no two
            // rows share a list object. The caller then appends @Type, @Saldo_alt, @Saldo_neu and
            // @Betrag. @TransDateTime is read on each call, so the rows of one booking can carry
            // slightly different times.
            List<DB_Parameter> StandartParameters = new List<DB_Parameter>();
            StandartParameters.Add(new DB_Parameter() { Name = "@KartenUID", ParameterWert = Transaktiontobook.Card.CardID });
            StandartParameters.Add(new DB_Parameter() { Name = "@BelegNr", ParameterWert = Transaktiontobook.GetDetail("BelegNr") });
            StandartParameters.Add(new DB_Parameter() { Name = "@InventarNr", ParameterWert = Transaktiontobook.GetDetail("LoaderID") });
            StandartParameters.Add(new DB_Parameter() { Name = "@Terminal", ParameterWert = "" });
            StandartParameters.Add(new DB_Parameter() { Name = "@User", ParameterWert = Transaktiontobook.GetDetail("cashier") });
            StandartParameters.Add(new DB_Parameter() { Name = "@TransDateTime", ParameterWert = DateTime.Now });
            StandartParameters.Add(new DB_Parameter() { Name = "@Vorgangszaehler", ParameterWert = Transaktiontobook.Card.ProgressCounter });
            StandartParameters.Add(new DB_Parameter() { Name = "@Info1", ParameterWert = Transaktiontobook.GetDetail("Info1") });
            object inf = Transaktiontobook.GetDetail("Info2");
            string valu = inf == null ? "" : inf.ToString();
            // Line breaks in Info2 become '+', so a two-line note is stored as line1+line2. A null
            // detail is sent as an empty string.
            StandartParameters.Add(new DB_Parameter() { Name = "@Info2", ParameterWert = valu.Replace(Environment.NewLine, "+") });
            StandartParameters.Add(new DB_Parameter() { Name = "@Info3", ParameterWert = Transaktiontobook.GetDetail("Info3") });
            StandartParameters.Add(new DB_Parameter() { Name = "@Info4", ParameterWert = Transaktiontobook.GetDetail("Info4") });
            StandartParameters.Add(new DB_Parameter() { Name = "@Info5", ParameterWert = Transaktiontobook.GetDetail("Info5") });
            StandartParameters.Add(new DB_Parameter() { Name = "@GUID", ParameterWert = Transaktiontobook.GetDetail("GUID") });
            int _status = _TransactionStatus;
            int testInt;
            // The transaction's own Status detail replaces _TransactionStatus only when it parses
            // to 2. Any other number, or text that does not parse, keeps _TransactionStatus. The
            // detail must not be null, because ToString is called on it.
            int.TryParse(Transaktiontobook.GetDetail("Status").ToString(), out testInt);
            if (testInt == 2)
            {
                _status = testInt;
            }
            StandartParameters.Add(new DB_Parameter() { Name = "@Status", ParameterWert = _status });
            StandartParameters.Add(new DB_Parameter() { Name = "@WVNr", ParameterWert = string.Empty });


			if(SP2Available || SP3Available)	
			{
	            StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten1", ParameterWert = Transaktiontobook.GetDetail("MainGroup") });
	            StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten2", ParameterWert = Transaktiontobook.GetDetail("SubGroup") });
	            StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten3", ParameterWert = Transaktiontobook.GetDetail("PriceList") });
	            StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten4", ParameterWert = System.DBNull.Value });
	            object tempCUID = Transaktiontobook.GetDetail("CUID");
	
	            // @KartenDaten5 comes from the CUID detail. A null or empty CUID sends DBNull. "0"
	            // converts the card's hex CardUID with HexString_To_Long. Any other value is
	            // unboxed as long, so it must be stored as a boxed long or the cast throws.
	            if (tempCUID == null || tempCUID.ToString() == string.Empty)
	            {
	                StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten5", ParameterWert = System.DBNull.Value });
	            }
	            else if (tempCUID?.ToString() == "0")
	            {
	                StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten5", ParameterWert = Transaktiontobook.Card.CardUID.HexString_To_Long() });
	            }
	            else
	            {
	                StandartParameters.Add(new DB_Parameter() { Name = "@KartenDaten5", ParameterWert = (long)Transaktiontobook.GetDetail("CUID") });                
	            }
			}

			if(SP3Available)	
			{
            	// @CashDatum carries the time of this call, like @TransDateTime.
            	StandartParameters.Add(new DB_Parameter() { Name = "@CashDatum", ParameterWert = DateTime.Now });
			}
			
            return StandartParameters;
        }
        /// <summary>
        /// books a transaction
        /// </summary>
        /// <returns></returns>
        public override bool BookTransaktion(DravotorLoaderTransaction Transaktiontobook)
        {

            #region Defvars

            // Builds AllCalls, one parameter list per booking row in booking order, and then sends
            // each list to StoredProcedure. If no case adds a row, the loop does not run and the
            // method returns false. That happens for NONE without OtherType and for any type the
            // switch does not list.
            bool IsValid = false;
            bool IsSalkoManual = false;
            decimal RueckspeisungWert;
            decimal _total = 0;
            decimal saldonegdecimal = 0;

			//Get Negative Saldo to avoid this with manual negativ saldo
			object temp = Transaktiontobook.GetDetail("SaldoNeg");
			// Only whether SaldoNeg is zero matters. A missing, empty or unparsable value leaves
			// it at 0. Any other number switches the RUE and GCRUECH cases to the variants that
			// close the balance with extra rows.
			if(temp != null && temp.ToString()!=string.Empty)
			{
				decimal.TryParse(temp.ToString(),out saldonegdecimal);
			}
			
            List<DB_Parameter> Param = this.GetStandartParameter(Transaktiontobook);

			List<List<DB_Parameter>> AllCalls = new List<List<DB_Parameter>>();
			
			// EmptyParam starts as a new standard list, and the first row of each case fills it
			// in. Later rows in a case each begin from another GetStandartParameter list.
			List<DB_Parameter> EmptyParam = this.GetStandartParameter(Transaktiontobook);

            #endregion
            Logger_Reader.WriteEntry("Make Transaction", Transaktiontobook.Type.ToString() + " " + Transaktiontobook.Card.Saldo.ToString() + " " + Transaktiontobook.Amount, DebugLevel.Service, "");
			
            switch (Transaktiontobook.Type)
            {
                case DravotorLoaderTransactionTypes.AUFCH:
                case DravotorLoaderTransactionTypes.AUFEC:
                case DravotorLoaderTransactionTypes.AUFLO:
                	//Guthabeneinzahlungen insert Auftrag AUFCH/AUFEC
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaktiontobook.Type.ToString() });
                    // Load rows book the card's current Saldo to EndSaldo in a single call, with
                    // Amount as Betrag.
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.EndSaldo });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Amount });
                    AllCalls.Add(EmptyParam);
                    break;
                case DravotorLoaderTransactionTypes.RUECH:
                case DravotorLoaderTransactionTypes.RUEEC:
                case DravotorLoaderTransactionTypes.RUELO:
                    //Guthabenauszahlung insert Rückspeisung RUER
					//wenn negativer Saldo
					if(saldonegdecimal == 0)
					{
						// Betrag here is the negated absolute Amount, so Amount 10 and Amount -10
						// both give -10.
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaktiontobook.Type.ToString() });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.EndSaldo });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
						AllCalls.Add(EmptyParam);
					}
					else
					{
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaktiontobook.Type.ToString() });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.EndSaldo });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
						AllCalls.Add(EmptyParam);
                                                
						// With a non-zero SaldoNeg, a second ACDIF row books EndSaldo down to 0
						// with EndSaldo as Betrag. EndSaldo 2.50 gives Saldo_alt 2.50, Saldo_neu 0
						// and Betrag 2.50.
						EmptyParam = this.GetStandartParameter(Transaktiontobook);
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "ACDIF" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.EndSaldo });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0 });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.EndSaldo });
						AllCalls.Add(EmptyParam);

					}


                    break;
                case DravotorLoaderTransactionTypes.PARTPAYMENT:
					// PARTPAYMENT lowers Saldo by the absolute Amount, so Saldo 30 and Amount 12
					// give Saldo_neu 18 and Betrag -12.
					EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaktiontobook.Type.ToString() });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo - (Math.Abs(Transaktiontobook.Amount)) });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
					AllCalls.Add(EmptyParam);
	                break;
                case DravotorLoaderTransactionTypes.GCRUECH:
					// _total is what remains of Saldo plus the card's caution after paying out the
					// absolute Amount, and its sign picks the rows.
					if(saldonegdecimal == 0)
					{
	                    //Guthabeneinzahlungen mit Pfand berechnen Pfand Insert Auftrag AUFCH/AUFEC mit Pfand
						_total = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution - Math.Abs(Transaktiontobook.Amount);
	                    //Guthabenauszahlung ohne Pfand Insert Rückspeisung
						if(_total > 0)
						{
							// Saldo 20, caution 5 and Amount 10 give _total 15. That books one
							// RUECH row from 20 to 10 with Betrag -10 and no PFAND row. EmptyParam
							// is replaced by a new list here, so the list built before the switch
							// is dropped.
							EmptyParam = this.GetStandartParameter(Transaktiontobook);
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo - Math.Abs(Transaktiontobook.Amount) });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1  });
							AllCalls.Add(EmptyParam);
							
						}
						if(_total < 0)
						{
							// Saldo 20, caution 5 and Amount 30 give _total -5. The rows are PFAND
							// from 20 to 25 with Betrag 5, RUECH from 25 to 0 with Betrag -25,
							// then ACDIF with Betrag 20 + 5 - 30 = -5. The Old values keep the
							// inputs for that last row, and ACDIF uses Amount with its sign, not
							// its absolute value.
							decimal OldAmount = Transaktiontobook.Amount;
							decimal OldCaution = Transaktiontobook.Card.CardCaution;
							decimal OldSaldo = Transaktiontobook.Card.Saldo;
							
							
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution });
							
							AllCalls.Add(EmptyParam);

							EmptyParam = this.GetStandartParameter(Transaktiontobook);
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = (Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution) });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0 });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert =  (((Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution)) * -1) });
							
							AllCalls.Add(EmptyParam);

							EmptyParam = this.GetStandartParameter(Transaktiontobook);
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "ACDIF" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = 0 });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0 });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = OldSaldo + OldCaution - OldAmount });
							
							AllCalls.Add(EmptyParam);
						}
						if(_total == 0)
						{
							// Saldo 20, caution 5 and Amount 25 give _total 0. The rows are PFAND
							// from 20 to 25, then RUECH from 25 to _total, which is 0, with Betrag
							// -25.
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo  });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution });
							AllCalls.Add(EmptyParam);

							EmptyParam = this.GetStandartParameter(Transaktiontobook);
							EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution });
							EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = _total });
							EmptyParam.Add(new DB_Parameter() { Name = "@Betrag",  ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
							AllCalls.Add(EmptyParam);

						}
					}
					else
					{
						// With a non-zero SaldoNeg, all three rows are booked whatever _total
						// would be. They are PFAND, RUECH from Saldo plus caution down to 0, and
						// ACDIF for Saldo + caution - Amount, for example 20 + 5 - 10 = 15.
						decimal OldAmount = Transaktiontobook.Amount;
						decimal OldCaution = Transaktiontobook.Card.CardCaution;
						decimal OldSaldo = Transaktiontobook.Card.Saldo;
						
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND"});
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo});
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution});
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution});
						AllCalls.Add(EmptyParam);

						EmptyParam = this.GetStandartParameter(Transaktiontobook);
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = (Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution) });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0});
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs((Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution)) * -1});

						AllCalls.Add(EmptyParam);

						EmptyParam = this.GetStandartParameter(Transaktiontobook);
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "ACDIF" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = 0 });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0 });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert =  OldSaldo + OldCaution-OldAmount    });

						AllCalls.Add(EmptyParam);
	                                
					}



                    break;
                case DravotorLoaderTransactionTypes.RUECHCD:
                    //Rückspeisungsdifferenzkorrektur modell:
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "AUFCD" });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
                    // CentDifference must be stored as a boxed int, because it is unboxed before
                    // the decimal cast. Its unit is cents, so 50 gives a step of 0.50. Saldo_neu
                    // adds the absolute value while Betrag keeps the sign, so -50 gives Saldo_neu
                    // = Saldo + 0.50 and Betrag -0.50.
                    _total = (decimal)(int)Transaktiontobook.GetDetail("CentDifference");
                    RueckspeisungWert = Transaktiontobook.Card.Saldo + Math.Abs(_total / 100);

					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = RueckspeisungWert });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = _total / 100 });
                    AllCalls.Add(EmptyParam);
                    if (Transaktiontobook.Type == DravotorLoaderTransactionTypes.GCRUECHCD)
                    {
                        EmptyParam = this.GetStandartParameter(Transaktiontobook);
                        EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = RueckspeisungWert  });
						RueckspeisungWert = RueckspeisungWert + Transaktiontobook.Card.CardCaution;
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = RueckspeisungWert });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution});
						AllCalls.Add(EmptyParam);
						
                    }
                    // Saldo 10, CentDifference 50 and Amount 10 give AUFCD from 10 to 10.50, RUECH
                    // from 10.50 to 0.50 with Betrag -10, then RUECD from 0.50 to 0 with Betrag
                    // -0.50. The RUECD row is skipped when RUECH already reaches 0.
                    EmptyParam = this.GetStandartParameter(Transaktiontobook);
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt",  ParameterWert = RueckspeisungWert });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu",  ParameterWert = (RueckspeisungWert - Math.Abs(Transaktiontobook.Amount)) });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag",  ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
					AllCalls.Add(EmptyParam);
					
					if((RueckspeisungWert - Math.Abs(Transaktiontobook.Amount)) != 0)
					{
        	            EmptyParam = this.GetStandartParameter(Transaktiontobook);
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECD" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt",  ParameterWert = RueckspeisungWert - Math.Abs(Transaktiontobook.Amount)});
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu",  ParameterWert = RueckspeisungWert - Math.Abs(Transaktiontobook.Amount) - (_total / 100)});
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag",  ParameterWert = (_total / 100) * -1 });


						AllCalls.Add(EmptyParam);
					}
                    break;
                case DravotorLoaderTransactionTypes.GCRUECHCD:
                    //die Rückspeisung in zwei Teile aufsplitten
                    
                    //Rückspeisungsdifferenzkorrektur modell:
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "AUFCD" });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
					
                    _total = (decimal)(int)Transaktiontobook.GetDetail("CentDifference");
                    RueckspeisungWert = Transaktiontobook.Card.Saldo + Math.Abs(_total / 100);

					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = RueckspeisungWert });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = _total / 100 });
                    AllCalls.Add(EmptyParam);
                    if (Transaktiontobook.Type == DravotorLoaderTransactionTypes.GCRUECHCD)
                    {
                        // The PFAND row adds the caution to the running value before RUECH. Saldo
                        // 10, caution 5, CentDifference 50 and Amount 15.50 give AUFCD from 10 to
                        // 10.50, PFAND from 10.50 to 15.50, RUECH from 15.50 to 0, and no RUECD
                        // row.
                        EmptyParam = this.GetStandartParameter(Transaktiontobook);
                        EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = RueckspeisungWert });
						RueckspeisungWert = RueckspeisungWert + Transaktiontobook.Card.CardCaution;
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = RueckspeisungWert });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution });

						AllCalls.Add(EmptyParam);
						
                    }
                    EmptyParam = this.GetStandartParameter(Transaktiontobook);
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECH" });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = RueckspeisungWert });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = RueckspeisungWert - Math.Abs(Transaktiontobook.Amount) });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
					AllCalls.Add(EmptyParam);
					if((RueckspeisungWert - Math.Abs(Transaktiontobook.Amount)) != 0)
					{
        	            EmptyParam = this.GetStandartParameter(Transaktiontobook);
						EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUECD" });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = RueckspeisungWert - Math.Abs(Transaktiontobook.Amount) });
						EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = (RueckspeisungWert - Math.Abs(Transaktiontobook.Amount) - (_total / 100)) });
						EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = (_total / 100) * -1 });
						AllCalls.Add(EmptyParam);
					}
                    break;
                case DravotorLoaderTransactionTypes.GCRUEEC:
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution });
                    AllCalls.Add(EmptyParam);

                    EmptyParam = this.GetStandartParameter(Transaktiontobook);
                    // GCRUEEC always books PFAND and then RUEEC, with no SaldoNeg or _total
                    // branch. Saldo 20, caution 5 and Amount 25 give PFAND from 20 to 25 and RUEEC
                    // from 25 to 0. A positive _total simply stays as Saldo_neu.
                    _total = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution - Math.Abs(Transaktiontobook.Amount);
                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "RUEEC" });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Card.CardCaution });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = _total });
                    EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Math.Abs(Transaktiontobook.Amount) * -1 });
                    AllCalls.Add(EmptyParam);
                    break;
                case DravotorLoaderTransactionTypes.GCAUFCH:
                case DravotorLoaderTransactionTypes.GCAUFEC:
                    //Guthabenauszahlung insert Auftrag AUFCH/AUFEC
					EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = Transaktiontobook.Type == DravotorLoaderTransactionTypes.GCAUFCH ? "AUFCH" : "AUFEC" });
					// The card is loaded from 0, so its old Saldo is not used. Amount 50 with
					// caution 5 books AUFCH or AUFEC from 0 to 50, then PFAND from 50 to 45 with
					// Betrag -5.
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = 0 });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Amount });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Amount });
					AllCalls.Add(EmptyParam);
					//Guthabenauszahlung ohne Pfand zum Anpassen insert AUFCH/AUFEC
					EmptyParam = this.GetStandartParameter(Transaktiontobook);
					EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = "PFAND" });
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Amount});
					EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Amount - Transaktiontobook.Card.CardCaution  });
					EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Card.CardCaution * -1 });
					AllCalls.Add(EmptyParam);
                    break;
                case DravotorLoaderTransactionTypes.NONE:
                    //Eigener Typ abfragen:
                    object objCusType = Transaktiontobook.GetDetail("OtherType");
                    if (objCusType != null)
                    {
                        if (objCusType.ToString() != string.Empty)
                        {
			                // OtherType values that start with INV in any letter case are booked
			                // with both balances at 0 and Amount as Betrag. The OtherType text
			                // itself goes into @Type.
			                if(objCusType.ToString().ToUpper().StartsWith("INV"))
			                {
			                    //kundeneigener Typ abfrage ob Inventur (Schreibe Namen in Feld Type, sonst PTypCode) dann Saldoänderung
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = objCusType });
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = 0 });
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = 0 });
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Amount });
			                    AllCalls.Add(EmptyParam);
			                }
			                else
			                {
			                    //kundeneigener Typ abfrage ob Inventur (Schreibe Namen in Feld Type, sonst PTypCode) dann Saldoänderung
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Type", ParameterWert = objCusType });
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_alt", ParameterWert = Transaktiontobook.Card.Saldo});
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Saldo_neu", ParameterWert = Transaktiontobook.Card.Saldo + Transaktiontobook.Amount });
			                    EmptyParam.Add(new DB_Parameter() { Name = "@Betrag", ParameterWert = Transaktiontobook.Amount });
			                    // Only the exact uppercase text SALKO sets IsSalkoManual. "salko"
			                    // books the row but skips the direct balance write.
			                    IsSalkoManual = objCusType.ToString() == "SALKO";
			                    AllCalls.Add(EmptyParam);
			                }
                        }
                    }
                break;
            }

			foreach(List<DB_Parameter> entry in AllCalls)
			{
                // Calls run in AllCalls order, and all of them are sent even after one fails, so a
                // failed middle row does not stop the rows after it.
                if (!this._DataBaseConnection.SendSelectStatement(StoredProcedure, entry, null))
                {
                    IsValid = false;
                }
                else
                {
					// The stored procedure reports its outcome in the ErrorCode column, and only
					// "0" counts as success. Only the first call sets IsValid to true; a later
					// success leaves it as it is, so one failed call fails the whole booking.
					if(this._DataBaseConnection.ResultSet[0].GetValue("ErrorCode") == "0")
					{
	                    if (entry == AllCalls[0])
	                    {
	                        IsValid = true;
	                    }
                    }
                    else
                    {
                        IsValid = false;
                    }
                }
			}

            // In KassenModus a failed booking is just returned as false. Otherwise the whole
            // AllCalls list goes to OTRAHelperSQLite with the procedure name and CardID, including
            // rows that succeeded. The list is passed even when it is empty because no case added
            // a row.
            if (!IsValid && !Application_Values_CardReader.KassenModus)
            {
                OTRAHelperSQLite.CreateTransaction(StoredProcedure,Transaktiontobook.Card.CardID, AllCalls);
            }
			
            // The manual SALKO correction also writes the card balance directly as Saldo plus
            // Amount, the Saldo_neu of its booking. The value is formatted with '.' as decimal
            // separator so SQL Server parses it under any culture.
            if(IsSalkoManual)
            {
            	string query = "Update vmgKarte set Saldo = '"+(Transaktiontobook.Card.Saldo + Transaktiontobook.Amount).ToString().Replace(',','.')+"', Bearbeitetam=GetDate() where nummer2 = @nummer2";
            	List<DB_Parameter> salkoParam = new List<DB_Parameter>() { new DB_Parameter() { Name = "@nummer2", ParameterWert = Transaktiontobook.Card.CardID ?? string.Empty } };
            	// A failed balance update returns false even when every booking call succeeded.
            	// The update also runs when IsValid is false.
            	if(!this._DataBaseConnection.SendUpdate(query, salkoParam, null))
            	{
            		return false;
            	}
            }
            return IsValid;
        }


        public override List<CardTransactions> GetOtras(string CardID)
        {
            // The card filter is passed through _CardID, so it is set before GetOtras() runs and
            // cleared afterwards. Clearing it here also covers the null returns, where GetOtras()
            // leaves it set.
            _CardID = CardID;
            List<CardTransactions> _ret = GetOtras();
            _CardID = null;
            return _ret;
		}

		
		public override List<CardTransactions> GetOtras()
		{
			// Lists rows with status 2, oldest TransDatum first, either for all cards or for
			// _CardID alone. Returns null both when the select fails and when no row matches,
			// unlike GetTransactionHistory, which returns an empty list.
			string getSql = "Select KT_ID,TransDatum,Betrag,Nummer2,Typ,InventarNr,Zaehler,neuerSaldo FROM vmgKarteTransaktionen2 WHERE status = "+2+((_CardID !=null) ? " and Nummer2 = @CardId" : "") +"    order by TransDatum";
			List<DB_Parameter> param = null;
			if(_CardID != null)
			{
				param = new List<DB_Parameter>() { new DB_Parameter() { Name = "@CardId", ParameterWert = _CardID } };
			}

			if(!_DataBaseConnection.SendSelectStatement(getSql, param, null))
			{
				return null;
			}
			if(_DataBaseConnection.ResultSet.Count <=0)
			{
				return null;
			}

			List<CardTransactions> localList = new List<CardTransactions>();
			foreach(KeyValuePair<int,DBRecordSet> pairNr in _DataBaseConnection.ResultSet)
			{
				localList.Add(ReadTransaction(pairNr.Value));
			}
			_CardID = null;
			return localList;
			
		}

		/// <summary>
		/// One row of vmgKarteTransaktionen2, as GetOtras and GetTransactionHistory list them.
		/// </summary>
		private static CardTransactions ReadTransaction(DBRecordSet record)
		{
			// Betrag, TransDatum and KT_ID are unboxed directly, so the stored objects must be a
			// decimal, a DateTime and a long, or the cast throws. Zaehler and neuerSaldo go
			// through the record's conversion helpers instead.
			CardTransactions singlEntry = new CardTransactions();
			singlEntry.DeviceName = record.GetValue("InventarNr");
			singlEntry.TransAmount = (decimal)record.GetObjectValue("Betrag");
			singlEntry.TransDatum = (DateTime)record.GetObjectValue("TransDatum");
			singlEntry.TransType = record.GetValue("Typ");
			singlEntry.TransActionID = (long)record.GetObjectValue("KT_ID");
			singlEntry.CardID = record.GetValue("Nummer2");
			singlEntry.ProgressCounter = record.GetLongFromRecord("Zaehler");
			singlEntry.TransEndsaldo = record.GetDecimalFromRecord("neuerSaldo");
			return singlEntry;
		}
		
		public override string[] GetTransactionNotes()
		{
			// Holds five counters as strings, all "0" when the select fails or finds nothing. Each
			// slot is indexed by an AvailableNotes value cast to int.
			string[] retValue = {"0","0","0","0","0"};
			string loaderId = Application_Values_CardReader.ReaderSetting.ID_Settings.ID;
			
			AvailableNotes part;
			
			// Counts this loader's AUFCH rows per betrag since its latest INVN row. With no INVN
			// row, isnull turns the missing max into 0 and every row counts. The left join keeps a
			// row when its info2 matches no kt_id or when the matched row has a null info2.
			string getInserted = @"select h.betrag,count(h.betrag) as anz from vmgkartetransaktionen2 h left outer join vmgkartetransaktionen2 h2 on h.info2=h2.kt_id where h.typ = 'AUFCH' and h.kt_id > (select isnull(max(kt_id),0) from vmgkartetransaktionen2 where typ = 'INVN' and InventarNr = @LoaderId) and h.InventarNr = @LoaderId and h2.info2 is null group by h.betrag order by h.betrag";			
			List<DB_Parameter> param = new List<DB_Parameter>() { new DB_Parameter() { Name = "@LoaderId", ParameterWert = loaderId ?? string.Empty } };
			if(!this._DataBaseConnection.SendSelectStatement(getInserted, param, null))
			{
				return retValue;
			}
			else
			{
				if(this._DataBaseConnection.ResultSet.Count >0)
				{
					foreach(KeyValuePair<int,DBRecordSet> pairingKey in this._DataBaseConnection.ResultSet)
					{
		                decimal actValue;
		                decimal.TryParse(pairingKey.Value.GetValue("betrag"), out actValue);
		                int count;
		                int.TryParse(pairingKey.Value.GetValue("anz"), out count);
		
		                // betrag is truncated to int, so 5.50 counts in the 5 slot, and an
		                // unlisted amount such as 200 also lands there. Each result row overwrites
		                // its slot instead of adding to it. When two betrag values map to one
		                // slot, the later row wins, which is the higher amount in this ordering.
		                switch ((int)actValue)
		                {
		                    case 5:
		                        part = AvailableNotes._5EURO;
		                        break;
		                    case 10:
		                        part = AvailableNotes._10EURO;
		                        break;
		                    case 20:
		                        part = AvailableNotes._20EURO;
		                        break;
		                    case 50:
		                        part = AvailableNotes._50EURO;
		                        break;
		                    case 100:
		                        part = AvailableNotes._100EURO;
		                        break;
		                    default:
		                        part = AvailableNotes._5EURO;
		                        break;
		                }
		                retValue[(int)part] = count.ToString();
					}
				}
				return retValue;
			}
		}
		
		public override bool MarkCard_TransactionInProgress(string CardID)
		{
			// Same as the two-argument form but leaves gueltigBis unchanged.
			return MarkCard_TransactionInProgress(CardID,null);
		}
		
		public override bool MarkCard_TransactionInProgress(string CardID,DateTime? ValidTo)
        {
			// ^= toggles the bit with value 2 in status, so running this twice restores the old
			// value.
			string newcardValues = "update vmgkarte set status ^= 2, Bearbeitetam=GetDate() ";
			List<DB_Parameter> param = new List<DB_Parameter>();
			if(ValidTo.HasValue)
			{
				// A year-1 value, which default(DateTime) has, is replaced by a fixed end date
				// before it is written.
				if(ValidTo.Value.Year == 1)
				{
					ValidTo = new DateTime(2034,12,31);
				}
				newcardValues += ",gueltigBis = @gueltigbis ";
				DB_Parameter validDat = new DB_Parameter(){Name="@gueltigbis",ParameterWert = ValidTo};				
				param.Add(validDat);
			}
			newcardValues +=" WHERE nummer2 = @nummer2";
			param.Add(new DB_Parameter(){Name="@nummer2",ParameterWert = CardID ?? string.Empty});
			return _DataBaseConnection.SendUpdate(newcardValues,param,null);
		}
		
		public override bool MemarcateCard_TransactionInProgress(string CardID,bool success)
		{
			// On success, XOR 2 toggles bit 2 back. On failure, XOR 6 toggles bits 2 and 4, so a
			// status of 2 becomes 0 on success and 4 on failure. Both paths set gesperrtAb to this
			// time yesterday and set gesperrt to 0 or 1.
			string bittwert = success ? "2" : "6";
			
			string newcardValues = "update vmgkarte set status ^= "+bittwert+", Bearbeitetam=GetDate()";
			List<DB_Parameter> param = null;
			newcardValues+= ",gesperrtAb = @gueltigbis,gesperrt = "+(success ? "0" : "1");
			DB_Parameter validDat = new DB_Parameter(){Name="@gueltigbis",ParameterWert = DateTime.Now.AddDays(-1)};				
			param = new List<DB_Parameter>(){validDat};
			newcardValues +=" WHERE nummer2 = @nummer2";
			param.Add(new DB_Parameter(){Name="@nummer2",ParameterWert = CardID ?? string.Empty});
			return _DataBaseConnection.SendUpdate(newcardValues,param,null);
		}


		public override bool TransactionExists(FileTransaction trans)
		{
            // A file transaction counts as present when a row matches the card, date, amount and
            // this loader's number. Returns true when the select leaves at least one row in
            // ResultSet.
            string getSql = "select * from vmgKarteTransaktionen2 where Nummer2 = @CardId and Datum = @TransactionDate and Betrag = @Amount and Nummer = @LoaderNumber";
            
            
            List<DB_Parameter> para = new List<DB_Parameter>();
            para.Add(new DB_Parameter(){Name="@CardId",ParameterWert=trans.CardID});
            para.Add(new DB_Parameter(){Name="@TransactionDate",ParameterWert=trans.TransDate});
            para.Add(new DB_Parameter(){Name="@Amount",ParameterWert=trans.Amount});
            para.Add(new DB_Parameter(){Name="@LoaderNumber",ParameterWert=Application_Values_CardReader.ReaderSetting.ID_Settings.ID.Get_Int()});
            _DataBaseConnection.SendSelectStatement(getSql,para,null);
            if(_DataBaseConnection.ResultSet.Count>0)
                return true;


			return false;	
		}
    }
}
