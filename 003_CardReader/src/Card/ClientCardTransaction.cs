/*
 * Models card bookings in two ways: as a plain record of one booking that can also break a coin
 * payout text into counts, and as a loader transaction that works out what a card's balance would
 * be after a booking. CardTransaction is a property bag, and its List method only reads Info1 when
 * Type is "RUECH". It turns text such as "3*0,10+8*0,50" into coin counts keyed by
 * CashDispenserCoin. DravotorLoaderTransaction wraps a DravotorLoaderCard, an amount and a type,
 * and computes EndSaldo and the loading limits from the card's Saldo, MaxSaldo and CardCaution
 * each time they are read. Adding the detail key "OtherType" sets a flag that EndSaldo checks when
 * Type is NONE, so that detail must be added before EndSaldo is read.
 */
#region USING DIRECTIVES

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Xml.XPath;
using Microsoft.Win32;

#endregion

namespace CardReader.Card
{
    /// <summary>
    /// Flat record of one card booking; every property is a plain get/set over its backing field,
    /// with no validation.
    /// </summary>
    public class CardTransaction
    {
        #region Properties
        private long _TransactionId;
        public long TransactionId
        {
            get { return this._TransactionId; }
            set { this._TransactionId = value; }
        }

        private long _CardDbId;
        public long CardDbId
        {
            get { return this._CardDbId; }
            set { this._CardDbId = value; }
        }

        private long _CardNo;
        public long CardNo
        {
            get { return this._CardNo; }
            set { this._CardNo = value; }
        }

        private string _CardNo2;

        public string CardNo2
        {
            get { return this._CardNo2; }
            set { this._CardNo2 = value; }
        }

        private DateTime _Date;
        public DateTime Date
        {
            get { return this._Date; }
            set { this._Date = value; }
        }

        private string _Type;
        public string Type
        {
            get { return this._Type; }
            set { this._Type = value; }
        }

        private string _User;
        public string User
        {
            get { return this._User; }
            set { this._User = value; }
        }

        private string _VoucherNo;
        public string VoucherNo
        {
            get { return this._VoucherNo; }
            set { this._VoucherNo = value; }
        }

      
        private string _Terminal;
        public string Terminal
        {
            get { return this._Terminal; }
            set { this._Terminal = value; }
        }

        private long _Counter;
        public long Counter
        {
            get { return this._Counter; }
            set { this._Counter = value; }
        }

        private decimal _Balance;
        public decimal Balance
        {
            get { return this._Balance; }
            set { this._Balance = value; }
        }

        private decimal _BalanceOld;
        public decimal BalanceOld
        {
            get { return this._BalanceOld; }
            set { this._BalanceOld = value; }
        }

        private decimal _Amount;
        public decimal Amount
        {
            get { return this._Amount; }
            set { this._Amount = value; }
        }

        private string _DeviceId;
        public string DeviceId
        {
            get { return this._DeviceId; }
            set { this._DeviceId = value; }
        }

        private DateTime _TransactionDate;
        public DateTime TransactionDate
        {
            get { return this._TransactionDate; }
            set { this._TransactionDate = value; }
        }

        private string _Info1;
        public string Info1
        {
            get { return this._Info1; }
            set { this._Info1 = value; }
        }

        /// <summary>
        /// Unlike the other Info fields, starts as an empty string rather than null.
        /// </summary>
        private string _Info2 = string.Empty;
        public string Info2
        {
            get { return this._Info2; }
            set { this._Info2 = value; }
        }

        private string _Info3;
        public string Info3
        {
            get { return this._Info3; }
            set { this._Info3 = value; }

        }

        private string _Info4;
        public string Info4
        {
            get { return this._Info4; }
            set { this._Info4 = value; }
        }

        private string _Info5;
        public string Info5
        {
            get { return this._Info5; }
            set { this._Info5 = value; }
        }

        private string _GUID;
        public string GUID
        {
            get { return this._GUID; }
            set { this._GUID = value; }
        }

        private long _WVNR;
        public long WVNR
        {
            get { return this._WVNR; }
            set { this._WVNR = value; }
        }

        private long _userGroup;
        public long UserGroup
        {
            get { return this._userGroup; }
            set { this._userGroup = value; }
        }

        private long _subGroup;
        public long SubGroup
        {
            get { return this._subGroup; }
            set { this._subGroup = value; }
        }

        private decimal _Pledge;
        public decimal Pledge
        {
            get { return this._Pledge; }
            set { this._Pledge = value; }
        }

        private int _PriceList;
        public int PriceList
        {
            get { return this._PriceList; }
            set { this._PriceList = value; }
        }

        private int _SyncState;
        public int SyncState
        {
            get { return this._SyncState;}
            set { this._SyncState = value; }
        }

