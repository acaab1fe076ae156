/*
 * Names card data fields by position from zero. They cover the balance and progress counter with
 * shadow copies, groups, category, status and validity dates.
 */
namespace CardReader.Device
{
    public enum EnumCardProperties
    {
        UID,
        CardID,
        Balance,
        ProgressCounter,
        MainGroup,
        SubGroub,
        CardCategory,
        CardStatus,
        Valid,
        ValidFrom,
        ValidTo,
        ShadowBalance,
        ShadowProgressCounter,
        Page,
        CardReaderCardstatus
    }
}
