using System.IO;
using CardReader.DataBase;

namespace CardReader.Settings
{
    public static class DataBaseSettings_Helper
    {
        /// <summary>
        /// Folder of the database settings file db.ini, the same as of application.ini.
        /// </summary>
        public const string SettingsFolder = "secure";

        /// <summary>
        /// Reads secure/db.ini: [database] is the local connection, an optional [SyncDB] the
        /// central one of an online system. Both carry the loader ID.
        /// </summary>
        public static DataBaseSettingCollection GetDBSettings(string loaderId)
        {
            DataBaseFileSettings file = new DataBaseFileSettings(SettingsFolder, string.Empty);
            DataBaseSettings local = file.DbSettings != null ? file.DbSettings : new DataBaseSettings();
            DataBaseSettings central = file.DBSettingsSync;
            local.LoaderID = loaderId;
            if (central != null)
            {
                central.LoaderID = loaderId;
            }
            DataBaseSettingCollection collection = new DataBaseSettingCollection(local, central);
            collection.OnlineSystem = central != null;
            return collection;
        }
    }
}
