using CardReader.Communication;

namespace CardReader.Device
{
    //gives information which card types the reader supports.
    public struct SupportedCards
    {
        /// <summary>
        /// Single-bit flags, so one reader can report several capabilities at once.
        /// </summary>
        public const int LegicAdvant = 0x01;
        public const int MifareClassic = 0x02;
        public const int CreateLegicSegment = 0x04;
    }
}
