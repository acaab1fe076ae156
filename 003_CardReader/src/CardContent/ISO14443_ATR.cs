/*
 * Derives the card type from an ISO 14443 ATR. The type number goes to Enum.TryParse as its
 * decimal string, and a failed parse or an ATR under 15 bytes gives NoCard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CardReader.Communication;
using CardReader.Logging;
 

namespace CardReader.CardContent
{
    public class ISO14443_ATR
    {
        static public CardTypes GetCardType(byte[] atr)
        {
            // Bytes 13 and 14 of the ATR give the card type number; a shorter ATR names no type.
            if (atr.Length < 15)
                return CardTypes.NoCard;
            int type = MemoryValueConverter.GetInt(new byte[] { atr[13], atr[14] });
            List<string> strarr = new List<string>();
            

            // The whole ATR is logged as space-separated two-digit hex bytes, so { 0x3B, 0x8F }
            // becomes "3B 8F".
            foreach (var b in atr)
            {
                strarr.Add(b.ToString("X2"));
            }
            Logger_Reader.WriteEntry("Get ATR", String.Join(" ", strarr.ToArray()), DebugLevel.None, "atr");
            var cardttype = CardTypes.NoCard;
            if (Enum.TryParse(type.ToString(), out cardttype))
            {
                Logger_Reader.WriteEntry("Get ATR", "ParsedType: " + cardttype, DebugLevel.None, "atr");
                return cardttype;
            }
            return CardTypes.NoCard;
        }
    }
}
