using System;

namespace CardReader.CardContent
{
    /// <summary>
    /// One set of sector keys: key A, access bits and key B, or the same as one 16-byte trailer.
    /// </summary>
    public class Mifare_ClassicSectorAccess
    {
        public byte[] KeyA;

        public byte[] KeyB;

        public byte[] AC;

        /// <summary>
        /// True when key A, access bits and key B are all there.
        /// </summary>
        public bool Filled
        {
            get { return KeyA != null && AC != null && KeyB != null; }
        }

        /// <summary>
        /// KeyA | AC | KeyB as a trailer, null unless Filled; setting it splits a 16-byte trailer,
        /// anything else clears the keys.
        /// </summary>
        public byte[] AccessTrailerBlock
        {
            get
            {
                return Filled ? BuildTrailer(KeyA, AC, KeyB) : null;
            }
            set
            {
                KeyA = null;
                AC = null;
                KeyB = null;
                if (value != null && value.Length >= 16)
                {
                    KeyA = new byte[6];
                    AC = new byte[4];
                    KeyB = new byte[6];
                    Array.Copy(value, 0, KeyA, 0, 6);
                    Array.Copy(value, 6, AC, 0, 4);
                    Array.Copy(value, 10, KeyB, 0, 6);
                }
            }
        }

        /// <summary>
        /// Key A from byte 0, access bits from byte 6 (at most 4), key B from byte 10.
        /// </summary>
        internal static byte[] BuildTrailer(byte[] keyA, byte[] ac, byte[] keyB)
        {
            byte[] trailer = new byte[16];
            Array.Copy(keyA, 0, trailer, 0, Math.Min(keyA.Length, 6));
            Array.Copy(ac, 0, trailer, 6, Math.Min(ac.Length, 4));
            Array.Copy(keyB, 0, trailer, 10, Math.Min(keyB.Length, 6));
            return trailer;
        }
    }
}
