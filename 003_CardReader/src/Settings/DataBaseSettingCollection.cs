using System.Collections.Generic;
using CardReader.DataBase;

namespace CardReader.Settings
{
    /// <summary>
    /// The database connections of the reader: the local one and the central one of an online
    /// system.
    /// </summary>
    public class DataBaseSettingCollection
    {
        public enum AvailableConnections
        {
            Local,
            Central
        }

        /// <summary>
        /// Customer variant, from the [general] customer text; unknown or no text gives Standard.
        /// </summary>
        public enum DataBaseCustomer
        {
            Standard,
            siemens,
            Gruppenberechtigung,
            neueKarteErlaubt
        }

        private Dictionary<AvailableConnections, DataBaseSettings> _Settings = new Dictionary<AvailableConnections, DataBaseSettings>();

        private DataBaseCustomer _DbSetting = DataBaseCustomer.Standard;

        private bool _OnlineSystem = false;

        /// <summary>
        /// A missing central connection is the local one.
        /// </summary>
        public DataBaseSettingCollection(DataBaseSettings local, DataBaseSettings central)
        {
            _Settings[AvailableConnections.Local] = local != null ? local : new DataBaseSettings();
            _Settings[AvailableConnections.Central] = central != null ? central : _Settings[AvailableConnections.Local];
        }

        public DataBaseCustomer DbSetting
        {
            get { return _DbSetting; }
            set { _DbSetting = value; }
        }

        /// <summary>
        /// True when the reader books into a central database of its own.
        /// </summary>
        public bool OnlineSystem
        {
            get { return _OnlineSystem; }
            set { _OnlineSystem = value; }
        }

        public DataBaseSettings GetSetting(AvailableConnections connection)
        {
            return _Settings[connection];
        }

        /// <summary>
        /// Whether the database of the connection can be opened now.
        /// </summary>
        public bool IsOnline(AvailableConnections connection)
        {
            DataBaseConnectionBase dbConnection = DataBaseConnectionHelper.GetConnection(GetSetting(connection));
            return dbConnection != null && dbConnection.TestConnection();
        }
    }
}
