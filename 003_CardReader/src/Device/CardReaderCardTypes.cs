/*
 * Card types where Legic is an alias for LegicAdvant (0), and the explicit Mifare = 2 makes
 * MifareClassic10X 3, MifareDesfiro 4 and MifareUltralight 5.
 */
namespace CardReader.Device
{
    public enum CardReaderCardTypes
    {
        LegicAdvant,
        MifareClassic,
        Legic = LegicAdvant,
        Mifare = 2,
        MifareClassic10X,
        MifareDesfiro,
        MifareUltralight
    }
}
