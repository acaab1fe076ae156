/*
 * Declares the action kinds (block, transliterate or both) and the lock states, where
 * Freigeschaltet equals Nicht_gesperrt at 0.
 */
using System;


using CardReader.Card;
using CardReader.CardContent;
using CardReader.Communication;
using CardReader.Control;


namespace CardReader.Action
{
    public enum IActionType
    {
        block,
        transliterate,
        block_transliterate
    }

    public enum SperrFlags
    {
        None = -1,
        Nicht_gesperrt = 0,
        Komplett_gesperrt = 5,
        Freigeschaltet = Nicht_gesperrt
    }
}
