/*
 * Holds one card transaction (type, amount, time, card ID and file name) and turns it into a
 * semicolon-separated text line. ToFileContent writes type, amount and timestamp, and adds a
 * column of key=value pairs when Details is present. ToString writes only the first three fields.
 */
using System;
using System.Collections.Generic;
namespace CardReader.Files
{
    public class FileTransaction
    {
        private string _filename;
        private Decimal _Amount;
        private String _Type;
        private DateTime _TransDate;
        private string _CardID;
        /// <summary>
        /// Optional extra data. When it is null, the details column is left out. Every value must
        /// be non-null, because ToString is called on it.
        /// </summary>
        public Dictionary<string, object> Details;

        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }
        public decimal Amount
        {
            get
            {
                return _Amount;
            }

            set
            {
                _Amount = value;
            }
        }
        public string Type
        {
            get
            {
                return _Type;
            }

            set
            {
                _Type = value;
            }
        }
        public DateTime TransDate
        {
            get
            {
                return _TransDate;
            }

            set
            {
                _TransDate = value;
            }
        }
        public string CardID
        {
            get
            {
                return _CardID;
            }

            set
            {
                _CardID = value;
            }
        }

        /// <summary>
        /// Gibt Dateiformatierte Kaufinformationen zurück
        /// </summary>
        /// <returns></returns>
        public String ToFileContent()
        {
            // The amount uses the current culture's number format. H gives a 24-hour hour without
            // a leading zero, so the time reads like 9:05:07.
            var content = _Type + ";"+ _Amount + ";" + _TransDate.ToString("dd.MM.yyyy H:mm:ss");
            if (Details != null)
            {
                string details = string.Empty;
                foreach(KeyValuePair<string,object> elem in Details)
                {
                    // Each pair ends with a bar, so entries a=1 and b=2 give "a=1|b=2|". An empty
                    // dictionary still adds a trailing semicolon.
                    details += elem.Key + "=" + elem.Value.ToString() + "|";
                }
                content += ";" + details;
            }
            return content;
        }

        public override string ToString()
        {
            return _Type + ";" + _Amount + ";" + _TransDate.ToString("dd.MM.yyyy H:mm:ss");
        }
    }
}
