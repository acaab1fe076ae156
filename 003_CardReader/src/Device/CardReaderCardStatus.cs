namespace CardReader.Device
{
    /// <summary>
    /// Success states are zero or positive and failures are negative, so a check for less than zero
    /// catches every failure.
    /// </summary>
    public enum CardReaderCardStatus
    {
        OK,                         //Karte Ok
        CARDPRESENT,                //Karte aufgelegt aber Daten noch nicht gelesen
        READEREMPTY = -1,           //kein Leser gefunden
        CARDINVALID = -2,
        CARDVIRGIN = -3,            //neue Karte (keine verwertbare UID)
        CARDREADINGERROR = -4,      //Fehler beim Lesen der Karte
        NOERROR = OK
    }
}
