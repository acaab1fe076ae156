/*
 * Card profile for a Legic card laid out by the "kaba_oenb" definition, with the given key as
 * stamp of the first segment when one exists. The card ID is the plain hex string of the CardID
 * value, and SetValue ignores its input.
 */
using System.Collections.Generic;
using CardReader.Logging;
using CardReader.Device;
using CardReader.Helper;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Control;


namespace CardReader.CardContent
{
    public class Kaba_User_5Byte : CardMemoryLegic
    {
        public Kaba_User_5Byte(byte[] key)
            : base("kaba_oenb")
        {
            if(this._origCardSegments.Count > 0)
            {
                _origCardSegments[0].Stamps = new List<byte[]> { key };
            }
        }

        public string GetCardID()
        {
            return MemoryValueConverter.GetHexString(this.GetMemoryValueArray("CardID", 0));
        }

        public override void SetValue(string name, string Value)
        {
        }
    }
}
