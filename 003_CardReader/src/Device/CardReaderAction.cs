/*
 * Two reader actions: getting the card ID (0) or setting the balance (1).
 */
namespace CardReader.Device
{
    public enum CardReaderAction
    {
        GETCARDID,
        SETBALANCE
    }
}
