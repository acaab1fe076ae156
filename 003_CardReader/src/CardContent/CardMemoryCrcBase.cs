using System;

namespace CardReader.CardContent
{
    /// <summary>
    /// A checksum entry of a card layout. The inherited Type names the algorithm (one of
    /// CardMemoryCrcTypes), StartPosition and ValueLength give where the checksum itself is
    /// stored. DataStart and DataLength give the range it covers; for the c_ types the range is
    /// built from the named values in ContainingElemts.
    /// </summary>
    public class CardMemoryCrcBase : CardMemoryValueBase
    {
        /// <summary>
        /// Checksum type byte sent to the reader with CHECK_CRC and CREATE_CRC (1 for crc16).
        /// </summary>
        public byte CRCType;

        public byte DataStart;

        public byte DataLength;

        /// <summary>
        /// Value names covered by the checksum, separated by " | ".
        /// </summary>
        public string ContainingElemts = string.Empty;

        /// <summary>
        /// Result of the last check of this checksum.
        /// </summary>
        public bool CRC_Ok;

        /// <summary>
        /// True for the checksum types of CardMemoryCrcTypes, compared without regard to case.
        /// </summary>
        public static bool IsKnownCRC(string type)
        {
            if (type == null)
            {
                return false;
            }
            switch (type.Trim().ToLower())
            {
                case CardMemoryCrcTypes.C_CRC8:
                case CardMemoryCrcTypes.C_CRC16:
                case CardMemoryCrcTypes.C_CRC16_CP:
                case CardMemoryCrcTypes.LegicLogic16:
                    return true;
            }
            return false;
        }
    }
}
