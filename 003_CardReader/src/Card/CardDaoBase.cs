/*
 * Abstract data-access base for card records. The constructor picks a local connection class from
 * the configured database type and then probes the central database. Subclasses implement the
 * card, transaction and open-transaction queries declared here, and share the connection objects
 * and the _Balance value as protected state.
 */
using System;
using System.Collections.Generic;

using CardReader.Files;
using CardReader.DataBase;

namespace CardReader.Card
{
	public abstract class CardDaoBase
	{
        protected DataBaseConnectionBase _DataBaseConnection;
		protected DataBaseConnectionBase _DataBaseConnectionCentral = null;

		public CardDaoBase()
		{
			DataBaseSettings settings_local=Application.Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(Settings.DataBaseSettingCollection.AvailableConnections.Local);

			// Only "mssql" and "sqlite" are recognised, compared case-insensitively; any other
			// type leaves _DataBaseConnection null.
			switch (settings_local.DBType.ToLower())
			{
				case "mssql":
				
					_DataBaseConnection = new DataBaseConnectionMSSQL(settings_local);
					break;
				
				case "sqlite":
					_DataBaseConnection = new DatabaseConnectionSQLLite(settings_local);
					break;
			}

            

			this.InitCentralConnection();

        }

		/// <summary>
		/// This is public so it can be run again; an unrecognised central type keeps the previous
		/// central connection, which is null on the first call.
		/// </summary>
		public void InitCentralConnection()
		{
			DataBaseSettings settings_central = Application.Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(Settings.DataBaseSettingCollection.AvailableConnections.Central);
	
			switch (settings_central.DBType.ToLower())
			{
				case "mssql":

					_DataBaseConnectionCentral = new DataBaseConnectionMSSQL(settings_central);
					break;

				case "sqlite":
					_DataBaseConnectionCentral = new DatabaseConnectionSQLLite(settings_central);
					break;
			}
			if (_DataBaseConnectionCentral != null)
			{
				// A configured central connection lowers _TransactionStatus from its default 1 to
				// 0, before the connect is tried and regardless of its result.
				_TransactionStatus = 0;

				// A successful connect is closed again at once, so no central connection stays
				// open after this probe.
				if (!_DataBaseConnectionCentral.Connect())
				{
				}
				else
				{
					_DataBaseConnectionCentral.Disconnect();
				}
			}

			
		}


		#region Abstract Methods


		
		public abstract DBRecordSet GetValidSet(object[] Parameter);
		
		public abstract DBRecordSet GetCard(string CardID);
		
		public abstract bool InsertCard(DBRecordSet CardSet, System.Collections.Generic.Dictionary<string, string> Values);

		public abstract bool BookTransaktion(DravotorLoaderTransaction Transaktiontobook);

		
		public abstract List<CardTransactions> GetTransactionHistory(string CardID);

		
		public abstract List<CardTransactions> GetOtras(string CardID);
		
		public abstract List<CardTransactions> GetOtras();

		
		public abstract int BookOtra(long OtraID, decimal actualSaldo, int ProgressCounter, decimal Amount);

		
		public abstract string[] GetTransactionNotes();

		
		public abstract bool MarkCard_TransactionInProgress(string CardID);
        
		public abstract bool MarkCard_TransactionInProgress(string CardID, DateTime? ValidTo);

		
		public abstract bool MemarcateCard_TransactionInProgress(string CardID, bool success);

		
		public abstract bool TransactionExists(FileTransaction trans);
		
		#endregion

		#region Member
		protected int _TransactionStatus = 1;
		protected decimal? _Balance = null;


		public UInt32 ConnectionStatus = 0;
		#endregion

		#region Methods
		/// <summary>
		/// _Balance is set only for the duration of the abstract GetCard call, so an override can
		/// read the balance there; afterwards it is null again.
		/// </summary>
		public DBRecordSet GetCard(string CardID, decimal Balance)
		{
			_Balance = Balance;
			DBRecordSet cardset = this.GetCard(CardID);
			_Balance = null;
			return cardset;
		}
		#endregion
	}
}