        private DateTime _CashDate;
        public DateTime CashDate
        {
            get { return this._CashDate; }
            set { this._CashDate = value; }
        }

        private string _CardUID;
        public string CardUID
        {
            get { return this._CardUID; }
            set { this._CardUID = value; }
        }

        private int _TransStatus;
        public int TransStatus
        {
            get { return _TransStatus; }
            set { _TransStatus = value; }
        }
        #endregion

        public override string ToString()
        {
            // Gives, for example, "TransactionId: 5 1234" for TransactionId 5 and CardNo 1234.
            return "TransactionId: "+TransactionId +" "+CardNo;
        }

        #region public Dictionary<CashDispenserCoin, int> List()
        /// <summary>
        /// Stellt die Geldbeträge in einer einlösung in ein Dictionary 
        /// </summary>
        /// <returns></returns>

        public Dictionary<CardTransaction.CashDispenserCoin,
                int> List()
        {


            // Stays null unless Type is exactly "RUECH" (the comparison is case-sensitive) and
            // Info1 matches the pattern below, so callers must tell null apart from an empty
            // dictionary.
            Dictionary<CardTransaction.CashDispenserCoin, int> return_list = null;
            if (_Type == @"RUECH")
            {


                // Requires digits, '*', one digit, a comma and later a '+', so a single-coin text
                // such as "3*0,10" does not match and List returns null; Info1 must not be null
                // here, since Regex.IsMatch throws on null input.
                Regex regex = new Regex(@"\d*[*]\d{1}[,].*[+]");
                if (regex.IsMatch(_Info1))
                {
                    return_list = new Dictionary<CardTransaction.CashDispenserCoin, int>();
                    // Beispiel "3*0,10+8*0,50+21*1,00+9*2,00"
                    string[] coins = _Info1.Split(new char[] { '+' });

                    foreach (string coin in coins)
                    {
                        // Each '+'-separated segment must contain a '*', otherwise details[1]
                        // below is out of range.
                        string[] details = coin.Split(new char[] {'*'});

                        int value; //Anzahl der Geldstücke
                        // A count that fails to parse becomes 0, and the value > 0 check below
                        // then skips that segment.
                        if (!int.TryParse(details[0],out value))
                            value = 0;

                        int centValue;

                        // If the coin value fails to parse, _value stays 0, so centValue is 0 and
                        // maps to NA.
                        double _value=0;

                        double.TryParse(details[1].Replace("€","").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _value ); //den unterteil der Geldstückes "0,10" => "10"
                        // Turns the coin value into cents, so it can be cast to CashDispenserCoin.
                        // "3*0,10+8*0,50+21*1,00+9*2,00" gives C10=3, C50=8, E1=21, E2=9: the comma
                        // is the decimal separator, whatever the culture.
                        centValue = (int) (_value*100);
         

                        // Dictionary.Add throws if the same coin value appears twice, as in
                        // "1*0,10+2*0,10"; a cent value that has no enum member, such as 25, is
                        // still cast and stored, because enum casts are not checked.
                        if (value>0)
                            return_list.Add((CardTransaction.CashDispenserCoin) centValue,value); //value ist die Menge der zur einlösung ausgegebenen Geldstukcs Bsp value=8 => 8 stk des Geldstuckes 0,50
                    }
                }

            }
            return return_list;
        }
        #endregion

        #region enum CashDispenserCoin
        /// <summary>
        /// Member values equal the coin's worth in cents, which is what lets List cast centValue
        /// straight to this type; NA is 0.
        /// </summary>
        public enum CashDispenserCoin
        {
            NA, C1=1, C2=2, C5=5, C10=10, C20=20, C50=50, E1= 100, E2=200
        };
        #endregion


    }

    #region DravotorLoaderTransaction
    /// <summary>
    /// A pending load or refund on a DravotorLoaderCard, plus free-form details keyed by string.
    /// </summary>
    public class DravotorLoaderTransaction
    {
        protected DravotorLoaderCard _Card;
        public DravotorLoaderCard Card
        {
            get { return _Card; }
            set { _Card = value; }
        }

        protected decimal _Amount;
        public decimal Amount
        {
            get { return _Amount; }
            set { _Amount = value; }
        }

        protected DravotorLoaderTransactionTypes  _Type;
        public DravotorLoaderTransactionTypes Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        /// <summary>
        /// Set only by AddDetail with the key "OtherType", whatever value is passed, and never
        /// reset; EndSaldo reads it.
        /// </summary>
        protected Boolean OtherType;

        #region MaximalLoadingAmount
        /// <summary>
        /// Remaining room on the card, for example MaxSaldo 100 and Saldo 30 give 70; 0 when no
        /// card is set, and negative if Saldo already exceeds MaxSaldo.
        /// </summary>
        public decimal MaximalLoadingAmount
        {
            get
            {
                decimal result = 0;
                if (_Card != null)
                {
                    result = _Card.MaxSaldo - _Card.Saldo;
                }
                return result;
            }
        }
        #endregion

