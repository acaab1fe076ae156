/*
 * Holds lowercase string identifiers for the checksum types a card memory setting can name.
 */
namespace CardReader.CardContent
{
    public struct CardMemoryCrcTypes
    {
        public const string C_CRC8 = "c_crc8";
        public const string C_CRC16 = "c_crc16";
        public const string C_CRC16_CP = "c_crc16_cp";
        public const string LegicLogic16 = "crc16";
    }
}
