/*
 * Mutable holder of string values whose names point to a card's contents, such as credit, dates
 * and chip IDs. No parsing or validation happens here. Most backing fields start as empty strings.
 * Reset blanks every public property through reflection, so callers can reuse one instance between
 * reads.
 */
using System;

namespace CardReader.Interfaces.Net.Communication_Classes
{
    public class PP_CardSiemens
    {
        private string _Version = "";

        private string _KeyCard = "";

        /// <summary>
        /// This is the only field whose default is "0" instead of an empty string; Reset later sets
        /// it to "".
        /// </summary>
        private string _KCUseCounter = "0";

        private string _Currency = "";

        private string _Credit = "";

        private string _Pricelist = "";

        private string _RebateDate = "";

        private string _RebateValue = "";

        private string _TurnoverLeftDate = "";

        private string _TurnoverLeftValue = "";

        private string _RevalueId = "";

        private string _Pincode = "";

        private string _Deposit = "";

        private string _Group = "";

        private string _SubGroup = "";

        private string _ValidFrom = "";

        private string _ValidThrough = "";

        private string _IdentCode = "";

        /// <summary>
        /// Has no initializer, so status stays null until it is set or Reset runs.
        /// </summary>
        private string _status;

        /// <summary>
        /// Each property below passes straight through to its backing field, with no conversion or
        /// checks.
        /// </summary>
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        public string KeyCard
        {
            get { return _KeyCard; }
            set { _KeyCard = value; }
        }

        public string KCUseCounter
        {
            get { return _KCUseCounter; }
            set { _KCUseCounter = value; }
        }

        public string Currency
        {
            get { return _Currency; }
            set { _Currency = value; }
        }

        public string Credit
        {
            get { return _Credit; }
            set { _Credit = value; }
        }

        public string Pricelist
        {
            get { return _Pricelist; }
            set { _Pricelist = value; }
        }

        public string RebateDate
        {
            get { return _RebateDate; }
            set { _RebateDate = value; }
        }

        public string RebateValue
        {
            get { return _RebateValue; }
            set { _RebateValue = value; }
        }

        public string TurnoverLeftDate
        {
            get { return _TurnoverLeftDate; }
            set { _TurnoverLeftDate = value; }
        }

        public string TurnoverLeftValue
        {
            get { return _TurnoverLeftValue; }
            set { _TurnoverLeftValue = value; }
        }

        public string RevalueId
        {
            get { return _RevalueId; }
            set { _RevalueId = value; }
        }

        public string Pincode
        {
            get { return _Pincode; }
            set { _Pincode = value; }
        }

        public string Deposit
        {
            get { return _Deposit; }
            set { _Deposit = value; }
        }

        public string Group
        {
            get { return _Group; }
            set { _Group = value; }
        }

        public string SubGroup
        {
            get { return _SubGroup; }
            set { _SubGroup = value; }
        }

        public string ValidFrom
        {
            get { return _ValidFrom; }
            set { _ValidFrom = value; }
        }

        public string ValidThrough
        {
            get { return _ValidThrough; }
            set { _ValidThrough = value; }
        }

        public string IdentCode
        {
            get { return _IdentCode; }
            set { _IdentCode = value; }
        }

        public string status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// An auto-property that starts as null, unlike the field-backed properties.
        /// </summary>
        public string ChipIDLong { get; set; }

        public PP_CardSiemens()
        { 
        }

        /// <summary>
        /// After Reset, every property holds "", including KCUseCounter, status, ChipIDLong and
        /// ChipID. So it does not bring back the constructor's defaults.
        /// </summary>
        public void Reset()
        {
            try
            {
                // GetProperties returns only public properties, so private fields are reached only
                // through their properties. All of them are strings, so "" fits each one, and any
                // exception is swallowed by the catch.
                foreach (System.Reflection.PropertyInfo prop in this.GetType().GetProperties())
                {
                    prop.SetValue(this, "", null);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Starts as null like _status and is blanked by Reset through ChipID.
        /// </summary>
        private string _ChipID;

        public string ChipID
        {
            get { return _ChipID; }
            set { _ChipID = value; }
        }
    }
}
