/*
 * Receipt options and label texts, all mapped by ClassFactory to the "POS" section: a bool that
 * switches printing on, a destination string and the labels for each receipt line. The Entry
 * strings are the exact keys read from the file, spelling included, so changing one makes existing
 * stored values unreachable. Field initializers remain in force while a key is empty, and
 * SaveSettings writes them out when the stored text differs from them.
 */
using CardReader.Reflection;

namespace CardReader.Settings
{
    public class Settings_Receipt
    {
        /// <summary>
        /// Stored as an INI bool; off by default.
        /// </summary>
        private bool _PrintReceipt = false;
        /// <summary>
        /// Default destination text, kept until the file supplies a non-empty value.
        /// </summary>
        private string _ReceiptDestination = "print";
        /// <summary>
        /// Neither this label nor _ReceiptNewGroup ends with a space, unlike the labels below.
        /// </summary>
        private string _ReceiptTextStart = "Aktion:";
        private string _ReceiptNewGroup = "Firmenwechsel";
        /// <summary>
        /// Contains a non-ASCII character; it is stored as-is, with no encoding step in this class.
        /// </summary>
        private string _ReceiptNewValidTo = "Neue Gültigkeit: ";
        private string _ReceiptNewPriceList = "Neue Preisliste: ";
        /// <summary>
        /// Ends with a space, so a value can follow directly, as in "Neuer Saldo von: " followed by
        /// the amount.
        /// </summary>
        private string _ReceiptNewBalance = "Neuer Saldo von: ";
        private string _ReceiptOldBalance = "Alter Saldo von: ";
        private string _ReceiptApprication = "Aufwertung von: ";
        private string _ReceiptDeprication = "Abwertung von: ";

        /// <summary>
        /// Read with String_To_Bool when the key is non-empty; an empty key keeps printing off.
        /// </summary>
        [IniEntry(Caption = "POS", Entry = "printreciept", DataType = IniDataType._Bool)]
        public bool PrintReceipt
        {
            get
            {
                return _PrintReceipt;
            }
            set
            {
                _PrintReceipt = value;
            }
        }

        /// <summary>
        /// Text entry with no DataType, so it defaults to _Text and is copied unchanged.
        /// </summary>
        [IniEntry(Caption = "POS", Entry = "recieptfiledestination")]
        public string ReceiptDestination
        {
            get
            {
                return _ReceiptDestination;
            }
            set
            {
                _ReceiptDestination = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextstart")]
        public string ReceiptTextStart
        {
            get
            {
                return _ReceiptTextStart;
            }
            set
            {
                _ReceiptTextStart = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextnewgroup")]
        public string ReceiptTextNewGroup
        {
            get
            {
                return _ReceiptNewGroup;
            }
            set
            {
                _ReceiptNewGroup = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextvalidto")]
        public string ReceiptTextNewValidTo
        {
            get
            {
                return _ReceiptNewValidTo;
            }
            set
            {
                _ReceiptNewValidTo = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextnewpricelist")]
        public string ReceiptTextNewPriceList
        {
            get
            {
                return _ReceiptNewPriceList;
            }
            set
            {
                _ReceiptNewPriceList = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextbalancenew")]
        public string ReceiptTextNewBalance
        {
            get
            {
                return _ReceiptNewBalance;
            }
            set
            {
                _ReceiptNewBalance = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextbalanceold")]
        public string ReceiptTextOldBalance
        {
            get
            {
                return _ReceiptOldBalance;
            }
            set
            {
                _ReceiptOldBalance = value;
            }
        }

        [IniEntry(Caption = "POS", Entry = "reciepttextapprecation")]
        public string ReceiptTextApprecation
        {
            get
            {
                return _ReceiptApprication;
            }
            set
            {
                _ReceiptApprication = value;
            }
        }

        /// <summary>
        /// The last receipt label; like the others it goes through the _Text branch in both
        /// directions.
        /// </summary>
        [IniEntry(Caption = "POS", Entry = "reciepttextdeprecation")]
        public string ReceiptTextDeprecation
        {
            get
            {
                return _ReceiptDeprication;
            }
            set
            {
                _ReceiptDeprication = value;
            }
        }
    }
}
