using CardReader.Application;
using System;
using System.Collections.Generic;

namespace CardReader.Logging
{
    /// <summary>
    /// Stellt den Logger für CardReader zur Verfügung.
    /// </summary>
    public static class Logger_Reader
    {
        /// <summary>
        /// Die Logger die in diesem CardReader verwendet werden.
        /// </summary>
        private static ILogger logger = null;

        /// <summary>
        /// Logger für CardReader.
        /// </summary>
        public static ILogger Logger
        {
            get
            {
                // Created on first use from the reader's current logger settings, with
                // "CardReader" as file name; a logger assigned through the setter is used as is.
                if (logger == null)
                {
                    logger = Logging.LoggerFactory.GetLogger(Application_Values_CardReader.ReaderSetting.LoggerSettings, "CardReader");
                }
                return logger;
            }
            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// Setzt die Logging Einstellungen zu den im Reader entsprechend aktuellen.
        /// </summary>
        private static void SetLoggerSettings()
        {
            Logger.Settings = Application_Values_CardReader.ReaderSetting.LoggerSettings;
        }

        /// <summary>
        /// Gibt <see cref="Settings_LoggerToWrite"/> für Logger zurück.
        /// </summary>
        private static Settings_LoggerToWrite GetSettingsToWrite(string Vorgang, string Meldung, DebugLevel LevelfromMessage, string Filename = "")
        {
            Settings_LoggerToWrite settings = new Settings_LoggerToWrite();
            settings.MessageLevel = LevelfromMessage;
            settings.Destination = Filename;
            // The operation comes first and the message second; the logger gets both as one entry.
            settings.ToWrite = new List<string>() { Vorgang, Meldung };
            return settings;
        }

        /// <summary>
        /// Schreibt Log zum Projekt.
        /// </summary>
        public static void WriteEntry(string Vorgang, string Meldung, DebugLevel LevelfromMessage = DebugLevel.None, string Filename = "")
        {
            Settings_LoggerToWrite settings = GetSettingsToWrite(Vorgang, Meldung, LevelfromMessage, Filename);
            Logger.WriteLine(settings);
        }

        /// <summary>
        /// Schreibt Fehler.
        /// </summary>
        public static void WriteError(Exception ex, DebugLevel LevelfromMessage = DebugLevel.None)
        {
            // Only the error paths refresh the settings before writing; WriteEntry and
            // WriteMessage use whatever the logger already holds.
            SetLoggerSettings();
            // The level argument is not passed on; errors are always written with DebugLevel.None.
            Logger.WriteError(ex, DebugLevel.None);
        }

        /// <summary>
        /// Schreibt Fehler
        /// </summary>
        public static void WriteError(string Text, DebugLevel LevelfromMessage = DebugLevel.None)
        {
            SetLoggerSettings();
            Exception ex = new Exception(Text);
            Logger.WriteError(ex, DebugLevel.None);
        }

        /// <summary>
        /// Schreibt Meldung.
        /// </summary>
        public static void WriteMessage(string Vorgang, string Meldung)
        {
            // Messages always go to the destination "message" at level None.
            Settings_LoggerToWrite settings = GetSettingsToWrite(Vorgang, Meldung, DebugLevel.None, "message");
            Logger.WriteLine(settings);
        }
    }
}
