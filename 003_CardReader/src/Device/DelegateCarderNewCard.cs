/*
 * Callback signatures for starting and stopping card accepting, for announcing a new card with its
 * information, and for notifications with no parameter or with one int.
 */
namespace CardReader.Device
{
    public delegate void DelegateCardReaderStartCardAccepting();
    public delegate void DelegateCardReaderStopCardAccepting();
    public delegate void DelegateCarderNewCard(CardReaderCardInformation crciInformation);
    public delegate void DelegateVoidNoParameter();
    public delegate void DelegatevoidInt(int Parameter);
}
