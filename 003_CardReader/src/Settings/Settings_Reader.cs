using CardReader.Reflection;

namespace CardReader.Settings
{
    /// <summary>
    /// The card reader to use, section reader: its type as ElroRo_Net.InitReader takes it
    /// (LegicSM4200, LegicSM4500, ACS, ACS_Writer) and its port (serial port, or the ACS reader
    /// model).
    /// </summary>
    public class Settings_Reader
    {
        private string _Type = string.Empty;
        private string _Port = string.Empty;

        [IniEntry(Caption = "reader", Entry = "type")]
        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        [IniEntry(Caption = "reader", Entry = "port")]
        public string Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
    }
}
