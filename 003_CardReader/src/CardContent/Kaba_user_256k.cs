/*
 * Card profile for a Legic card laid out by the "kaba_user" definition, with the given key as the
 * only stamp of the first segment when one exists. Unlike the Gantner and Interflex profiles, the
 * card ID is the CardID value's hex string without UID conversion. Both groups are 0, the price
 * level is -1, and SetValue and SetCardID do nothing.
 */
using System.Collections.Generic;
using CardReader.Logging;
using CardReader.Device;
using CardReader.Helper;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Control;


namespace CardReader.CardContent
{
    public class Kaba_user_256k : CardMemoryLegic, IUserSegment
    {
        public Kaba_user_256k(byte[] key)
            : base("kaba_user")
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
            return  MemoryValueConverter.GetHexString(this.GetMemoryValueArray("CardID", 0));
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
