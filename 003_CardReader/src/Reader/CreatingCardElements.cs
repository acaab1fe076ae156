/*
 * Results of card creation steps; CardReady is 0xFFFFFF, far above the 0 to 6 of the other
 * members.
 */
namespace CardReader.Reader
{
    public enum CreatingCardElements
    {
        None,
        OK,
        ElementExist,
        Error_OnCreating,
        Error_OnWriting,
        ForcedContinue,
        Deleted,
        CardReady = 0xFFFFFF
    }
}
