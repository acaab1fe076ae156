/*
 * Card memory layouts, with None as zero. Several names recur in the user segment enum, where they
 * carry other numbers.
 */
namespace CardReader.Reader
{
    public enum CardReaderAvailableMemorys
    {
        None,
        KabaUser_256K,
        LegicStdCommonCash,
        MifareClassicOpenPayment,
        LegigPrime_CYRETIX,
        Gantner,
        Interflex,
        MifareClassicOpenPaymentGID,
        Torrelor
    }
}
