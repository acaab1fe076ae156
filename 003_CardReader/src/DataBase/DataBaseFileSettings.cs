/*
 * Loads and saves two database connection profiles, the main database section and an optional
 * SyncDB section, from a settings file handled by SettingFileBase. The constructor reads host,
 * user, database and server type as plain values and decrypts each password with GetPassword. The
 * sync profile is created only when its database entry is not empty. SaveDBSettings writes both
 * profiles back, encrypting the passwords with the same static key, and then saves the file.
 */
using System;

using CardReader.Files;
using CardReader.Logging;
using CardReader.Extenstions;

namespace CardReader.DataBase
{
   public class DataBaseFileSettings: SettingFileBase
    {
        /// <summary>
        /// Section names in the settings file.
        /// </summary>
        public struct DATABASECAPTIONS
        {
            public const string DATABASECAPTION = "database";
            public const string SYNCCONNECTIONCAPTION = "SyncDB";
        }
        /// <summary>
        /// Entry keys used in both sections.
        /// </summary>
        public struct DATABASEENTRYS
        {
            public const string HOST = "host";
            public const string USER = "user";
            public const string DB = "database";
            public const string PWD = "pwd";
            public const string TYPE = "serverart";
        }     
        protected DataBaseSettings _DbSettings;
        public DataBaseSettings DbSettings
        {
            get { return _DbSettings; }
            set { _DbSettings = value; }
        }

        protected DataBaseSettings _DBSettingsSync;

        public DataBaseSettings DBSettingsSync
        {
            get { return _DBSettingsSync; }
            set { _DBSettingsSync = value; }
        }

        public const string FILEBEGINN = "db";
		/// <summary>
		/// StaticFun uses this one value both to encrypt and to decrypt, so both directions must
		/// keep using the same key.
		/// </summary>
		private static readonly string _KeyValue = "ENCRYPTION_KEY_PLACEHOLDER";
		private static string _CryptKey
		{
			get {
				return _KeyValue;
			}
		}

        /// <summary>
        /// Leaves both profiles null; they must be assigned before SaveDBSettings is called.
        /// </summary>
        public DataBaseFileSettings()
        {
        }

        public DataBaseFileSettings(string folder, string Project)
        {
            LoadFileFallback(FILEBEGINN, Project,folder);
            // When nothing was loaded, both profiles stay null.
            if (_ContainLines)
            {
                _DbSettings = new DataBaseSettings();
                _DbSettings.DB = getValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.DB, true);
                _DbSettings.PWD = GetPassword(DATABASECAPTIONS.DATABASECAPTION);
                _DbSettings.Host = getValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.HOST, true);
                _DbSettings.User = getValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.USER, true);
                _DbSettings.DBType = getValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.TYPE, true);

                // An empty database entry in SyncDB means there is no sync profile, and
                // DBSettingsSync stays null.
                if (getValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.DB, true) == string.Empty)
                {
                    return;
                }
                _DBSettingsSync = new DataBaseSettings();
                _DBSettingsSync.DB = getValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.DB, true);
                _DBSettingsSync.PWD = GetPassword(DATABASECAPTIONS.SYNCCONNECTIONCAPTION);
                _DBSettingsSync.Host = getValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.HOST, true);
                _DBSettingsSync.User = getValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.USER, true);
                _DBSettingsSync.DBType = getValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.TYPE, true);
            }
        }

        /// <summary>
        /// Reads both DbSettings and DBSettingsSync, so both must be set. Only the passwords are
        /// encrypted before writing, and the method returns the result of Save.
        /// </summary>
        public bool SaveDBSettings()
        {
            setValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.DB, _DbSettings.DB, true, true);
            setValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.HOST, _DbSettings.Host, true, true);
            setValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.USER, _DbSettings.User, true, true);
            setValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.TYPE, _DbSettings.DBType, true, true);

            string cpwd = StaticFun.StringVerschluesseln(_DbSettings.PWD, _CryptKey);
            setValue(DATABASECAPTIONS.DATABASECAPTION, DATABASEENTRYS.PWD, cpwd, true, true);

            setValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.DB, _DBSettingsSync.DB, true, true);
            setValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.HOST, _DBSettingsSync.Host, true, true);
            setValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.USER, _DBSettingsSync.User, true, true);
            setValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.TYPE, _DBSettingsSync.DBType, true, true);

            cpwd = StaticFun.StringVerschluesseln(_DBSettingsSync.PWD, _CryptKey);
            setValue(DATABASECAPTIONS.SYNCCONNECTIONCAPTION, DATABASEENTRYS.PWD, cpwd, true, true);

            return Save();
        }

        /// <summary>
        /// If encryption throws, the error is logged and the password is returned unchanged.
        /// </summary>
        public static string getCryptetPasswort(string Passwort)
        {
            string rvalue = string.Empty;
            try
            {
                rvalue = CardReader.Files.StaticFun.StringVerschluesseln(Passwort, _CryptKey);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                return Passwort;
            }
            return rvalue;

        }


        protected string GetPassword(string Caption)
        {
            string rvalue = string.Empty;
            string epwd = getValue(Caption, DATABASEENTRYS.PWD, true);
            try
            {
                rvalue = CardReader.Files.StaticFun.StringEntschluesseln(epwd, _CryptKey);
                // NUL characters in the decrypted text become spaces, so the final Trim removes
                // them at either end.
                rvalue = rvalue.Replace('\0', ' ');
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                // When decryption fails, the stored text is used as it is, so a password stored
                // without encryption still loads.
                rvalue = epwd.Trim ();
            }
            return rvalue.Trim ();

        }
    }
}
