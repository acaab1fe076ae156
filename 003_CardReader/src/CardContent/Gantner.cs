/*
 * Card profile for a Legic card laid out by the "gantner" definition; the given key becomes the
 * only stamp of the first segment when the definition has any segment. The card ID is the hex form
 * of the CardID value passed through CardReaderFun.ConvertUID with "1" or "0" taken from ConverID.
 * Both groups are fixed at 0 and the price level at -1, and SetValue and SetCardID ignore their
 * input.
 */
using System.Collections.Generic;
using CardReader.Logging;
using CardReader.Device;
using CardReader.Helper;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Control;


namespace CardReader.CardContent
{
    public class Gantner : CardMemoryLegic, IUserSegment
    {
        public Gantner(byte[] key)
            : base("gantner")
        {
            if(this._origCardSegments.Count > 0)
            {
                _origCardSegments[0].Stamps = new List<byte[]> { key };
            }
        }

        public bool IsValidCard()
        {
            return true;
        }

        public string GetCardID()
        {
            return CardReaderFun.ConvertUID(MemoryValueConverter.GetHexString(this.GetMemoryValueArray("CardID", 0)), this.ConverID ? "1" : "0");
        }

      

        public int GetMainGroup()
        {
            return 0;
        }

        public int GetSubGroup()
        {
            return 0;
        }

        public int GetPRiceLevel()
        {
            return -1;
        }



        public override void SetValue(string name, string Value)
        {
        }




        public void SetCardID(string cardid)
        {
        }
    }
}
