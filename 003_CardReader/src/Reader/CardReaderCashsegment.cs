/*
 * Cash segment layouts, with None as the zero default.
 */
namespace CardReader.Reader
{
    public enum CardReaderCashsegment
    {
        None,
        LegicCommonCash,
        MifareOpenPaymentSiemens
    }
}
