/*
 * Card-handling limits that ClassFactory reads from and saves to the settings file as decimals.
 * The two values sit in different sections, payment and general. The field initializers remain in
 * force when a key is missing or empty.
 */
using CardReader.Reflection;
using CardReader.Extenstions;


namespace CardReader.Settings
{
    public class CardHandlerSettings
    {
        /// <summary>
        /// Defaults used until FillSetting finds a non-empty value.
        /// </summary>
        private decimal _MaxLoadingAmount = 70;
        private decimal _Caution = 5;

        [IniEntry(Caption = "payment", Entry = "maxcardloadamount", DataType = IniDataType._Decimal)]
        public decimal MaxLoadingAmount
        {
            get
            {
                return _MaxLoadingAmount;
            }
            set
            {
                _MaxLoadingAmount = value;                
            }
        }

        [IniEntry(Caption = "general", Entry = "cardcaution", DataType = IniDataType._Decimal)]
        public decimal Caution
        {
            get
            {
                return _Caution;
            }
            set
            {
                _Caution = value;
            }
        }
    }
}
