namespace CardReader.Control
{
    /// <summary>
    /// Same values as BinaryReaderBase.CardReaderActivationStatus but without the Flags attribute.
    /// </summary>
    public enum CardReaderActivationStatus
    {
        None = 0,
        Activated = 1,
        NotActivated = 2,
        Expired = 4,
        NoCustomer = 8,
        NoActivationProcessNeeded = 16
    }

    /// <summary>
    /// ActiondefaultAmendmentFunctions
    /// </summary>
    public struct CardReaderAmendmentFunctions
    {
        public const int None = 0;
        public const int IAction = 1;
        public const int DravotorAction = 2;
        public const int ConverTCardID = 4;
        public const int NoActivationNeeded = 8;

        /// <summary>
        /// Sperrt die KA wenn Flag gesetzt
        /// </summary>
        public const int CYRETIX_KA_Sperr = 16;

        /// <summary>
        /// Anzeige auf dem Chiploader
        /// </summary>
        public const int CardReaderDisplay = 32;

        /// <summary>
        /// chiploader selbst schreibt logic legic aufgrund einstellungen im chiploader selbst
        /// gilt nur für einige Projekte und nur in einer spezielleinstellung public/privat oder GID
        /// </summary>
        public const int AutoCoding = 64;
    }

    /// <summary>
    /// enum CardProjects
    /// </summary>
    public enum CardProjects
    {
        Online = 0,
        legic_std = 1,
        mifare_openPayment = 2,
        legic_CYRETIX = 3,
        Kaba_Access_256K = 4,
        Gantner = 5,
        Interflex = 6,
        mifare_openPaymentGID = 7,
        NotDefined = 8,
        onlyCardID =9
    }
}
