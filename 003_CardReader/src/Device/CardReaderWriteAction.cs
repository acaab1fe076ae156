/*
 * Write operations: set the balance, write an action, init the card or re-init the card.
 */
namespace CardReader.Device
{
    public enum CardReaderWriteAction
    {
        SetBalance,
        WriteAction,
		InitCard,
		ReInitCard
    }
}
