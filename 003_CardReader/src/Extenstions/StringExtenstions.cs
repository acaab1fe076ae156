/*
 * Extension methods that convert between strings and bytes, numbers and booleans, mostly through
 * hexadecimal parsing. The parsers use TryParse and fall back to 0, or drop input they cannot
 * read, instead of throwing. HexString_To_ByteArray is the shared base for String_To_ASSCII and
 * ReverseByteString, which then format the bytes back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CardReader.Extenstions
{
    /// <summary>
    /// Provides static-like Extension-Methods for easy String-Conversion.
    /// </summary>
    public static class StringExtenstions
    {
        //Dezimal-String to byte
        public static byte DecString_To_Byte(this string decstring)
        {
            if (decstring == string.Empty || decstring == null) return 0;

            string TmpValue = string.Empty;

            //Werte auslesen und umrechnen in dezimal
            byte ZahnCode = 0;
            // NumberStyles.None allows only digits, with no sign or whitespace, so "12" gives 12,
            // while " 12", "-1" or "256" give 0.
            byte.TryParse(decstring, NumberStyles.None, CultureInfo.InvariantCulture, out ZahnCode);

            return ZahnCode;
        }

        /// <summary>
        /// Text containing "0x" gives an empty string. Otherwise the text is read as hex pairs and
        /// decoded as ASCII, so "41 42" gives "AB".
        /// </summary>
        public static string String_To_ASSCII(this string ToEncode)
        {
            if (!ToEncode.Contains("0x"))
            {
                return Encoding.ASCII.GetString(ToEncode.HexString_To_ByteArray());
            }
            else
                return "";
        }

        public static byte[] String_To_ASSCII_ARRAY(this string str)
        {
            // ASCIIEncoding replaces each character above 0x7F with '?', so the output always has
            // one byte per character.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Converts a HexString to Long
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static long HexString_To_Long(this string hex)
        {
            if (hex == string.Empty || hex == null) return 0;

            string TmpValue = string.Empty;

            //Werte auslesen und umrechnen in hexa
            long hexa = 0;
            // HexNumber accepts no "0x" prefix. A full sixteen-digit value is read as two's
            // complement, so "FFFFFFFFFFFFFFFF" gives -1. Invalid or overflowing text gives 0.
            long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexa);

            return hexa;
        }

        public static int HexString_To_Int(this string hex)
        {
            if (hex == string.Empty || hex == null) return 0;

            string TmpValue = string.Empty;

            //Werte auslesen und umrechnen in dezimal
            int hexa = 0;
            // Same as HexString_To_Long but in 32 bits: "FFFFFFFF" gives -1, and nine or more
            // significant digits give 0.
            int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexa);

            return hexa;
        }

        public static byte HexString_To_Byte(this string HexStringOneBYTE)
        {
            byte res = 0;
            CultureInfo ci;
            NumberStyles ns = NumberStyles.HexNumber;
            // HexNumber does not include AllowThousands, so this test always picks the invariant
            // culture.
            if ((ns & NumberStyles.AllowThousands) > 0)
                ci = new CultureInfo("de-DE");
            else
                ci = CultureInfo.InvariantCulture;
            //Evaluate only the first two characters
            if (HexStringOneBYTE.Length < 2)
            {
                byte.TryParse(HexStringOneBYTE, ns, ci, out res);
            }
            else
            {
                // Only the first two characters count, so "1A2B" gives 0x1A. Unparsable text gives
                // 0.
                string toparse = HexStringOneBYTE.Substring(0, 2);
                byte.TryParse(toparse, ns, ci, out res);
            }

            return res;
        }

        /// <summary>
        /// Converts "AA BB 11" as A-Z formatted HexString to ByteArray[AA,BB,11]
        /// </summary>
        /// <param name="Text"></param>
        /// <returns></returns>
        public static byte[] HexString_To_ByteArray(this string Text)
        {
            if (Text == null)
            {
                return new byte[0];
            }
            StringBuilder sb = new StringBuilder(Text);
            // Only spaces are removed; other whitespace stays in the pairs.
            sb.Replace(" ", "");
            List<string> bytesListedString = new List<string>();
            if (sb.Length % 2 != 0)
            {
                // The padding space makes an odd trailing digit parse on its own, because
                // HexNumber allows trailing white: "ABC" gives 0xAB, 0x0C.
                sb.Append(" ");
            }
            string tmpValue = sb.ToString();
            for (int i = 0; i < tmpValue.Length; i += 2)
            {
                if (i + 2 > tmpValue.Length)
                {
                    continue;
                }
                bytesListedString.Add(tmpValue.Substring(i, 2));
            }
            List<byte> ListOfBytes = new List<byte>();
            foreach (string str in bytesListedString)
            {
                byte tmpByte = 0;
                // A pair that fails to parse is skipped without error, so "AB ZZ 11" gives two
                // bytes, 0xAB and 0x11.
                if (byte.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tmpByte))
                {
                    ListOfBytes.Add(tmpByte);
                }
            }
            return ListOfBytes.ToArray();
        }

        /// <summary>
        /// Converts a Decimal String to a HEXa-Decimal String
        /// </summary>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static string HexString_To_DecString(this string dec)
        {
            string TmpValue = string.Empty;
            long decnum = 0;
            // The input is read as decimal and returned as uppercase hex with no prefix: "255"
            // gives "FF", "-1" gives sixteen F's, and unparsable text gives "0".
            long.TryParse(dec, out decnum);
            TmpValue = string.Format("{0:X}", decnum);
            return TmpValue;
        }

        /// <summary>
        /// String 1 oder 0 to bool value
        /// </summary>
        /// <param name="Entry"></param>
        /// <returns></returns>
        public static bool String_To_Bool(this string Entry)
        {
            // Only the exact string "1" is true; "true" and " 1" are false.
            return (Entry == "1");
        }

        /// <summary>
        /// Converts a bool to a String: 1 or 0
        /// </summary>
        /// <param name="boool"></param>
        /// <returns></returns>
        public static string Bool_To_String_IniFormat(this bool boool)
        {
            return (boool) ? "1" : "0";
        }

        /// <summary>
        /// Returns the String (TYPE:String)
        /// form specialchars (TYPE:String[".","-",":"])
        /// </summary>
        /// <param name="ToRemove"></param>
        /// <param name="RemoveIdentifier"></param>
        /// <param name="Substr"></param>
        /// <returns></returns>
        public static string GetNextPArt(this string ToRemove, string RemoveIdentifier = ".", string Substr = "")
        {
            if (Substr != "")
            {
                // Every occurrence of Substr is removed before the search, which changes where the
                // separator is found.
                ToRemove = ToRemove.Replace(Substr, "");
            }
            if (ToRemove.Contains(RemoveIdentifier))
            {
                // Returns the text before the first separator, so "12.34.56" gives "12". Text
                // without the separator is returned whole.
                return ToRemove.Substring(0, ToRemove.IndexOf(RemoveIdentifier));
            }
            else
            {
                return ToRemove;
            }
        }

        /// <summary>
        /// Replace the , by .
        /// </summary>
        /// <param name="NumberToString"></param>
        /// <returns></returns>
        public static string NumberToDB(this string NumberToString)
        {
            // Every comma becomes a dot, including thousands separators.
            return NumberToString.Replace(',', '.');
        }

        public static string ReverseByteString(this string ToReverse)
        {
            byte[] Bytes = ToReverse.HexString_To_ByteArray();
            // Swaps bytes from both ends toward the middle. With an odd count, the middle byte
            // stays where it is.
            for (int i = 0, j = Bytes.Length / 2; i < j; i++)
            {
                byte temp = Bytes[i];
                Bytes[i] = Bytes[Bytes.Length - i - 1];
                Bytes[Bytes.Length - i - 1] = temp;
            }
            // The output has two digits per byte and no spaces, so "01 02 0A" gives "0A0201".
            // Unparsable pairs were already dropped before the reversal.
            return Bytes.ByteArray_To_HexString_X2();
        }
    }
}
