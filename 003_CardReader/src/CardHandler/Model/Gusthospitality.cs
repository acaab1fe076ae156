/*
 * Holds one guest consumption record: an identifier, its date and a price level, each behind a
 * plain get/set property with no checks, plus a public ResetKS flag that starts false.
 */
using System;

namespace CardReader.CardHandler.Model
{
    public class Gusthospitality
    {
        private string _ConsumationId;
        private DateTime _ConsumationDate;
        private int _PriceLevel;

        public string ConsumationId
        {
            get
            {
                return _ConsumationId;
            }
            set
            {
                _ConsumationId = value;
            }
        }

        public DateTime ConsumationDate
        {
            get
            {
                return _ConsumationDate;
            }
            set
            {
                _ConsumationDate = value;
            }
        }

        public int PriceLevel
        {
            get
            {
                return _PriceLevel;
            }
            set
            {
                _PriceLevel = value;
            }
        }

        /// <summary>
        /// This is a public field, not a property, and nothing in this class reads or changes it
        /// after construction.
        /// </summary>
        public bool ResetKS = false;

        public Gusthospitality()
        {
        }
    }
}
