/*
 * Holds the in-memory state of one read card: its identity (ID and UID), validity and status,
 * balance limits, deposit, operation counter, PIN data and the lists of open and past
 * transactions. Apart from a few derived values, every property reads or writes its backing field
 * directly, so nothing is checked or recalculated when values are set. MinSaldo and RefundAmount
 * are computed from the current balance each time they are read. The backing fields are protected,
 * so derived types can change them without going through the setters.
 */
using System;
using System.Collections.Generic;

namespace CardReader.Card
{
	public class DravotorLoaderCard
    {
        public enum eCardStatus
        {
            None,
            Empty,
            Present,
            ValidCard,
            InvalidCard
        }
        /// <summary>
        /// No shown code changes this status as a side effect of other properties, and it is
        /// separate from the Valid flag.
        /// </summary>
        public eCardStatus CardStatus 
        {
            get 
            {
                return this._CardStatus;
            }
            set 
            {
                this._CardStatus = value;
            }
        }
        public bool Valid 
        {
            get 
            {
                return this._Valid;
            }
            set 
            {
                this._Valid = value;
            }
        }
        public string ValidText 
        { 
            get;set;
        }

        public bool CardPresent
        {
            get; set;
        }

        public List<CardTransactions> OpenTransactions 
        {
            get 
            {
                return this._OpenTransactions;
            }
            set 
            {
                this._OpenTransactions = value;
            }
        }

        public List<CardTransactions> CardHistory
        {
            get
            {
                return this._History;
            }
            set
            {
                this._History = value;
            }
        }
        /// <summary>
        /// A public field rather than a property, so it can be replaced directly and is null until
        /// something assigns it.
        /// </summary>
        public OpenTransaction OpenTransactionsDisplay;
        public string CardID 
        {
            get 
            {
                return this._CardID;
            }
            set 
            {
                this._CardID = value;
            }
        }

        public CardUser User 
        {
            get 
            {
                return this._User;
            }
            set 
            {
                this._User = value;
            }
        }

        public CardCategory CardCategory 
        {
            get 
            {
                return this._CardCategory;
            }
            set 
            {
                this._CardCategory = value;
            }
        }

        public decimal Saldo 
        {
            get 
            {
                return this._Saldo;
            }
            set 
            {
                this._Saldo = value;
            }
        }

        public decimal MaxSaldo 
        {
            get 
            {
                return this._MaxSaldo;
            }
            set 
            {
                this._MaxSaldo = value;
            }
        }

        /// <summary>
        /// A negative balance overrides the stored minimum: for a balance of -12.50 this returns
        /// 12.50, while for a balance of 5.00 it returns whatever was last set through the setter.
        /// </summary>
        public decimal MinSaldo 
        {
            get 
            {
                if(this._Saldo < 0)
                    return Math.Abs(this._Saldo);
                else
                    return this._MinSaldo;

            }
            set 
            {
                this._MinSaldo = value;
            }
        }

        public bool BuyAbleCard 
        {
            get 
            {
                return this._BuyAbleCard;
            }
            set 
            {
                this._BuyAbleCard = value;
            }
        }

        public OpenTransaction OpenTransactionAmount 
        {
            get 
            {
                return this._OpenTransactionAmount;
            }
            set 
            {
                this._OpenTransactionAmount = value;
            }
        }

        public decimal CardCaution 
        {
            get 
            {
                return this._CardCaution;
            }
            set 
            {
                this._CardCaution = value;
            }
        }

        public long ProgressCounter 
        {
            get 
            {
                return this._ProgressCounter;
            }
            set 
            {
                this._ProgressCounter = value;
            }
        }

        /// <summary>
        /// Read-only and recalculated on each read. For a GUESTCARD with a deposit of 5.00 and a
        /// balance of 12.30 it gives 17.30. Any other category gives back just the balance, and a
        /// negative balance gives a negative refund.
        /// </summary>
        public decimal RefundAmount 
        {
            get 
            {
                if(this._CardCategory == CardCategory.GUESTCARD)
                    return this._CardCaution + this._Saldo;
                else
                    return this._Saldo;
            }
        }

        public int ActionBooked 
        {
            get 
            {
                return _ActionBooked;
            }
            set 
            {
                this._ActionBooked = value;
            }
            
        }

        public string CardUID 
        {
            get 
            {
                return this._CardUID;
            }
            set 
            {
                this._CardUID = value;
            }
        }

        public string PinCode
        {
            get { return this._PinCode; }
            set { this._PinCode = value; }
        }

        /// <summary>
        /// True only for a PIN amount above zero, so both 0 and negative amounts report no PIN.
        /// </summary>
        public bool PinAvailable
        {
            get { return (_PinAmount > 0); }           
        }
        public decimal PinAmount
        {
            get { return this._PinAmount; }
            set { this._PinAmount = value; }
        }

        /// <summary>
        /// Builds a one-line summary with German labels, showing the Valid flag as "Ja" or "Nein".
        /// PIN data, UID and the transaction lists are not part of it.
        /// </summary>
        public override string ToString()
        {
            return " Gültig:" + (this._Valid ? "Ja" : "Nein") +
                    " Grund:" + this.ValidText +
                    " ID:" + this._CardID +
                    " Saldo:" + this._Saldo +
                    " Vorgangszähler:" + this._ProgressCounter +
                    " Kategorie:" + this._CardCategory +
                    " MaxSaldo:" + this._MaxSaldo +
                    " Kaution:" + this._CardCaution;
        }

        protected eCardStatus _CardStatus;
        protected bool _Valid;
        /// <summary>
        /// Neither transaction list has an initializer, so both stay null until a caller assigns a
        /// list.
        /// </summary>
        protected List<CardTransactions> _History;
        protected List<CardTransactions> _OpenTransactions;
        protected string _CardID;
        protected CardUser _User;
        protected CardCategory _CardCategory;
        protected decimal _Saldo;
        protected decimal _MaxSaldo;
        protected decimal _MinSaldo;
        protected bool _BuyAbleCard = false;
        protected OpenTransaction _OpenTransactionAmount;
        protected decimal _CardCaution;
        protected long _ProgressCounter;
        protected int _ActionBooked;
        protected string _CardUID;
        /// <summary>
        /// This default PIN applies to every new card object until PinCode is set, independent of
        /// the PIN held by the card's User.
        /// </summary>
        protected string _PinCode = "1111";
        protected decimal _PinAmount;
    }
}
