/*
 * Card profile for a Legic card laid out by the "interflex" definition, taking either one key or a
 * list of keys as stamps of the first segment. The card ID goes through CardReaderFun.ConvertUID
 * with "1" or "0" from ConverID. Both groups are 0, the price level is -1, and SetValue and
 * SetCardID do nothing.
 */
using System.Collections.Generic;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Device;
using CardReader.Control;
using CardReader.Helper;
using CardReader.Logging;


namespace CardReader.CardContent
{
    public class Interflex : CardMemoryLegic, IUserSegment
    {
        public Interflex(byte[] key)
            : base("interflex")
        {
            _origCardSegments[0].Stamps = new List<byte[]> { key };
        }

        /// <summary>
        /// This overload sets the keys only when the definition has at least one segment.
        /// </summary>
        public Interflex(List<byte[]> keys)
            : base("interflex")
        {

            if (this._origCardSegments.Count > 0)
            {
                _origCardSegments[0].Stamps = keys;
            }
        }

        public bool IsValidCard()
        {
            return true;
        }

        public string GetCardID()
        {
            return CardReaderFun.ConvertUID(MemoryValueConverter.GetHexString(this.GetMemoryValueArray("CardID", 0)),this.ConverID ? "1" : "0");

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
