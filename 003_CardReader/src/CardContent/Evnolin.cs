/*
 * Exposes a Mifare Classic card as a user segment, opened by the base with both keys and the name
 * "Torrelor"; the card ID is the only data it reads from memory. Groups and price level are fixed
 * at 0, every card counts as valid, SetValue ignores its input and SetCardID throws.
 */
using System;
using System.Text;
using CardReader.Device;

namespace CardReader.CardContent
{
    class Evnolin : CardMemoryBaseMifare_Classic, IUserSegment
    {
        public Evnolin(byte[] keyA, byte[] keyb) : base (keyA,keyb,"Torrelor")
        { 
            
        }

        public override void SetValue(string name, string Value)
        {
           
        }

        public override void FillStruct(ref CardReaderCardInformation _CristrCardReaderInformation)
        {
            base.FillStruct(ref _CristrCardReaderInformation);
            _CristrCardReaderInformation.StructType=CardInformationType.NurCardID;
        }

        public string GetCardID()
        {
            // CardID holds ASCII digits, so "00042" gives "42". Text that long.TryParse rejects
            // gives "0", and a missing field gives "".
            var bytes = GetMemoryValueArray("CardID");
            if (bytes == null)
                return "";
            var s = new System.Text.ASCIIEncoding().GetString(bytes);
            long ll;
            long.TryParse(s, out ll);
            return ll.ToString();
        }

        public int GetMainGroup()
        {
            return 0;
        }

        public int GetPRiceLevel()
        {
            return 0;
        }

        public int GetSubGroup()
        {
            return 0;
        }

        public bool IsValidCard()
        {
            return true;
        }

        public void SetCardID(string cardid)
        {
            throw new NotSupportedException();
        }
    }
}
