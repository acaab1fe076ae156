using CardReader.Reflection;

namespace CardReader.Settings
{
    /// <summary>
    /// How card layouts and card memory are handled, section memory. All options are off by
    /// default.
    /// </summary>
    public class MemoryHandling
    {
        private bool _CreateBackup = false;
        private bool _CreateDump = false;
        private bool _DeleteMemory = false;
        private bool _RessourceReadFile = false;

        /// <summary>
        /// Writes a layout definition, once loaded, to "&lt;name&gt;.bak".
        /// </summary>
        [IniEntry(Caption = "memory", Entry = "createbackup", DataType = IniDataType._Bool)]
        public bool CreateBackup
        {
            get { return _CreateBackup; }
            set { _CreateBackup = value; }
        }

        /// <summary>
        /// Writes a dump of every valid card read to the folder pkdmp.
        /// </summary>
        [IniEntry(Caption = "memory", Entry = "createdump", DataType = IniDataType._Bool)]
        public bool CreateDump
        {
            get { return _CreateDump; }
            set { _CreateDump = value; }
        }

        /// <summary>
        /// Coding a card resets the sector trailers instead of writing the layout.
        /// </summary>
        [IniEntry(Caption = "memory", Entry = "deletememory", DataType = IniDataType._Bool)]
        public bool DeleteMemory
        {
            get { return _DeleteMemory; }
            set { _DeleteMemory = value; }
        }

        /// <summary>
        /// Layout definitions are read from "&lt;name&gt;.bak" instead of "&lt;name&gt;".
        /// </summary>
        [IniEntry(Caption = "memory", Entry = "ressourcereadfile", DataType = IniDataType._Bool)]
        public bool RessourceReadFile
        {
            get { return _RessourceReadFile; }
            set { _RessourceReadFile = value; }
        }
    }
}
