using CardReader.Logging;

namespace CardReader.Settings
{
    /// <summary>
    /// All settings of the card reader library; SettingsFactory fills them from the settings file.
    /// </summary>
    public class CardReaderSettings
    {
        /// <summary>
        /// Every part starts as a default object, so a new instance has no null part until a setter
        /// puts one there.
        /// </summary>
        private CardHandlerSettings _CardSettings = new CardHandlerSettings();
        /// <summary>
        /// No connections are given, so Local is a new DataBaseSettings and Central is that same
        /// object.
        /// </summary>
        private DataBaseSettingCollection _DBSettings = new DataBaseSettingCollection(null, null);
        private Settings_Output _DisplaySettings = new Settings_Output();
        private Settings_Identification _ID_Settings = new Settings_Identification();
        private Settings_Logger _LoggerSettings = new Settings_Logger();
        private MemoryHandling _MemoryHandling = new MemoryHandling();
        private Settings_Reader _ReaderSettings = new Settings_Reader();
        private Settings_Receipt _ReceiptSettings = new Settings_Receipt();

        public CardHandlerSettings CardSettings
        {
            get { return _CardSettings; }
            // The setters accept null, and the getters then return null.
            set { _CardSettings = value; }
        }

        public DataBaseSettingCollection DBSettings
        {
            get { return _DBSettings; }
            set { _DBSettings = value; }
        }

        public Settings_Output DisplaySettings
        {
            get { return _DisplaySettings; }
            set { _DisplaySettings = value; }
        }

        public Settings_Identification ID_Settings
        {
            get { return _ID_Settings; }
            set { _ID_Settings = value; }
        }

        public Settings_Logger LoggerSettings
        {
            get { return _LoggerSettings; }
            set { _LoggerSettings = value; }
        }

        public MemoryHandling MemoryHandling
        {
            get { return _MemoryHandling; }
            set { _MemoryHandling = value; }
        }

        public Settings_Reader ReaderSettings
        {
            get { return _ReaderSettings; }
            set { _ReaderSettings = value; }
        }

        public Settings_Receipt ReceiptSettings
        {
            get { return _ReceiptSettings; }
            set { _ReceiptSettings = value; }
        }
    }
}
