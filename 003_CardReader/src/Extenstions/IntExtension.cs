/*
 * Converts an int to big-endian bytes by way of its hexadecimal text. The date extensions use it
 * to get byte arrays of at least a minimum length.
 */
using System;
using System.Linq;

namespace CardReader.Extenstions
{
    public static class IntExtension
    {
        /// <summary>
        /// Create'sa ByteArray from an Int.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="arraylength"></param>
        /// <returns></returns>
        public static byte[] Int_ToByteArray(this int value, int arraylength)
        {
            // Negative values format as eight hex digits in two's complement, so they always give
            // four bytes.
            string hexval = value.ToString("X");
            int len = hexval.Length;
            byte[] ret_val;
            int lenhalf = len / 2;
            int level;
            level = len % 2;
            // An odd digit count gets a leading zero so the pairs line up. The loop still uses the
            // old len, which reaches the last pair: 300 gives "12C", then "012C", then bytes 0x01
            // and 0x2C.
            if (level == 1)
            {
                hexval = "0" + hexval;
                lenhalf++;
            }
            if (lenhalf > 0)
            {
                ret_val = new byte[lenhalf];
                for (int i = 0; i < len; i += 2)
                    ret_val[i / 2] = Convert.ToByte(hexval.Substring(i, 2), 16);
                // A shorter result is right-aligned into a zero-filled array of arraylength, so
                // 0x012C with length 4 gives 00 00 01 2C. A longer result is returned as is and is
                // never cut.
                if (ret_val.Length < arraylength)
                {
                    byte[] MaybeW = new byte[(int)arraylength];
                    for (int i = 0; i < ret_val.Length; i++)
                    {
                        MaybeW[arraylength - i - 1] = ret_val[ret_val.Length - i - 1];
                    }
                    ret_val = MaybeW;
                }
            }
            else
            {
                ret_val = new byte[arraylength];
            }
            return ret_val;
        }
    }
}
