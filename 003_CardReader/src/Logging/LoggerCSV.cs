/*
 * Appends timestamped, semicolon-separated lines to CSV log files, with one folder per day and one
 * file per hour and file name. Both WriteLine overloads and WriteError end in WriteLine(String),
 * which checks LogAvailable, builds the path with GetFileNameToWrite and appends one line. The
 * overloads that target another file overwrite Settings.FileName for the duration of the call and
 * then put the old name back, so the settings object is shared mutable state and calls on one
 * instance should not overlap. Settings must be assigned before the first write, because every
 * path reads _loggerSettings.
 */
using System;

using System.IO;
using System.Linq;
using System.Text;

namespace CardReader.Logging
{
    public class LoggerCSV : ILogger
    {
        /// <summary>
        /// Hour of the current time, used as the file name prefix; a write at 14:05 with FileName
        /// "reader" goes to "14_reader.csv".
        /// </summary>
        private const string DateTimeFormatFileName = "HH";
        private const string DateTimeFormatFileContent = "yyyy MM dd HH:mm:ss.fff";
        private const string LineSeperator = ";";
        private const string LOGEXT = ".csv";
        private const string RootPath = "log";
        private const string ErrorName = "error";
        private Settings_Logger _loggerSettings;

        public LoggerCSV()
        {
        
        }

        public Settings_Logger Settings
        {
            get
            {
                return _loggerSettings;
            }
            set
            {
                _loggerSettings = value;
            }
        }

        /// <summary>
        /// Returns at once when logging is switched off; any failure while opening or writing the
        /// file is swallowed, so writing a log line never throws from inside the try.
        /// </summary>
        public void WriteLine(String LineToWrite)
        {
            if (!_loggerSettings.LogAvailable)
                return;
            /*Build File Name to write.*/
            String _filetowrite = GetFileNameToWrite();
            try
            {
                // The second argument opens the file in append mode and creates it if it is
                // missing; the line is the timestamp, ";" and then the text.
                using (StreamWriter s = new StreamWriter(_filetowrite, true))
                {
                    s.WriteLine(DateTime.Now.ToString(DateTimeFormatFileContent) + LineSeperator + LineToWrite);
                }
            }
            catch (Exception)
            {
                /*Wir loggen hier keine Fehler!*/
            }
        }
        /// <summary>
        /// Each item of ToWrite becomes one CSV column; ["a","b"] is written as "a;b". A null or
        /// empty Destination keeps the configured file name.
        /// </summary>
        public void WriteLine(Settings_LoggerToWrite ToWrite)
        {
            String _old = _loggerSettings.FileName;
            if (!String.IsNullOrEmpty(ToWrite.Destination)) _loggerSettings.FileName = ToWrite.Destination;
            if (DebugLevelCheck(ToWrite.MessageLevel))
            {
                WriteLine(String.Join(LineSeperator, ToWrite.ToWrite.ToArray()));
            }
            // The original name is put back whether or not the level check let the line through.
            _loggerSettings.FileName = _old;
        }
        /// <summary>
        /// Sends every exception to the "error" file. The message is always written; the stack
        /// trace and inner exceptions are added only when the level check passes. The recursive
        /// call writes each inner exception as its own line before the outer one, and restores
        /// FileName to "error" when it returns.
        /// </summary>
        public void WriteError(Exception ex, DebugLevel LevelfromMessage = DebugLevel.None)
        {
            String _old = _loggerSettings.FileName;
            _loggerSettings.FileName = ErrorName;
            StringBuilder _toWrite = new StringBuilder(ex.Message);
            if (DebugLevelCheck(LevelfromMessage))
            {
                _toWrite.Append(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    //Wir lassen die Prüfung weg! Alle Debuglevel
                    WriteError(ex.InnerException, DebugLevel.None);
                }
            }
            // Removes line breaks, mostly from the stack trace, so one exception stays on one CSV
            // line.
            _toWrite.Replace(Environment.NewLine, "");

            WriteLine(_toWrite.ToString());
            _loggerSettings.FileName = _old;




        }
        /// <summary>
        /// DebugLevel.None always passes; any other level passes when the configured DebugLevel is
        /// greater than or equal to it.
        /// </summary>
        private Boolean DebugLevelCheck(DebugLevel leveltocheck)
        {
            if (leveltocheck == DebugLevel.None)
                return true;
            return _loggerSettings.DebugLevel >= leveltocheck;
        }



        /// <summary>
        /// Builds [Directory\]log\yyyy_MM_dd\HH_FileName.csv. An empty Directory gives a path
        /// relative to the working directory. Environment variables are expanded after the parts
        /// are combined, so Directory may contain %VAR% references. The day folder is created when
        /// it does not exist.
        /// </summary>
        private String GetFileNameToWrite()
        {
            string _foldername = "";
            if (_loggerSettings.Directory != "")
            {
                _foldername = Path.Combine(_loggerSettings.Directory,RootPath);
            }
            else
            {
                _foldername = RootPath;
            }
            _foldername = Path.Combine(_foldername,DateTime.Now.ToString("yyyy_MM_dd"));
            _foldername = Environment.ExpandEnvironmentVariables(_foldername);
            if (!Directory.Exists(_foldername))
            {                
                Directory.CreateDirectory(_foldername);                
            }


            StringBuilder _fname = new StringBuilder( DateTime.Now.ToString(DateTimeFormatFileName) + "_");
            _fname.Append(_loggerSettings.FileName);
            _fname.Append(LOGEXT);
            _foldername = Path.Combine(_foldername, _fname.ToString());
            return _foldername;
        }

        
    }
}
