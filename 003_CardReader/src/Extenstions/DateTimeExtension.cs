using System;

namespace CardReader.Extenstions
{
    /// <summary>
    /// Writes dates in the same layouts that ByteArrayExtension reads.
    /// </summary>
    public static class DateTimeExtension
    {
        /// <summary>
        /// Converts a Date to a ByteArray of at least 1 Byte in Length
        /// Timeformat: CYRETIX Formatt: Die ersten 31 Binärziffern geben die Anzahl der Tage, die seit dem 31.12.1995 vergangen sind.
        /// </summary>
        /// <param name="TimeToConvert"></param>
        /// <returns></returns>
        public static byte[] DateTime_To_ByteArray_CYRETIXFormat(this DateTime TimeToConvert)
        {
            DateTime FirstDay = new DateTime(1995, 12, 31);
            TimeSpan span = TimeToConvert - FirstDay;
            int days = span.Days;
            return IntExtension.Int_ToByteArray(days, 1);
        }

        /// <summary>
        /// Converts a DateTime to a ByteArray
        /// Timeformat: DOS Format: FromLSB to MSB; 
        /// 0-4:Day  5-8:Month  9-15 Years since 1980
        /// </summary>
        public static byte[] DateTime_To_ByteArray_DOS(this DateTime TimeToConvert)
        {
            int DOS = ((TimeToConvert.Year - 1980) << 9) | (TimeToConvert.Month << 5) | (TimeToConvert.Day);
            return IntExtension.Int_ToByteArray(DOS, 1);
        }
    }
}
