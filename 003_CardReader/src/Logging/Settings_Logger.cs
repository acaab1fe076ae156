/*
 * Holds logging settings, three of them marked with IniEntry attributes that name a "development"
 * caption and an entry; defaults are logging on, DebugLevel.Min and empty strings.
 */
using System.IO;
using CardReader.Reflection;

namespace CardReader.Logging
{
    public class Settings_Logger
    {
        private bool _LogAvailable = true;
        [IniEntry(Caption = "development", Entry = "DoLogging", DataType = IniDataType._Bool)]
        public bool LogAvailable
        {
            get { return _LogAvailable; }
            set { _LogAvailable = value; }
        }

        private DebugLevel _DebugLevel = DebugLevel.Min;
        [IniEntry(Caption = "development", Entry = "debuglevel", DataType = IniDataType._Enum)]
        public DebugLevel DebugLevel
        {
            get { return _DebugLevel; }
            set { _DebugLevel = value; }
        }

        string _Directory = "";
        /// <summary>
        /// Unlike the two entries above, this attribute sets no DataType.
        /// </summary>
        [IniEntry(Caption = "development", Entry = "LogFolder")]
        public string Directory
        {
            get { return _Directory; }
            set { _Directory = value; }
        }
        /// <summary>
        /// FileName carries no IniEntry attribute, so no INI entry is named for it here.
        /// </summary>
        string _FileName = "";
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
    }
}
