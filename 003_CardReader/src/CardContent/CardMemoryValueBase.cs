/*
 * Describes one named field of card memory: its offset, its byte length, its type string and its
 * current bytes. It also decodes those bytes to text, orders fields by offset and makes a shallow
 * clone. CardMemoryBase copies Values into its buffer at StartPositionInData when a value is set.
 */
using System;
using CardReader.Extenstions;
using CardReader.Control;

namespace CardReader.CardContent
{
    public class CardMemoryValueBase : IComparable<CardMemoryValueBase>, ICloneable
    {
        public string ValueName;


        public byte StartPosition;


        public byte ValueLength;

        public byte[] Values;

        private string _Type;
        /// <summary>
        /// An empty type is stored and reported as "bin", while null stays null.
        /// </summary>
        public string Type
        {
            get
            {
                if (_Type == "")
                    return "bin";
                else
                    return _Type;
            }
            set
            {
                if (value == string.Empty)
                {
                    _Type = "bin";
                }
                else
                {
                    _Type = value;
                }
            }
        }

        public string Crc_Type;


        public int StartPositionInData;
        public bool isNotStatic;
        public string Darstellung;

        /// <summary>
        /// Decodes this object's own Values rather than the card buffer. In the date case, unlike
        /// CardMemoryBase.GetValue, zero bytes are skipped and add no digits to the text that is
        /// converted into a date.
        /// </summary>
        public string GetValue
        {
            get
            {

                int retvalue = 0;

                switch (Type)
                {
                    case CardMemoryBase.ValueTypes.Bin:
                    case CardMemoryBase.ValueTypes.Bin2:

                        retvalue = MemoryValueConverter.GetInt(Values);

                        return retvalue.ToString();


                    case CardMemoryBase.ValueTypes.HexString:

                        return MemoryValueConverter.GetHexString(Values);


                    case CardMemoryBase.ValueTypes.Date_Bin:

                        DateTime datetime = new DateTime();
                        bool isDateInit = false;
                        String hexinit = String.Empty;

                        foreach (byte b in Values)
                        {
                            if (b > 0)
                            {
                                isDateInit = true;
                                String astring = b.ToString("X");
                                if (astring.Length == 1)
                                {
                                    astring = "0" + astring;
                                }
                                hexinit += astring;
                            }

                        }

                        if (isDateInit)
                        {
                            hexinit = CardReaderFun.ConvertUID(hexinit, "1");

                            if (hexinit.Length == 8)
                            {
                                datetime = new DateTime(
                                    hexinit.Substring(0, 4).Get_Int(),
                                    hexinit.Substring(4, 2).Get_Int(),
                                    hexinit.Substring(6, 2).Get_Int());
                            }
                        }

                        retvalue = (datetime.Year == 1) ? 1200 * 10000 + (datetime.Month * 100) + datetime.Day : datetime.Year * 10000 + (datetime.Month * 100) + datetime.Day;
                        return retvalue.ToString();


                    default:

                        retvalue = MemoryValueConverter.GetInt(Values);

                        break;
                }


                return retvalue.ToString();
            }

        }

        public string[] DefaultValueSelection;


        #region IComparable<CardMemoryEntry> Members

        /// <summary>
        /// Orders by StartPositionInData only, so two fields at the same offset compare equal
        /// whatever their length or name.
        /// </summary>
        public int CompareTo(CardMemoryValueBase obj)
        {
            if (this.StartPositionInData == obj.StartPositionInData)
                return 0;
            else if (this.StartPositionInData > obj.StartPositionInData)
                return 1;
            else
                return -1;
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Makes a shallow copy: the Values and DefaultValueSelection arrays are shared, so
        /// changing a byte in place shows in both objects, while assigning a new array does not. An
        /// empty Type becomes "bin" in the copy through the setter.
        /// </summary>
        public object Clone()
        {
            CardMemoryValueBase retvalue = new CardMemoryValueBase();


            retvalue.ValueName = this.ValueName;


            retvalue.StartPosition = this.StartPosition;


            retvalue.ValueLength = this.ValueLength;

            retvalue.Values = this.Values;

            retvalue.Type = this.Type;

            retvalue.Crc_Type = this.Crc_Type;

            retvalue.StartPositionInData = this.StartPositionInData;
            retvalue.isNotStatic = this.isNotStatic;
            retvalue.Darstellung = this.Darstellung;
            retvalue.DefaultValueSelection = this.DefaultValueSelection;


            return retvalue;
        }

        #endregion
    }
}
