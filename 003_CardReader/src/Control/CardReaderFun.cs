/*
 * Converts a hexadecimal UID string to decimal text when convert is "1".
 */
using System;

namespace CardReader.Control
{
    public static class CardReaderFun
    {
        public static String ConvertUID(String UID, string convert)
        {
            if (convert == "1")
            {
                if (UID != string.Empty)
                {
                    // Example: "1A2B" becomes "6699". Non-hex text, or more than 16 hex digits,
                    // makes ulong.Parse throw.
                    UID = ulong.Parse(UID, System.Globalization.NumberStyles.HexNumber).ToString();
                }
            }

            return UID;
        }

    }
}
