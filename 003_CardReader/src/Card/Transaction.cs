/*
 * Holds the data types for card transactions: a minimal ID/amount pair for an open transaction,
 * and a fuller record of one booking with its date, device, type, amount, resulting balance, sales
 * count and operation counter. Everything is plain get/set storage except the end balance in
 * cents, which is computed from the end balance on each read.
 */
using System;

namespace CardReader.Card
{
    /// <summary>
    /// Public fields with no logic, so callers set the ID and amount directly.
    /// </summary>
    public class OpenTransaction
    {
        public long TransID;
        public decimal TransAmount; 
    }
    public class CardTransactions
    {
        public DateTime TransDatum 
        {
            get 
            {
                return this._TransDatum;
            }
            set 
            {
                this._TransDatum = value;
            }
        }

        public string DeviceName { get => _DeviceName;set => _DeviceName = value;}

        public string TransType 
        {
            get 
            {
                return this._TransType;
            }
            set 
            {
                this._TransType = value;
            }
        }

        public decimal TransAmount 
        {
            get 
            {
                return this._TransAmount;
            }
            set 
            {
                this._TransAmount = value;
            }
        }

        public long TransActionID
        {
            get;set;
        }

        public string CardID 
        {
            get;set;
        }

        public int SalesCount 
        {
            get 
            {
                return this._SalesCount;
            } 
            set
            {
                this._SalesCount = value;
            }
        }

        public decimal TransEndsaldo 
        {
            get 
            {
                return this._TransEndsaldo;
            }
            set
            {
                this._TransEndsaldo = value;
            }
        }

        /// <summary>
        /// Rounds to two decimals before scaling. Math.Round on a decimal rounds halves to even by
        /// default, so 12.345 becomes 12.34 and the result is 1234.00. The result stays a decimal
        /// and is not converted to an integer type.
        /// </summary>
        public decimal TransEndSaldoCent
        {
            get
            {
                return Math.Round(_TransEndsaldo, 2) * 100;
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

        private DateTime _TransDatum;
        private string _DeviceName;
        private string _TransType;
        private decimal _TransAmount;       
        protected int _SalesCount;
        protected decimal _TransEndsaldo;
        protected long _ProgressCounter;
        
    }


}
