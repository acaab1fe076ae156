/*
 * Turns the reader's memory value string, a sequence of name=value entries each closed by '|',
 * into display text and copies it into card objects by reflection. GetCard and GetCCCard are the
 * public entry points: they reset or create the target and, for each member of the PP or CC field
 * enum that has a matching property, fetch a value and set it as a string. GetValueHexString cuts
 * the raw value out of the memory string and looks up its field type in the PP table, falling back
 * to the CC table. ConvertCardData then turns the hex text into decimal, date or ASCII text
 * according to that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardReader.Interfaces.Net.Communication_Classes;
using System.Text.RegularExpressions;
using System.Reflection;
using CardReader.Device;
using System.Globalization;
using CardReader.CardContent;
using CardReader.Extenstions;
using CardReader.Control;

namespace CardReader.Interfaces.Wrapper
{
    /// <summary>
    /// Wrapper für die Kartenzugriffe.
    /// </summary>
    public static class CardReaderToWebBrowser
    {
        /// <summary>
        /// Typ der Daten: Byte
        /// </summary>
        const int FIELD_TYPE_BYTE = 0;
        /// <summary>
        /// Typ der Daten: String
        /// </summary>
        const int FIELD_TYPE_STRING = 1;
        /// <summary>
        /// Typ der Daten: Vorzeichenloser Integer
        /// </summary>
        const int FIELD_TYPE_UNSIGNED_NUMBER = 2;
        /// <summary>
        /// Typ der Daten: Vorzeichenbehafteter Integer
        /// </summary>
        const int FIELD_TYPE_SIGNED_NUMBER = 3;
        /// <summary>
        /// Typ der Daten: Datum
        /// </summary>
        const int FIELD_TYPE_DATE = 4;
        /// <summary>
        /// Typ der Daten: Zeit
        /// </summary>
        const int FIELD_TYPE_TIME = 5;
        /// <summary>
        /// Typ der Daten: Date und Time
        /// </summary>
        const int FIELD_TYPE_DATETIME = 6;
        /// <summary>
        /// Typ der Daten: Bit
        /// </summary>
        const int FIELD_TYPE_BIT = 7;

        #region CARD FIELD INDEX - PP

        /// <summary>
        /// Describes each PP field by type code, byte length and name; an enum value without a case
        /// returns false with type and length -1 and an empty name, while nID keeps the enum's
        /// number.
        /// </summary>
        private static bool handleGetFieldPP(DataFieldIndexPP index, out CardDataFieldInfo card)
        {
            bool retVal = true;
            card = new CardDataFieldInfo();

            card.nID = (int)index;

            switch (index)
            {
                case DataFieldIndexPP.Version:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 1;
                    card.szName = "Version";
                    break;

                case DataFieldIndexPP.KeyCard:
                    card.nFieldType = FIELD_TYPE_UNSIGNED_NUMBER;
                    card.nLength = 8;
                    card.szName = "KeyCard";
                    break;
                case DataFieldIndexPP.KCUseCounter:
                    card.nFieldType = FIELD_TYPE_UNSIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "KCUseCounter";
                    break;

                case DataFieldIndexPP.Currency:
                    card.nFieldType = FIELD_TYPE_STRING;
                    card.nLength = 3;
                    card.szName = "Currency";
                    break;

                case DataFieldIndexPP.Credit:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "Credit";
                    break;

                case DataFieldIndexPP.Pricelist:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 1;
                    card.szName = "Pricelist";
                    break;

                case DataFieldIndexPP.RebateDate:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "RebateDate";
                    break;

                case DataFieldIndexPP.RebateValue:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "RebateValue";
                    break;

                case DataFieldIndexPP.TurnoverLeftDate:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "TurnoverLeftDate";
                    break;

                case DataFieldIndexPP.TurnoverLeftValue:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "TurnoverLeftValue";
                    break;

                case DataFieldIndexPP.RevalueID:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "RevalueID";
                    break;

                case DataFieldIndexPP.Pincode:
                    card.nFieldType = FIELD_TYPE_BYTE;
                    card.nLength = 4;
                    card.szName = "Pincode";
                    break;

                case DataFieldIndexPP.Deposit:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "Deposit";
                    break;

                case DataFieldIndexPP.Group:
                    card.nFieldType = FIELD_TYPE_BYTE;
                    card.nLength = 4;
                    card.szName = "Group";
                    break;

                case DataFieldIndexPP.SubGroup:
                    card.nFieldType = FIELD_TYPE_BYTE;
                    card.nLength = 4;
                    card.szName = "SubGroup";
                    break;

                case DataFieldIndexPP.ValidFrom:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "ValidFrom";
                    break;

                case DataFieldIndexPP.ValidThrough:
                    card.nFieldType = FIELD_TYPE_SIGNED_NUMBER;
                    card.nLength = 4;
                    card.szName = "ValidThrough";
                    break;

                case DataFieldIndexPP.IdentCode:
                    card.nFieldType = FIELD_TYPE_STRING;
                    card.nLength = 14;
                    card.szName = "IdentCode";
                    break;

                default:
                    card.nFieldType = -1;
                    card.nLength = -1;
                    card.szName = "";
                    retVal = false;
                    break;
            }

            return retVal;
        }
        #endregion

        /// <summary>
        /// Konvertiert Datum.
        /// </summary>
        private static DateTime GetDate(string hex)
        {
            // The integer holds a packed date: bits 11 to 15 the day, bits 7 to 10 the month and
            // bits 0 to 6 the years after 2000.
            int nDate = (int)hex.HexString_To_Long();

            // An empty date (0) maps to 1 January 2000, the same fallback used below when the day,
            // month or year part is 0.
            if (nDate == 0)
                return new DateTime(2000, 1, 1);

            // For example 3211 (0x0C8B) gives day 1, month 9 and year 11 + 2000 = 2011.
            int nDay = ((nDate >> 11) & 0x1F);
            int nMonat = ((nDate >> 7) & 0x0F);
            int nYear = (nDate & 0x7F) + 2000;

            // A month above 12 or a day beyond the month's length makes the DateTime constructor
            // throw ArgumentOutOfRangeException.
            if ((nDay > 0) && (nMonat > 0) && (nYear > 2000))
                return new DateTime(nYear, nMonat, nDay);
            else
                return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Konvertiert einen Wert aus einer Karte.
        /// </summary>
        private static string ConvertCardData(CardDataFieldInfo data)
        {
            // Replaces data.Value with its converted form and returns it; a type code without a
            // case returns the value unchanged.
            switch (data.nFieldType)
            {
                case FIELD_TYPE_BIT:
                    {
                        // The bytes are reversed on little-endian hosts so ToInt32 reads the first
                        // byte as the most significant one.
                        byte[] baWert = MemoryValueConverter.GetBytes(data.Value, 0);

                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(baWert);
                        }

                        data.Value = BitConverter.ToInt32(baWert, 0).ToString();
                    }
                    break;

                case FIELD_TYPE_BYTE:
                    {
                        // Byte fields are hex text turned into a decimal number, e.g. "0A" becomes
                        // "10".
                        long value = Int64.Parse(data.Value, NumberStyles.HexNumber);

                        data.Value = value.ToString();
                    }
                    break;

                case FIELD_TYPE_DATE:
                    {
                        DateTime wert = GetDate(data.Value);
                        data.Value = wert.ToString("MM.yyyy");
                    }
                    break;

                case FIELD_TYPE_DATETIME:
                    {
                        DateTime wert = GetDate(data.Value);
                        data.Value = wert.ToString("yyyyMMdd HH:mm");
                    }
                    break;

                case FIELD_TYPE_SIGNED_NUMBER:
                    {
                        // Int32 hex parsing treats the top bit of eight hex digits as the sign:
                        // "FFFFFFFF" gives "-1", while "0000000A" gives "10".
                        long ret = Int32.Parse(data.Value, NumberStyles.HexNumber);
                        data.Value = ret.ToString();
                    }
                    break;

                case FIELD_TYPE_STRING:
                    {
                        // An all-zero value of 6 or 28 hex characters is shown as a single space;
                        // any other value is decoded byte by byte as ASCII text.
                        if (data.Value == "000000" || data.Value == "0000000000000000000000000000")
                        {
                            data.Value = " ";
                        }

                        else
                        {
                            ASCIIEncoding encoding = new ASCIIEncoding();
                            data.Value = encoding.GetString(data.Value.HexString_To_ByteArray());
                        }

                        break;
                    }

                case FIELD_TYPE_TIME:
                    {
                        DateTime wert = GetDate(data.Value);
                        data.Value = wert.ToString("hh:mm:ss");
                    }
                    break;

                case FIELD_TYPE_UNSIGNED_NUMBER:
                    {
                        ulong temp = 0;

                        // Unsigned values use invariant hex parsing; text that is not valid hex or
                        // exceeds 64 bits becomes "0" instead of throwing.
                        if (ulong.TryParse(data.Value, NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out temp))
                        {
                            data.Value = temp.ToString();
                        }

                        else
                        {
                            data.Value = "0";
                        }
                    }
                    break;
            }

            return data.Value;
        }

        /// <summary>
        /// Gibt Wert anhand übergebenen string zurück.
        /// </summary>
        private static string GetValueHexString(string feldname, string mem)
        {
            // No memory string means no value, returned as the empty string.
            if (mem == null)
            {
                return "";
            }

            int start;
            int end = 0;
            string retvalue = "";
            string testfeldname;

            // The part before the first '_' names the enum member used for the field table, e.g.
            // "Credit_1" looks up Credit, while the full name is searched in the memory string.
            if (feldname.Contains("_"))
            {
                testfeldname = feldname.Substring(0, feldname.IndexOf('_'));
            }

            else
            {
                testfeldname = feldname;
            }

            // A name not present as name= in the memory string yields the empty string, which the
            // callers treat as no value.
            bool trf = mem.Contains(feldname + "=");

            if (trf == true)
            {
                // feldname is reassigned to include '=', so the "=" appended below doubles it and
                // the -1 and +1 undo that. Trace: "Credit_1=0A|" gives start 0, end 11 and
                // Substring(9, 2), which is "0A". The entry must be closed by '|', else end is -1
                // and Substring throws.
                start = mem.IndexOf(feldname = feldname + "=", 0);
                end = mem.IndexOf("|", start, mem.Length - start);
                retvalue = mem.Substring(start + (feldname + "=").Length - 1, end - (start + (feldname + "=").Length) + 1);
                mem.Remove(0, mem.Length - end);

                CardDataFieldInfo info;

                try
                {
                    // The PP table is tried first; if the prefix is not a PP member, Enum.Parse
                    // throws and the CC table is used, and a prefix in neither enum throws from
                    // the catch block to the caller.
                    DataFieldIndexPP index = (DataFieldIndexPP)Enum.Parse(typeof(DataFieldIndexPP), testfeldname);
                    handleGetFieldPP(index, out info);
                }

                catch (Exception)
                {
                    DataFieldIndexCC index = (DataFieldIndexCC)Enum.Parse(typeof(DataFieldIndexCC), testfeldname);
                    handleGetFieldCC(index, out info);
                }

                info.Value = retvalue;

                // KCUseCounter values are returned as raw hex without conversion.
                if (feldname.StartsWith("KCUseCounter"))
                {
                    return info.Value;
                }

                else
                {
                    return ConvertCardData(info);
                }
                    
            }
            else
                return retvalue;

        }



        #region CARD FIELD INDEX - CC

        /// <summary>
        /// CC counterpart of handleGetFieldPP; unlike it, an unknown value also sets nID to -1.
        /// </summary>
        private static bool handleGetFieldCC(DataFieldIndexCC fieldindex, out CardDataFieldInfo data)
        {
            bool retVal = true;
            data = new CardDataFieldInfo();

            data.nID = (int)fieldindex;

            switch (fieldindex)
            {
                case DataFieldIndexCC.GID:
                    data.nFieldType = FIELD_TYPE_STRING;
                    data.nLength = 8;
                    data.szName = "GID";
                    break;

                case DataFieldIndexCC.reserved:
                    data.nFieldType = FIELD_TYPE_BYTE;
                    data.nLength = 8;
                    data.szName = "reserved";
                    break;

                case DataFieldIndexCC.Codierdatum:
                    data.nFieldType = FIELD_TYPE_DATE;
                    data.nLength = 2;
                    data.szName = "Codierdatum";
                    break;

                default:
                    data.nID = -1;
                    data.nFieldType = -1;
                    data.nLength = -1;
                    data.szName = "";
                    retVal = false;
                    break;
            }

            return retVal;
        }
        #endregion



        /// <summary>
        /// Wandelt die Kartendaten ins PP Format
        /// </summary>
        /// <param name="Memoryvaluestring"></param>
        /// <param name="retwqert"></param>
        public static void GetCard(string Memoryvaluestring, ref PP_CardSiemens retwqert)
        {
            // ref lets a caller pass null and get a new object back; an existing object is reset
            // instead.
            if (retwqert == null)
            {
                retwqert = new PP_CardSiemens();
            }

            else
            {
                retwqert.Reset();
            }

            Type typeforbase = typeof(PP_CardSiemens);
            // Only enum members whose name matches a public property of the target type are
            // filled; GetProperty returns null for the rest.
            foreach (var varenum in Enum.GetValues(typeof(DataFieldIndexPP)))
            {
                PropertyInfo pinfo = typeforbase.GetProperty(varenum.ToString());
                string tempret = "";
                if (pinfo != null)
                {
                    // These fields are read from their "_0" entry, e.g. "KeyCard_0="; enum members
                    // not listed in any branch, such as Version or Currency, use the "_1" entry.
                    if (pinfo.Name == "KeyCard" ||
                        pinfo.Name == "RebateDate" ||
                        pinfo.Name == "RebateValue" ||
                        pinfo.Name == "TurnoverLeftDate" ||
                        pinfo.Name == "TurnoverLeftValue" ||
                        pinfo.Name == "RevalueID" ||
                        pinfo.Name == "Pincode" ||
                        pinfo.Name == "Group" ||
                        pinfo.Name == "SubGroup" ||
                        pinfo.Name == "IdentCode")
                    {
                        tempret = GetValueHexString(varenum.ToString() + "_0", Memoryvaluestring);
                    }
                    else if (pinfo.Name == "ValidFrom" || pinfo.Name == "ValidThrough")
                    {
                        tempret = GetValueHexString(varenum.ToString() + "_0", Memoryvaluestring);

                        // ValidFrom and ValidThrough are re-read as month and year: the converted
                        // text "10101" maps to "01.2001"; other text is parsed as yyyyMMdd, and
                        // text that does not parse leaves the default DateTime, giving "01.0001".
                        if (tempret == "10101")
                        {
                            tempret = "01.2001";
                        }

                        else
                        {
                            DateTime temp = new DateTime();
                            DateTime.TryParseExact(tempret, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out temp);
                            tempret = temp.ToString("MM.yyyy");
                        }
                    }

                    else if (pinfo.Name == "KCUseCounter")
                    {
                        // KCUseCounter and Credit are never filled here and keep their reset or
                        // new values.
                        continue;
                    }

                    else if (pinfo.Name == "Credit")
                    {
                        continue;
                    }
                    else
                    {
                        tempret = GetValueHexString(varenum.ToString() + "_1", Memoryvaluestring);
                    }

                    // An empty result leaves the property untouched; values are set as strings, so
                    // the properties must accept string.
                    if (tempret != string.Empty)
                        pinfo.SetValue(retwqert, tempret, null);
                }
            }
        }

        /// <summary>
        /// Ermittelt byte[] von string.
        /// </summary>
        private static byte[] GetBytes(string temp)
        {
            // Each pair of hex characters becomes one byte, e.g. "0AFF" gives 0x0A and 0xFF; a
            // pair that does not parse becomes 0 because TryParse sets its output to 0, and an odd
            // trailing character is ignored.
            byte result = 0;

            byte[] ret = new byte[temp.Length / 2];
            for (int x = 0; x + 1 < temp.Length; x += 2)
            {
                string tempstring = temp.Substring(x, 2);
                Byte.TryParse(tempstring, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
                ret[x / 2] = result;
            }
            return ret;
        }

        /// <summary>
        /// Fills a CC card object from reader information: GID and coding date come from
        /// information fields, and only reserved is read from the memory value string; null is
        /// replaced by a new object and an existing one is reset.
        /// </summary>
        public static void GetCCCard(CardReaderCardInformation Memoryvaluestring, ref CC_CardSiemens retwert)
        {

            if (retwert == null)
            {
                retwert = new CC_CardSiemens();
            }

            else
            {
                retwert.Reset();
            }


            Type typeforbase = typeof(CC_CardSiemens);
            foreach (var varenum in Enum.GetValues(typeof(DataFieldIndexCC)))
            {
                PropertyInfo pinfo = typeforbase.GetProperty(varenum.ToString());
                string tempret = "";
                if (pinfo != null)
                {
                    switch (pinfo.Name)
                    {
                        case "GID":
                            {
                                // The card ID is copied as it is, without hex conversion.
                                tempret = Memoryvaluestring.CardId;
                                
                                break;
                            }

                        case "reserved":
                            {
                                // reserved is looked up without a suffix, so the memory string
                                // must contain "reserved="; its byte type turns the hex into a
                                // decimal number.
                                tempret = GetValueHexString(varenum.ToString(), Memoryvaluestring.MemoryValueString);
                                break;
                            }

                        case "Codierdatum":
                            {
                                // The coding date shown is the month and year of ValidTo, not a
                                // value from the memory string.
                                tempret =  Memoryvaluestring.ValidTo.ToString("MM.yyyy");
                                break;
                            }
                    }


                    // An empty value, such as a missing reserved entry, leaves the property as
                    // reset.
                    if (tempret != string.Empty)
                        pinfo.SetValue(retwert, tempret, null);
                }
            }

        }
    }
}
