/*
 * Assembles one semicolon-separated export row for a sale or card booking. Callers fill the row
 * through mostly write-only setters. SaleItem picks the article number, position type, description
 * and payment mode, and SetKeyCard splits a card ID into its parts. The other setters store
 * values, several already formatted as text. GetRowString then joins 31 fields in a fixed order
 * and fills in a standard card and balance when no card was set. Fields that are never set come
 * out as empty columns.
 */
using System;

namespace CardReader.Files
{
    public class SaleExportRowCYRETIX
    {
		

        protected const string _Subvention = "100";
        protected const string _Trenner = ";";
        /// <summary>
        /// Fallback card number and starting balance that GetRowString uses when SetKeyCard was
        /// never called.
        /// </summary>
        protected const string _StdCreditKeyCard = "100000001";
		protected static readonly decimal _StdCreditBalance = 10000M;
		protected const string _Weight = "0";
        protected const string _Currency = "1";
        protected const string _Kst = "";

        protected string _Kassentag;
        protected string _Uhrzeit;
        protected string _Kassierer;
        protected string _Kassenstation;
        protected string _Belegnummer;
        protected string _KeyCard;
        protected string _MainGroup;
        protected string _SubGroup;
        protected string _PositionType;
        protected string _ArticleNumber;
        protected int _quantity;
        protected decimal _sales;
        protected string _ArticleDescription;
        protected string _Balance;
        protected decimal _StdPrice;
        protected string _Progresscounter;
        protected string _kstAdditionals;
        protected string _SC;       //Salescode
        protected string _SSC;      //Subsalescode

		/// <summary>
		/// Text values such as this one carry their own double quotes, so they appear quoted in the
		/// row while the numeric fields do not. SaleItem overwrites this value for every member it
		/// handles.
		/// </summary>
		public string _Zahlungsart = "\"K/C\"";
		protected string _Tax = "0,00";
		public string _PriceList = "0";
		/// <summary>
		/// Only SetKeyCard sets this flag. While it is false, GetRowString replaces card, user
		/// groups and balance with the standard values, which overrides whatever UserGroup,
		/// SubUserGroup and EndSaldo stored.
		/// </summary>
		protected bool _KeyCardSet = false;
        protected decimal _StartSaldo = 0;


		public enum SaleItems
        {
            KeyCardLoading = 65001,
            KeyCardBack = 65002,
            MuenzWerte = 65013,
            NotenWerte = 65014,
            KeyCardPledgeReceipts = 65019,
            KeyCardPledgeExpenses = 65020,
            CreditCoaster = 107,
            Aktionsaufladung = 65023,
            MaschUmbuchung = 65503,
            Key_Card_Initialis = 65012,
            RueckPLU_Ladung = 65100,
            RueckPLU_Webladung = 65101,
            Umkodierung_Bayer = 65530,
        }
        public string LoaderNumber
        {
            set { _Kassenstation = value; }
        }
        public string Belegnummer { set { _Belegnummer = value; } }

        public string Kassierer { set { _Kassierer = value; } }
        public DateTime ReceiptDate
        {
            set { 
                // Splits one timestamp into two columns: the day as dd.MM.yyyy and the time as
                // 24-hour HH:mm. The seconds are dropped.
                DateTime d = value;
                _Kassentag = d.ToString("dd.MM.yyyy");
                _Uhrzeit = d.ToString("HH:mm");
            }
        }


		public string ArticleNumber { set { _ArticleNumber = value; } 
            get
            {
                return _ArticleNumber;
            }
        }

		public string Tax
		{
			get { return _Tax; }
			set { _Tax = value; }
		}

        public string ArticleDescription { set { _ArticleDescription = value; }
            get
            {
                return _ArticleDescription;
            } 
        }


