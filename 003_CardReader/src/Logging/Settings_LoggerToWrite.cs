/*
 * Holds one log record for LoggerCSV.WriteLine: an optional target file name, the columns to join
 * with ";", and the level the record is checked against. The defaults are no destination, so the
 * logger keeps its configured file, an empty column list and level Min.
 */
using System;
using System.Collections.Generic;

using CardReader.Logging;

namespace CardReader.Logging
{
    public class Settings_LoggerToWrite
    {
        private String _Destination;
        private IEnumerable<String> _ToWrite = new List<string>();
        private DebugLevel _DebugLevel = DebugLevel.Min;
        public DebugLevel MessageLevel
        {
            get
            {
                return _DebugLevel;
            }
            set
            {
                _DebugLevel = value;
            }
        }
        public String Destination
        {
            get
            {
                return _Destination;
            }
            set
            {
                _Destination = value;
            }
        }

        public IEnumerable<String> ToWrite
        {
            get
            {
                return _ToWrite;
            }
            set
            {
                _ToWrite = value;
            }
        }
    }
}
