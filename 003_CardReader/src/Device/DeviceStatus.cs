namespace CardReader.Device
{
    /// <summary>
    /// OK is zero, so a default-initialised status reads as OK.
    /// </summary>
    public enum DeviceStatus
    {
        OK,                     //Device ist im Funktionszustand
        NOTAVAILABLE,           //Device nicht am Port auffindbar.
        ERROR,                  //der Operationszustand ist fehlerhaft
        NONE,                   //noch kein Zustand gemeldet
    }
}
