namespace CardReader.Helper
{
    /// <summary>
    /// Settings for waiting on access shared between threads and program instances.
    /// </summary>
    public struct ThreadMemberInfo
    {
        //wie lange soll auf zugriff gewartet werden 0 = kein Zugriff seht schon das Programm verwendet wird
        public int WaitingTimeout;
        //"Warten" Instanzen oder Objekte des selben Progammes bleiben in der selben Gruppe und können so auf einander warten.
        public int ThreadGroup;
        //wie lange schläft der Zugriffsthread auf das Object bevor er wieder lässt
        public int WaitingTimeSleep;
        //wie lange wart der Zugriffsthread. zwischen zwei durchgängen.
        public int WorkInProgressSleep;
        //wurde die Instanz korrekt gestartet.
        public int Initialized;
    }
}
