/*
 * Reads and writes an open-payment GID card on Mifare Classic, opened with both keys under the
 * name "openpaymentGID", with a CRC16 calculator set in the constructor. It handles three named
 * fields: the GID as ASCII text, the coding date packed into 16 bits, and reserved bytes. SetValue
 * turns text into field bytes; for GID and coding date it stores them with SetMemoryValue and
 * queues them with AddWritingValue. FillStruct maps the GID to CardId, the reserved bytes as hex
 * to CCGID and the coding date to ValidTo.
 */
using System;
using CardReader.Action;
using CardReader.CardHandler.Model;
using CardReader.Control;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Helper;
using System.Text;

namespace CardReader.CardContent
{
    public class OpenPaymentGIDMifareClassic : CardMemoryBaseMifare_Classic
    {
        protected struct FieldNames
        {
            public const string GID = "GID";
            public const string CodierDatum = "Codierdatum";
            public const string Reserve = "reserved";
        }

        public bool CasinoOrPrepaid = false;

        public OpenPaymentGIDMifareClassic(byte[] GIDKeyA, byte[] GIDkeyB) :
            base(GIDKeyA, GIDkeyB, "openpaymentGID")
        {
            _CrcCalculator = new CRC_Calculator(CRC_Calculator.CRCPolynom.CRC16_16_12_5_1, 5330);
            
        }

        /// <summary>
        /// Gives year*10000 + month*100 + day as one number, the eight-digit text that the
        /// CodierDatum branch of SetValue slices apart.
        /// </summary>
        int getDate(DateTime d)
        {
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }



        public void SetGID(string Value)
        {
            SetValue("GID", Value);
        }

        public void SetCodierDatum(DateTime dt)
        {
            var d = getDate(dt);
            SetValue(FieldNames.CodierDatum, d.ToString());
        }

        public string GetGID()
        {
            ASCIIEncoding ae = new ASCIIEncoding();
            // A GID shorter than the field was padded with zero bytes, which are not part of it.
            return ae.GetString(GetMemoryValueArray("GID")).TrimEnd('\0');
        }

        /// <summary>
        /// Bits 11-15 hold the day, bits 7-10 the month and bits 0-6 the years after 2000, so 31125
        /// gives day 15, month 3, year 2021. A zero value, or a zero day, month or year offset,
        /// gives 1 Jan 2000. A month above 12 or a day past the month's end makes the DateTime
        /// constructor throw.
        /// </summary>
        public DateTime GetCodierDatum()
        {
            var bytes = GetMemoryValueArray("Codierdatum");
            var value = MemoryValueConverter.GetInt(bytes);
            if (value == 0)
                return new DateTime(2000, 1, 1);
            var d = (value >> 11) & 0x1F;
            var m = (value >> 7) & 0x0F;
            var y = (value & 0x7F) + 2000;
            if (d > 0 && m > 0 && y > 2000)
            {
                return new DateTime(y, m, d);
            }
            return new DateTime(2000, 1, 1);
        }

        int GetCodierDate()
        {
            var bytes = GetMemoryValueArray(FieldNames.CodierDatum);
            var value = MemoryValueConverter.GetInt(bytes);
            return value;
        }

        /// <summary>
        /// Each byte becomes two hex digits, and the text is right-padded with '0' to 16
        /// characters, so 01 AB gives "01AB000000000000". Longer text is kept whole.
        /// </summary>
        string GetReserve() {
            var bytes = GetMemoryValueArray (FieldNames.Reserve);
            StringBuilder sb = new StringBuilder ();
            foreach (byte b in bytes) {
                sb.Append (b.ToString ("X2"));
            }
            if (sb.Length != 16) {
                for (int i = sb.Length; i< 16; i ++) {
                    sb.Append ("0");
                }
            }
            return sb.ToString ();
        }
        
        public override void FillStruct(ref CardReaderCardInformation info)
        {
            base.FillStruct(ref info);
            info.StructType = CardInformationType.OPENPAYMENT;
            info.CardId = GetGID();
            info.CCGID = GetReserve();
            info.ValidTo = GetCodierDatum();
        }
        
        
               

        /// <summary>
        /// Setzt ein Wert.
        /// </summary>
        /// <param name="name">bekannte Namen: "GID","Codierdatum","reserved"</param>
        /// <param name="Value">der Wert entsprechend des Datentyps</param>
        public override void SetValue(string name, string Value)
        {
            byte[] bytes;
            // Names other than the three below are ignored.
            switch (name)
            {
                // A GID shorter than the field is zero-padded to ValueLength, which GetGID trims
                // off again. A longer one is stored at its own length.
                case FieldNames.GID:
                     bytes = new ASCIIEncoding().GetBytes(Value);
                    var m2 = GetMemoryValue("GID");
                    m2.Values = bytes;
                    if (bytes.Length < m2.ValueLength)
                    {
                        m2.Values = new byte[m2.ValueLength];
                        Array.Copy(bytes, 0, m2.Values, 0, bytes.Length);
                    }
                    SetMemoryValue("GID", m2);
                    AddWritingValue(m2, GetValueIndex(name));
                    break;
                case FieldNames.CodierDatum:
                     // Value must be yyyymmdd with at least 8 characters, or Substring throws;
                     // parts that do not parse count as 0. The packing mirrors GetCodierDatum: day
                     // 15, month 3, year 2021 gives 15<<11 | 3<<7 | 21 = 31125, stored as 2 bytes.
                     string day = Value.Substring(6, 2);
                     string month = Value.Substring(4, 2);
                     string year = Value.Substring(0, 4);
                     int d=0, m = 0, y=0;
                     int.TryParse(day, out d);
                     int.TryParse(month, out m);
                     int.TryParse(year, out y);
                     var mval = 0;
                     mval = d << 11;
                     mval |= m << 7;
                     mval |= y-2000;
                     var barr = MemoryValueConverter.GetByteArr(mval, 2);
                     var _m = GetMemoryValue("Codierdatum");
                     _m.Values = barr;
                     _m.ValueLength = (byte)barr.Length;
                     SetMemoryValue("Codierdatum", _m);
                     AddWritingValue(_m, GetValueIndex(name));
                    

                    break;
                case FieldNames.Reserve:
                    // Taken as any other field of the layout: a number, or "reserved=" with hex
                    // bytes or 0xFF.
                    SetValue(GetValueIndex(name), name, Value);
                    break;
            }



        }
    }
}
