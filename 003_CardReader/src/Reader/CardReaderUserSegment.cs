/*
 * User segment layouts. Members shared with the memory enum have other values here: KabaUser_256K
 * is 4 here but 1 there.
 */
namespace CardReader.Reader
{
    public enum CardReaderUsersegment
    {
        None,
        LegicCommonUser,
        MifareOpenPaymentSiemens,
        CYRETIX_Prime_Ralsarex,
        KabaUser_256K,
        LegicStdCommonCash,
        MifareClassicOpenPayment,
        LegigPrime_CYRETIX,
        Gantner,
        Interflex,
        Torrelor
    }
}