        #region MaximalSaldo
        public decimal MaximalSaldo
        {
            get
            {
                decimal result = 0;
                if (_Card != null)
                {
                    result = _Card.MaxSaldo;
                }
                return result;
            }
        }
        #endregion

        #region Detail
        protected Dictionary<string, object> _Detail = new Dictionary<string, object>();
        public Dictionary<string, object> Detail
        {
            get { return _Detail; }
            set { _Detail = value; }
        }
        #endregion

        #region ActualBelegnr
        public string ActualBelegnr { get; set; }
        #endregion

        #region AddDetail()
        /// <summary>
        /// An existing key is overwritten, not duplicated; the OtherType flag is raised even if
        /// Value is false or null.
        /// </summary>
        public void AddDetail(string Key, object Value)
        {
            if (Key == "OtherType")
            {
                OtherType = true;
            }

            if (!_Detail.ContainsKey(Key))
                _Detail.Add(Key, Value);
            else
                _Detail[Key] = Value;
        }
        #endregion

        #region GetDetail()
        /// <summary>
        /// A missing key gives string.Empty, so callers cannot tell an absent key from a stored
        /// empty string.
        /// </summary>
        public object  GetDetail(string key)
        {
            if (_Detail.ContainsKey(key))
            { return _Detail[key]; }
            return string.Empty;
        }
        #endregion

        #region EndSaldo
        /// <summary>
        /// Balance the card would have after this transaction. Null means there is no card, or Type
        /// is NONE without the OtherType flag.
        /// </summary>
        public decimal? EndSaldo
        {
            get
            {
                decimal result = 0;
                if (_Card == null)
                {
                    return null;
                }
                else
                {
                    // With OtherType set, NONE is treated as a load; the switch has no NONE case,
                    // so this result is returned unchanged.
                    if (Type == DravotorLoaderTransactionTypes.NONE)
                    {
                        if(OtherType)
                        {
                            result = _Card.Saldo + _Amount;
                        }
                        else
                        {
                            return null;
                        }
                       
                    }

                    switch (Type)
                    {
                        case DravotorLoaderTransactionTypes.AUFCH:
                        case DravotorLoaderTransactionTypes.AUFEC:
                        case DravotorLoaderTransactionTypes.OTRABOOK: 
                        case DravotorLoaderTransactionTypes.AUFLO:
                            // Loads add _Amount with its sign as given.
                            result = _Card.Saldo + _Amount;
                            break;
                        case DravotorLoaderTransactionTypes.RUECH:
                        case DravotorLoaderTransactionTypes.RUEEC:
                        case DravotorLoaderTransactionTypes.RUECHCD:
                            // Refunds subtract the absolute amount, so the sign does not matter:
                            // Saldo 20 with Amount 5 or -5 gives 15.
                            result = _Card.Saldo - Math.Abs(_Amount);
                            break;
                        case DravotorLoaderTransactionTypes.GCRUECH:
                        case DravotorLoaderTransactionTypes.GCRUECHCD:
                            // The card deposit is added first. Saldo 20, Amount 30, CardCaution 5
                            // gives -5, which is clamped to 0; Saldo 20, Amount 10 gives 15, and
                            // taking the deposit off again leaves 10. A sum of exactly 0 stays 0.
                            result = _Card.Saldo - Math.Abs(_Amount) + _Card.CardCaution;
                            if (result < 0)
                            {
                                result = 0;
                            }
                            else if (result > 0)
                            {
                                result -= _Card.CardCaution;
                            }
                            break;
                        case DravotorLoaderTransactionTypes.GCRUEEC:
                            // Unlike GCRUECH, this keeps the deposit in the result and applies no
                            // clamp: Saldo 20, Amount 30, CardCaution 5 gives -5.
                            result = _Card.Saldo - Math.Abs(_Amount) + _Card.CardCaution;
                            break;
                        case DravotorLoaderTransactionTypes.PARTPAYMENT:
                            // Same arithmetic as the refund cases above.
                            result = _Card.Saldo - Math.Abs(_Amount);
                            break;
                        case DravotorLoaderTransactionTypes.GCAUFCH:
                        case DravotorLoaderTransactionTypes.GCAUFEC:
                            // Ignores the current Saldo: Amount 20 with CardCaution 5 gives 15.
                            result = _Amount - _Card.CardCaution;
                            break;
                    }
                    // Any type the switch does not name leaves result at 0, except NONE with
                    // OtherType, whose value was set above.
                    return result;
                }
            }
        }
        #endregion

    }
    #endregion
}
