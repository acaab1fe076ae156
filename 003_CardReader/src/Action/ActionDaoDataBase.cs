/*
 * Keeps a flag telling whether the central database can be reached. The constructor builds an
 * MSSQL or SQLite connection from the central settings, checks it once and starts a two-minute
 * timer that checks again. Each check opens and closes the connection. Looking up actions is left
 * to derived classes, and HasCardAction and ResetAction build on that lookup and on the same
 * connection.
 */
using System;
using CardReader.DataBase;
using CardReader.Logging;
using CardReader.Settings;
using System.Timers;
namespace CardReader.Action
{

    public abstract class ActionDaoDataBase : ActionDaoBase
    {
        protected DataBaseConnectionBase _CardsConnection;
        /// <summary>
        /// Written from the timer's thread and read by other callers, hence volatile; it is false
        /// until a check succeeds.
        /// </summary>
        protected volatile bool ConnectionIsOnline = false;
        protected System.Timers.Timer _DBBeatTimer;
        protected String LoaderID;

        #region Methoden

        /// <summary>
        /// Action DB Dao Constructor
        /// </summary>
        public ActionDaoDataBase()
        {
            try
            {
                var settings = Application.Application_Values_CardReader.ReaderSetting.DBSettings.GetSetting(DataBaseSettingCollection.AvailableConnections.Central);


                // An empty DB name or a missing DBType returns before the timer is created, so no
                // periodic check runs and LoaderID stays unset.
                if (settings.DB == string.Empty)
                {
                    return;
                }


                if (settings.DBType == null)
                {
                    return;
                }
                // DBType is compared in lower case, so "MSSQL" and "mssql" both match. Any other
                // type leaves the connection null, which SetConnectionStatus treats as offline.
                switch (settings.DBType.ToLower())
                {
                    case "mssql":
                        _CardsConnection = new DataBaseConnectionMSSQL(settings);
                        break;
                    case "sqlite":
                        _CardsConnection = new DatabaseConnectionSQLLite(settings);
                        break;
                    default:
                        _CardsConnection = null;
                        break;
                }


                LoaderID = Application.Application_Values_CardReader.ReaderSetting.ID_Settings.ID;
                SetConnectionStatus();


                _DBBeatTimer = new System.Timers.Timer();
                // Set the Interval to 2 minutes.
                _DBBeatTimer.Interval = 120000;
                _DBBeatTimer.Elapsed += new System.Timers.ElapsedEventHandler(PollingDB);
                // Enable the Elapsed event.
                _DBBeatTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex, DebugLevel.None);
            }
        }
        /// <summary>
        /// Überwachung der Datanbank
        /// </summary>
        /// <remarks>Monitors the database.</remarks>
        protected void PollingDB(Object myObject, EventArgs myEventArgs)
        {
            // The timer is stopped while the check runs, so a slow connect does not let further
            // Elapsed events pile up. The next check comes two minutes after this one ends.
            _DBBeatTimer.Enabled = false;

            SetConnectionStatus();

            _DBBeatTimer.Enabled = true;
        }

        /// <summary>
        /// Setzt den Datenbankverbindungsstatus
        /// </summary>
        protected void SetConnectionStatus()
        {
            try
            {
                // The flag is online only if a network is available and Connect does not throw.
                // The finally block disconnects whenever a connection object exists, so no
                // connection stays open between checks.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    if (_CardsConnection == null)
                    {
                        ConnectionIsOnline = false;
                    }
                    else
                    {
                        _CardsConnection.Connect();
                        ConnectionIsOnline = true;
                    }
                }
                else
                {
                    ConnectionIsOnline = false;
                }
            }
            catch (Exception ex)
            {
                var error = ex.Message;
                ConnectionIsOnline = false;
            }
            finally
            {
                if (_CardsConnection != null)
                    _CardsConnection.Disconnect();
            }
        }

        public override void InitActionDao()
        {
            SetConnectionStatus();
        }

        #endregion

        /// <summary>
        /// Action abfragen
        /// </summary>
        /// <param name="Keycard">Karteninhalt</param>
        /// <returns>Action</returns>
        /// <remarks>Query action</remarks>
        public override bool HasCardAction(String Keycard)
        {
            // True is returned as soon as GetCardActions gives a non-null action; that action is
            // not kept here.
            HasCardActionQuery = true;
            CardAction Action = GetCardActions(Keycard);
            if (Action != null)
            {
                HasCardActionQuery = false;
                return true;
            }
            HasCardActionQuery = false;
            return false;
        }

        /// <param name="p">Action number</param>
        public override void ResetAction(long p)
        {
            // Status 0 marks the row as open again, with the ID appended as the number p. This
            // needs _CardsConnection to have been built by the constructor.
            var sqlComand = "update vmgKarteAktionen set Status = 0 where ID = " + p;
            _CardsConnection.SendUpdate(sqlComand);
        }


    }
}