		public SaleItems SaleItem
        {
            set
            {
                // The article number is the member's number, such as 65001 for KeyCardLoading.
                this._ArticleNumber = ((int)value).ToString();
                // Members without a case here, such as Key_Card_Initialis and the two RueckPLU
                // members, change only the article number. They keep whatever position type,
                // description and payment mode were set before. Setting ArticleNumber or
                // ArticleDescription after SaleItem replaces what this setter chose, so the order
                // of assignments matters.
                switch (value)
                {
                    case SaleExportRowCYRETIX.SaleItems.KeyCardLoading:
						//KeyCard-Aufladung
						this._PositionType = "\"L\"";
						this._ArticleDescription = "\"Key/Card-Aufladung\"";
						this._Zahlungsart = "\"K/C\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.KeyCardBack:
						//KeyCard-Rücknahme 
						this._PositionType = "\"R\"";
						this._ArticleDescription = "\"Key/Card-Rücknahme\"";
						this._Zahlungsart = "\"K/C\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.MuenzWerte:
						//Münzwerte
						this._PositionType = "\"V\"";
						this._ArticleDescription = "\"Münzwerte\"";
						this._Zahlungsart = "\"BAR\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.NotenWerte:
						//Notenwerte
						this._PositionType = "\"V\"";
						this._ArticleDescription = "\"NotenWerte\"";
						this._Zahlungsart = "\"BAR\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.KeyCardPledgeExpenses:
						//KeyCard-Pfandauszahlung
						this._PositionType = "\"P\"";
						this._ArticleDescription = "\"Key/Card-Pfandauszahlung\"";
						this._Zahlungsart = "\"K/C\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.KeyCardPledgeReceipts:
						//KeyCard-Pfandeinnahme
						this._PositionType = "\"P\"";
						this._ArticleDescription = "\"Key/Card-Pfandeinnahme\"";
						this._Zahlungsart = "\"K/C\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.CreditCoaster:
						//Zapfsystem-Aufladung (Credit Coaster)	
						this._PositionType = "\"P\"";
						this._ArticleDescription = "\"Bierdeckel\"";
						this._Zahlungsart = "\"K/C\"";

						break;
                    case SaleExportRowCYRETIX.SaleItems.Aktionsaufladung:
						this._PositionType = "\"V\"";
						this._ArticleDescription = "\"Aktionsaufladung\"";
						this._Zahlungsart = "\"BAR\"";
						break;
                    case SaleExportRowCYRETIX.SaleItems.MaschUmbuchung:
						this._PositionType = "\"L\"";
						this._ArticleDescription = "\"Maschinelle Aufwertung aus Umbuchung\"";
						this._Zahlungsart = "\"K/C\"";
						break;
					case SaleExportRowCYRETIX.SaleItems.Umkodierung_Bayer:
						this._PositionType = "\"L\"";
						this._ArticleDescription = "\"Umkodierung Bayer\"";
						this._Zahlungsart = "\"K/C\"";
						break;

				}
            }
        }

        public int Quantity { set { _quantity = value; } }
        


        public void SetKeyCard(String CardID)
        {
            // The flag is set before parsing, so it stays true even if the split below fails.
            _KeyCardSet = true;

            // An ID with dashes needs at least three parts (sales code, subsales code and card
            // number), and any further parts are ignored. For example, "12-3-0456" gives SC "12",
            // SSC "3" and card "0456". An ID without a dash leaves both codes empty and becomes
            // the card number as a whole.
            if(CardID.Contains("-"))
            {
                string[] splits = CardID.Split('-');
				_SC = splits[0];
				_SSC = splits[1];
				_KeyCard = splits[2];
            }
            else
            {
				_SSC = _SC = "";
				_KeyCard = CardID;
			}

            

        }
		public decimal Sales { set { _sales = value; } }



        public long ProgressCounter { set { _Progresscounter = value.ToString(); } }

        /// <summary>
        /// Formatted to two decimals at the moment it is set, so 7.5 becomes "7.50", with the
        /// current culture's decimal separator.
        /// </summary>
        public decimal EndSaldo { set { _Balance = value.ToString("0.00"); } }

        public decimal StdPrice { set { _StdPrice = value; } }

        public long UserGroup { set { _MainGroup = value.ToString(); } }

        public long SubUserGroup { set { _SubGroup = value.ToString(); } }

        public string ActionType { set { _ActionType = value; } }
        public string ActionCounter { set { _ActionCounter = value; } }


		private string _ActionType;


		private string _ActionCounter;
		public string GetRowString()
        {

            string write = string.Empty;

            // Without a card, the row books against the standard card with both user groups set to
            // 0. The balance is the standard credit minus this sale, so sales of 25.50 give
            // 9974.50.
            if (!_KeyCardSet)
            {
                _KeyCard = _StdCreditKeyCard;
                _MainGroup = "0";
                _SubGroup = "0";
                _Balance = (_StdCreditBalance - _sales).ToString("0.00");
            }

            // Removes one leading zero, so "0456" is written as "456". Because _KeyCard itself is
            // changed, each further call removes another leading zero if one is left.
            if (_KeyCard.StartsWith("0"))
                _KeyCard = _KeyCard.Substring(1);

            // The 31 fields are written in this fixed order with no trailing separator. Null
            // fields become empty columns, and _sales and _StdPrice are formatted to two decimals.
            write +=
                _Kassentag + ";" +
                _Uhrzeit + ";" +
                _Kassenstation + ";" +
                _Belegnummer + ";" +
                _Kassierer + ";" +
                _Zahlungsart + ";" +
                _KeyCard + ";" +
                _MainGroup + ";" +
                _SubGroup + ";" +
                 ";" +
                _PriceList + ";" +
                "100" + ";" +
                 _PositionType + ";" +
                 _ArticleNumber + ";" +
                _Tax + ";" +
                _quantity + ";" +
                _sales.ToString("0.00") + ";" +
                _ArticleDescription + ";" +
                _Balance + ";" +
                _StdPrice.ToString("0.00") + ";" +
                _Progresscounter + ";" +
                "0" + ";" +
                "1" + ";" +
                "" + ";" +
                "" + ";" +
                "" + ";" +
                _SC + ";" +
                _SSC + ";" +
                "" + ";" +
                _ActionType + ";" +
                _ActionCounter
                 ;
                return write;
        }
    }
}
