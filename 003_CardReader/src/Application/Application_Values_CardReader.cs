/*
 * Keeps process-wide settings in static state and loads them on demand. The first read of
 * ReaderSetting calls Initialize. Initialize opens the settings file: IniFileName as given if it
 * was changed, otherwise application.ini under a secure folder. It then builds the reader settings
 * through SettingsFactory, attaches database settings looked up by the settings ID, and sets the
 * database customer from the configured customer text. Inside the devenv process Initialize does
 * nothing.
 */
using System;



using CardReader.Settings;
using CardReader.Extenstions;
using CardReader.Files;

using System.Security.Principal;
using System.IO;


namespace CardReader.Application
{
    public static class Application_Values_CardReader
    {

        
        public static bool KassenModus = false;

        public static bool InDesigner
        {
            get
            {
                // devenv is the Visual Studio process name, so code hosted in the designer skips
                // loading.
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName == "devenv";
            }

        }

        private static bool Initialized = false;

        /// <summary>
        /// Any failure to query the current Windows identity reports false instead of throwing.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }


        private static CardReaderSettings _readerSettings = new CardReaderSettings();
        

        public static CardReaderSettings ReaderSetting
        {
            get
            {
                if (!Initialized)
                {
                    Initialize();
                }
                return _readerSettings;
            }
            // Assigning does not mark the settings as loaded, so the first get after it still runs
            // Initialize and replaces the assigned object.
            set
            {
                _readerSettings=value;
            }
        }

        private static string _IniFilename = "application.ini";

        public static string IniFileName
        {
            get
            {
                return _IniFilename;
            }
            set
            {
                _IniFilename = value;
            }

        }

        /// <summary>
        /// Compared with _IniFilename to tell whether IniFileName was changed from its default.
        /// </summary>
        private static string _OrigIniFilename = "application.ini";


        private static SettingFileBase _SettingsFile;

        public static SettingFileBase SettingsFile
        {
            get
            {
                return _SettingsFile;
            }
            set
            {
                _SettingsFile = value;
            }
        }


        public static string Customer;

        public static void Initialize(bool force = false)
        {

            if (InDesigner) return; //Altbestand

            // Passing force reloads even after a successful first load.
            if (Initialized && !force)
                return;

            if (_OrigIniFilename != _IniFilename)
            {
                SettingsFile = new SettingFileBase(_IniFilename);
            }
            else
            {
                SettingsFile = new SettingFileBase(Path.Combine("secure", _OrigIniFilename));
            }
           

            // The flag is set before loading, so if a later load step throws, further gets do not
            // retry unless Initialize(true) is called.
            Initialized = true;
            _readerSettings = SettingsFactory.CardReaderSettings_Get(SettingsFile);

            _readerSettings.DBSettings = DataBaseSettings_Helper.GetDBSettings(_readerSettings.ID_Settings.ID);


            string CustVal = _readerSettings.ID_Settings.Customer;
            Settings.DataBaseSettingCollection.DataBaseCustomer cust = _readerSettings.DBSettings.DbSetting;


            // The customer text is parsed as a DataBaseCustomer member name or number, and the
            // result is written back to DbSetting.
            Enum.TryParse<Settings.DataBaseSettingCollection.DataBaseCustomer>(CustVal, out cust);
            _readerSettings.DBSettings.DbSetting = cust;                
        }
    }
}
