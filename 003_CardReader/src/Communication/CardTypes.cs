/*
 * Enums for detected card types, coded in hexadecimal, and for the ways the program talks to the
 * reader.
 */
using CardReader.Logging;
using CardReader.Helper;

namespace CardReader.Communication
{
    public enum CardTypes
    {
        /// <summary>
        /// NoCard is -1 and stays distinct from None at 0.
        /// </summary>
        NoCard = -1,
        None = 0,
        NewSiemensAusweis = 0xFF98,
        Processorcard = 0xFF38,
        /// <summary>
        /// @Legic
        /// </summary>
        Legic14443 = 0xFF28,
        Legic144437Byte = 0xFF20,
        Mifare1K = 0x01,
        Mifare4K = 0x02,
        ErrorIdentify = 0xFFFFFFF,
        Processorcard7 = 0xFFFFFFE,
    }

    public enum CommunicationTypes
    {
        NONE,
        Test,
        SerielPort,
        SerialPortNew,
        WinSmartCard,
    }
}
