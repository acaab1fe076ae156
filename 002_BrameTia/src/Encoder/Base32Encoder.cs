using System.Text;

namespace BrameTia.Encoder
{
    /// <summary>
    /// Base32 (RFC 4648 alphabet) with padding.
    /// </summary>
    public class Base32Encoder
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public string Encode(byte[] data)
        {
            StringBuilder result = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            foreach (byte b in data)
            {
                // Only the low bits are read through the mask, so bits shifted out of the int do
                // not matter.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
            {
                // Leftover 1 to 4 bits are filled with zeros on the right; one byte gives 8 bits,
                // one character for 5, then 3 bits shifted left by 2.
                result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            // Pads to a multiple of 8 characters; one input byte gives two characters and six '='.
            while (result.Length % 8 != 0)
            {
                result.Append('=');
            }
            return result.ToString();
        }
    }
}
