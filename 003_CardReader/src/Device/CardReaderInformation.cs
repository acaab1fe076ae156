/*
 * Plain value struct holding a reader's card search setup: the UID length index, the card type,
 * two TXP search type fields, an identity type number and whether an electronic purse is used.
 */
using CardReader.Communication;

namespace CardReader.Device
{
    public struct CardReaderInformation
    {
        public byte IndexFirstUIDLength;
        public CardReaderCardTypes CartType;
        public byte SearchTxpType;
        public string SearchMoreTXPType;
        public int IdentityType;
        public bool ElectronicPurse;
    }
}
