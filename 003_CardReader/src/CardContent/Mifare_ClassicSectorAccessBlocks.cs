using System;

namespace CardReader.CardContent
{
    /// <summary>
    /// Trailer of one Mifare Classic sector: the keys and access bits the layout gives it
    /// (TrailerBlock_Settings_PCMC, key A in bytes 0-5, access bits from 6, key B in 10-15) and the
    /// keys and access bits the sector is reset to when the card is deleted.
    /// </summary>
    public class Mifare_ClassicSectorAccessBlocks
    {
        public byte BlockNumber;

        public byte[] KeyA;

        public byte[] KeyB;

        public byte[] AccessConditions;

        public byte[] ResetKeyA;

        public byte[] ResetKeyB;

        public byte[] ResetAC;

        public byte[] TrailerBlock_Settings_PCMC;

        /// <summary>
        /// Splits a 16-byte trailer into KeyA, AccessConditions (4 bytes) and KeyB.
        /// </summary>
        public void SetAccessFromTrailerBlock(byte[] trailer)
        {
            if (trailer == null || trailer.Length < 16)
            {
                return;
            }
            KeyA = new byte[6];
            AccessConditions = new byte[4];
            KeyB = new byte[6];
            Array.Copy(trailer, 0, KeyA, 0, 6);
            Array.Copy(trailer, 6, AccessConditions, 0, 4);
            Array.Copy(trailer, 10, KeyB, 0, 6);
        }

        /// <summary>
        /// Trailer built from the reset keys and access bits; null while any of them is missing.
        /// </summary>
        public byte[] TrailerBlock_GetDeleteTrailer_PCMC()
        {
            if (ResetKeyA == null || ResetKeyB == null || ResetAC == null)
            {
                return null;
            }
            return Mifare_ClassicSectorAccess.BuildTrailer(ResetKeyA, ResetAC, ResetKeyB);
        }
    }
}
