/*
 * Converts between card bytes and text or integers: hex text to bytes, bytes to an int or decimal,
 * bytes to hex text, and an int to a byte array of fixed length. Byte order is big-endian
 * throughout, and padding goes on the left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardReader.CardContent.Base;
using CardReader.Extenstions;
using System.Globalization;


namespace CardReader.CardContent
{
    public static class MemoryValueConverter
    {



        /// <summary>
        /// Removes spaces and reads the text in two-character pairs. An odd length gets a trailing
        /// space, which HexNumber parsing accepts, so "ABC" gives 0xAB, 0x0C. Pairs that fail to
        /// parse are dropped, so the result can have fewer bytes than there are pairs. Null gives
        /// an empty array.
        /// </summary>
        public static byte[] GetBytes(string Text, int length = 0)
        {
            if (Text == null)
            {
                return new byte[] { };
            }

            StringBuilder text = new StringBuilder(Text);
            text.Replace(" ", "");
            List<string> strings = new List<string>();
            if (text.Length % 2 != 0)
            {

                text.Append(" ");
            }

            String actualstring = text.ToString();
            for (int i = 0; i < actualstring.Length; i += 2)
            {
                if ((i + 2) > actualstring.Length)
                {
                    continue;
                }
                else
                {
                    strings.Add(actualstring.Substring(i, 2));
                }
            }


            List<byte> retbytes = new List<byte>();

            //not complete
            if (length > 0)
            {
                // With length greater than 0, only the first length pairs are kept, and asking for
                // more pairs than exist throws.
                List<String> actualstrings = new List<string>(strings);

                strings = new List<string>();

                for (int i = 0; i < length; i++)
                {
                    strings.Add(actualstrings[i]);
                }
            }

            foreach (string hexS in strings)
            {
                byte by = 0;
                if (byte.TryParse(hexS, NumberStyles.HexNumber, CultureInfo.InvariantCulture,out by))
                {
                    retbytes.Add(by);
                }
            }
            return retbytes.ToArray();
        }

        /// <summary>
        /// Reads the bytes big-endian: 01 A2 gives 1*256 + 162 = 418. Null or an empty array gives
        /// 0.
        /// </summary>
        public static int GetInt(byte[] bytearray)
        {

            if (bytearray == null)
            {
                return 0;
            }

            int sum = 0;

            int length = bytearray.Length;

            for (int i = 0; i < bytearray.Length; i++)
            {
                length--;

                sum += bytearray[i] * (int)Math.Pow(256, length);
            }



            return sum;


        }

        public static decimal GetDecimal(byte[] bytearray)
        {
            return (decimal)GetInt(bytearray);
        }

        /// <summary>
        /// Parses the whole hex text as an unsigned 64-bit number and returns its decimal text.
        /// Null or empty input gives an empty string.
        /// </summary>
        public static string GetDecString(string hexString)
        {

            if (hexString == string.Empty || hexString == null)
            {
                return string.Empty;
            }

            string returnvalue = string.Empty;
            returnvalue = UInt64.Parse(hexString, System.Globalization.NumberStyles.HexNumber).ToString();

            return returnvalue;
        }

        /// <summary>
        /// Skips leading zero bytes and does not pad the first printed byte, but pads each later
        /// one to two digits, so 00 01 0A gives "10A". An array of only zeros gives an empty
        /// string.
        /// </summary>
        public static string GetHexString(byte[] bytearray)
        {
            string returnvalue = string.Empty;

            if (bytearray == null)
            {
                return returnvalue;
            }

            foreach (byte b in bytearray)
            {
                if (b > 0 || returnvalue != string.Empty)
                {
                    string test = string.Format("{0:x}", b).ToUpper();


                    returnvalue += (test.Length <= 1 && returnvalue != string.Empty) ? "0" + test : test;
                }
            }


            return returnvalue;
        }


        /// <summary>
        /// ggf umschreiben dass nicht mehr int genutzt wird
        /// byteweise als return
        /// </summary>
        /// <param name="value">Wert</param>
        /// <param name="arraylength">gewünschte "Bytelaenge" des Arrays</param>
        /// <returns></returns>
        public static byte[] GetByteArr(int value, int arraylength)
        {
            //even if an int is given it will be seen as an hexastring
            string valuestring = value.ToString("X");


            //check for byte aufteilung
            int length = valuestring.Length;
            // For example, 418 becomes hex "1A2", then "01A2", then bytes 01 A2, and is
            // zero-filled on the left to arraylength 4 as 00 00 01 A2. A value that needs more
            // bytes than arraylength keeps its own length and is not cut. A negative value gives
            // its four two's-complement bytes.
            byte[] val;
            int byteLength = length / 2;
            int swabytelength = length % 2;
            if (swabytelength == 1)
            {
                valuestring = "0" + valuestring;
                byteLength++;
            }

            if (byteLength > 0)
            {
                val = new byte[byteLength];

                for (int i = 0; i < length; i += 2)
                    val[i / 2] = Convert.ToByte(
                        valuestring.Substring(
                            i, 2), 16);

                if (val.Length < arraylength)
                {
                    //fill to the left with 0
                    byte[] filled = new byte[arraylength];

                    for (int i = 0; i < val.Length; i++)
                    {
                        filled[arraylength - i - 1] = val[val.Length - i - 1];
                    }
                    val = filled;

                }

            }
            else
            {

                val = new byte[arraylength];
            }


            return val;
        }


    }
}
