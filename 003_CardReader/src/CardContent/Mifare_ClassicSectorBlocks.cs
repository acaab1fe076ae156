using System;

namespace CardReader.CardContent
{
    /// <summary>
    /// One data block of a Mifare Classic layout with the keys it is read and written with. Key art
    /// 0 is key A, 1 is key B (authentication command 0x60 + art).
    /// </summary>
    public class Mifare_ClassicSectorBlocks
    {
        public byte BlockNumber;

        /// <summary>
        /// Offset of the block's 16 bytes in the memory image.
        /// </summary>
        public int StartPositionInData;

        public byte[] BlockData;

        /// <summary>
        /// True while the block is read, false while it is written; picks the key to authenticate
        /// with.
        /// </summary>
        public bool ReadMode;

        public bool ReadError;

        public byte[] ReadKey;

        public byte ReadKeyArt;

        public byte[] WriteKey;

        public byte WriteKeyArt;

        /// <summary>
        /// Sector trailer (key A, access bits, key B) the layout defines for this block's sector.
        /// </summary>
        public byte[] TrailerBlock_Settings_PCMC;

        /// <summary>
        /// Sector of the block; sectors hold four blocks.
        /// </summary>
        public int MifareSectorNr
        {
            get { return BlockNumber >> 2; }
        }

        /// <summary>
        /// Takes the keys from a 16-byte sector trailer (key A in bytes 0-5, access bits in 6-8,
        /// key B in 10-15) and picks from the access bits of this block which key reads and which
        /// writes it. Key B is used wherever it is allowed, key A otherwise.
        /// </summary>
        public void SetAccessFromTrailerBlock(byte[] trailer)
        {
            if (trailer == null || trailer.Length < 16)
            {
                return;
            }
            byte[] keyA = new byte[6];
            byte[] keyB = new byte[6];
            Array.Copy(trailer, 0, keyA, 0, 6);
            Array.Copy(trailer, 10, keyB, 0, 6);
            int blockInSector = BlockNumber & 3;
            int c1 = (trailer[7] >> (4 + blockInSector)) & 1;
            int c2 = (trailer[8] >> blockInSector) & 1;
            int c3 = (trailer[8] >> (4 + blockInSector)) & 1;
            int access = (c1 << 2) | (c2 << 1) | c3;
            bool readWithB;
            bool writeWithB;
            if (blockInSector == 3)
            {
                // Sector trailer: the access bits are read with key A; keys and access bits are
                // written with key B for 011, 100 and 101, with key A otherwise.
                readWithB = false;
                writeWithB = access == 3 || access == 4 || access == 5;
            }
            else
            {
                // Data block: key B may read unless the bits are 111, and may write for 000, 011,
                // 100 and 110; only 000 also lets key A write, so key B is taken wherever allowed.
                readWithB = access != 7;
                writeWithB = access == 0 || access == 3 || access == 4 || access == 6;
            }
            ReadKey = readWithB ? keyB : keyA;
            ReadKeyArt = (byte)(readWithB ? 1 : 0);
            WriteKey = writeWithB ? keyB : keyA;
            WriteKeyArt = (byte)(writeWithB ? 1 : 0);
        }
    }
}
