using System;
using System.Linq;
using System.Text;

namespace CardReader.Extenstions
{
    /// <summary>
    /// Conversions between raw card memory bytes and integers, hex text and dates; multi-byte
    /// values are read most significant byte first.
    /// </summary>
    public static class ByteArrayExtension
    {
        /// <summary>
        /// Returns the three aparts of a MifareTrailerClassic-Block
        /// </summary>
        /// <param name="KeyA">Key A</param>
        /// <param name="KeyB">Key B</param>
        /// <param name="AC">Accesbits</param>
        public static void MifareClassic_FillKeys(this byte[] TrailerBlock, out byte[] KeyA, out byte[] KeyB, out byte[] AC)
        {
            KeyA = new byte[6];
            KeyB = new byte[6];
            AC = new byte[3];

            // Any length other than 16 returns the three output arrays zero-filled instead of
            // throwing.
            if (TrailerBlock.Length == 16)
            {
                Array.Copy(TrailerBlock, 0, KeyA, 0, KeyA.Length);
                Array.Copy(TrailerBlock, 6, AC, 0, AC.Length);

                // KeyB was just allocated with 6 bytes, so this condition always holds.
                if (KeyB.Length <= 6)
                {
                    Array.Copy(TrailerBlock, 10, KeyB, 0, KeyB.Length);
                }
            }
        }

        /// <summary>
        /// Return a 16byte long array composed of KeyA,KeyB and Access Bits that can be written to the Memory
        /// </summary>
        /// <param name="KeyA"></param>
        /// <param name="KeyB"></param>
        /// <param name="AC"></param>
        public static byte[] GetAccessBlock(byte[] KeyA, byte[] KeyB, byte[] AC)
        {
            byte[] FullArray = new byte[16];
            // An empty key A gives an empty array, which callers need to handle as "nothing to
            // write".
            if (KeyA.Length == 0)
            {
                return new byte[0];
            }
            // Key A longer than 6 bytes or access bits longer than 4 would overwrite the following
            // fields or throw, because neither length is checked.
            Array.Copy(KeyA, 0, FullArray, 0, KeyA.Length);
            Array.Copy(AC, 0, FullArray, 6, AC.Length);
            if (KeyB.Length <= 6)
            {
                Array.Copy(KeyB, 0, FullArray, 10, KeyB.Length);
            }
            return FullArray;
        }

        /// <summary>
        /// Big-endian: {0x01, 0x02} gives 258. Arrays longer than 4 bytes overflow int without any
        /// error.
        /// </summary>
        public static int ByteArray_To_Int(this byte[] bytearray)
        {
            int retVal = 0;
            int length = bytearray.Length;
            for (int i = 0; i < bytearray.Length; i++)
            {
                length--;
                retVal += bytearray[i] * (int)Math.Pow(256, length);
            }
            return retVal;
        }

        /// <summary>
        /// Converts a ByteArray to a HexString
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ByteArray_To_HexString(byte[] bytes)
        {
            string response = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
            {
                response += bytes[i].ToString("X") + " ";
            }
            return response;
        }

        /// <summary>
        /// Converts a ByteArray to a HexString, formating each byte as X2 (showing all leading zeros)
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ByteArray_To_HexString_X2(this byte[] to)
        {
            if (to == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            foreach (byte b in to)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a Bytearray to a Datetime object TimeFormat: CYRETIX Formatt 
        /// Die ersten 31 Binärziffern geben die Anzahl der Tage, die seit dem 31.12.1995 vergangen sind.
        /// </summary>
        /// <param name="ValuesToConvert"></param>
        public static DateTime ByteArray_To_DateTime_CYRETIXFormat(this byte[] ValuesToConvert)
        {
            double days = ByteArray_To_Int(ValuesToConvert);
            DateTime FirstDay = new DateTime(1995, 12, 31);
            if (days > 0)
                return FirstDay.AddDays(days);
            else
                return new DateTime(2034, 12, 31);
        }

        /// <summary>
        /// Converts a ByteArray to a DateTime object Timeformat: DOS Format: FromLSB to MSB; 
        /// 0-4:Day  5-8:Month  9-15 Years since 1980
        /// </summary>
        /// <param name="ValuesToConvert"></param>
        public static DateTime ByteArray_To_DateTime_DosFormat(this byte[] ValuesToConvert)
        {
            // The 16-bit DOS date packs bits 0-4 as day, 5-8 as month and 9-15 as years since
            // 1980. Example: 0x2821 gives 2000-01-01.
            uint DOS_DateTime = (uint)ByteArray_To_Int(ValuesToConvert);

            if (DOS_DateTime == 0)
            {
                return new DateTime(1980, 1, 1);
            }
            else
            {
                //select bits:
                //7bits years since 1980
                //4bits months
                //5bits days

                uint select_DAY = 31; //binary  11111

                ulong SELECT_mONTH = 480; //binary 111100000

                ulong SELECT_YEAR = 65024; //Binary 1111111000000000

                uint day_raw = DOS_DateTime & select_DAY;
                ulong month_raw = (DOS_DateTime & SELECT_mONTH) >> 5;
                ulong year_raw = (DOS_DateTime & SELECT_YEAR) >> 9;

                // Day 31 in a 30-day month passes these checks, and the DateTime constructor then
                // throws.
                bool is_valid = day_raw > 0 && day_raw < 32;
                if (is_valid)
                    is_valid = month_raw > 0 && month_raw < 13;
                // A year field of 0, meaning 1980 itself, is rejected and returns the 1980-01-01
                // fallback.
                if (is_valid)
                    is_valid = year_raw > 0 && (int)year_raw + 1980 < DateTime.MaxValue.Year;

                if (is_valid)
                {
                    return new DateTime((int)year_raw + 1980, (int)month_raw, (int)day_raw);
                }
                else
                {
                    return new DateTime(1980, 1, 1);
                }
            }
        }
    }
}
