using CardReader.Files;
using CardReader.Logging;
using CardReader.Reflection;

namespace CardReader.Settings
{
    public static class SettingsFactory
    {
        /// <summary>
        /// Fills every settings part from the [IniEntry] keys of the file; keys that are missing or
        /// empty keep the part's defaults.
        /// </summary>
        public static CardReaderSettings CardReaderSettings_Get(SettingFileBase file)
        {
            CardReaderSettings settings = new CardReaderSettings();
            // A property cannot be passed by ref, which is why each part goes through a local. The
            // part reaches settings only because FillSetting fills that object in place. An object
            // put into the ref in its place is not written back.
            CardHandlerSettings cardSettings = settings.CardSettings;
            file.FillSetting(ref cardSettings);
            Settings_Output displaySettings = settings.DisplaySettings;
            file.FillSetting(ref displaySettings);
            Settings_Identification idSettings = settings.ID_Settings;
            file.FillSetting(ref idSettings);
            Settings_Logger loggerSettings = settings.LoggerSettings;
            file.FillSetting(ref loggerSettings);
            MemoryHandling memoryHandling = settings.MemoryHandling;
            file.FillSetting(ref memoryHandling);
            Settings_Reader readerSettings = settings.ReaderSettings;
            file.FillSetting(ref readerSettings);
            Settings_Receipt receiptSettings = settings.ReceiptSettings;
            file.FillSetting(ref receiptSettings);
            return settings;
        }
    }
}
