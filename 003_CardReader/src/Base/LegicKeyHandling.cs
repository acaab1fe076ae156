/*
 * Declares a struct pairing a key with its kind bytes, and two interfaces whose members add keys
 * and search for them on a reader or a card.
 */
namespace CardReader.Base
{
    public struct TokenInformation
    {
        public byte[] Key; //XAM

        public byte[] KeyArt; //BLM1 - BLM6
    }

    public interface ILegicKeyHandling
    {
        bool Add_XAM_ToReader(byte[] key);
        bool Search_XAM(byte[] key);
        int AddSegmentToCard(int index);
    }

    public interface ICardReaderCreateCardDravotor
    {
        bool KeyExists(byte[] key);
        bool AddKey(byte[] key);
        bool SearchKeyCard(byte[] key);
    }
}
