/*
 * Kinds of card information, with NONE as the zero default value.
 */
namespace CardReader.Device
{
    public enum CardInformationType
    {
        NONE,
        ONLYUID,
        LEGICCOMMON,
        OPENPAYMENT,
        LEGICASM,
        Kaba,
        NurCardID,
    }
}
