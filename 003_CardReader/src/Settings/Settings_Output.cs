/*
 * Display texts, beep options and display selection, all mapped by ClassFactory to the "LCDLogic"
 * section. Field initializers are the defaults kept when a key is empty. Enum-typed settings are
 * stored as their integer values. The display type has two views over one field: DisplayTyp, an
 * int that is persisted, and DisplayType, an enum that is not. The output-device factory reads
 * DisplayPort when no port is passed to it.
 */
using System;

using CardReader.OutputDevice;
using CardReader.Reflection;

namespace CardReader.Settings
{
    public class Settings_Output
    {
        /// <summary>
        /// The number of each member is what the INI file holds, because _Enum values are written
        /// as ints.
        /// </summary>
        public enum Beepmode
        {
            None = 0,
            _1 = 1,
            _2 = 2,
            _3 = 3,
            _4 = 4,
            _5 = 5
        }
        public enum Beeplocation
        {
            Reader = 0,
            PC = 1,
            None = 2
        }

        /// <summary>
        /// The display classes encode text as ASCII, so any non-ASCII character in these texts is
        /// shown as '?'.
        /// </summary>
        private string _WelcomeMessage = "Willkommen!";
        private string _DontRemoveCard = "Karte nicht entfernen!";
        private string _Saldo = "Saldo: ";
        private string _Euro = "EUR";
        private string _Amount = "Betrag: ";
        private string _CostCenterCard = "Kst-Karte";
        private string _Invalid = "Karte ungueltig";

        private Beepmode _beepMode = Beepmode.None;
        private Beeplocation _beepLocation = Beeplocation.None;

        private int _beepFrequenzy = 800;
        private int _beepTime = 600;
        /// <summary>
        /// With None, OutPutDevice_Base.getOutPutDevice returns null, so by default no display is
        /// created.
        /// </summary>
        private SupportedDevices _DisplayType = SupportedDevices.None;
        private string _DisplayPort = "";

        [IniEntry(Caption = "LCDLogic", Entry = "welcomemessage")]
        public string WelcomeMessage
        {
            get
            {
                return _WelcomeMessage;
            }
            set
            {
                _WelcomeMessage = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "dontremovecard")]
        public string DontRemoveCard
        {
            get
            {
                return _DontRemoveCard;
            }
            set
            {
                _DontRemoveCard = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "saldo")]
        public string SaldoText
        {
            get
            {
                return _Saldo;
            }
            set
            {
                _Saldo = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "currency")]
        public string EuroText
        {
            get
            {
                return _Euro;
            }
            set
            {
                _Euro = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "amount")]
        public string AmountText
        {
            get
            {
                return _Amount;
            }
            set
            {
                _Amount = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "costcentertext")]
        public string CostCenterCard
        {
            get
            {
                return _CostCenterCard;
            }
            set
            {
                _CostCenterCard = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "notvalid")]
        public string InvalidCard
        {
            get
            {
                return _Invalid;
            }
            set
            {
                _Invalid = value;
            }
        }

        /// <summary>
        /// Written as an int through the _Enum branch of GetDefaultValueString.
        /// </summary>
        [IniEntry(Caption = "LCDLogic", Entry = "beep", DataType = IniDataType._Enum)]
        public Beepmode BeepMode
        {
            get
            {
                return _beepMode;
            }
            set
            {
                _beepMode = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "beeplocation", DataType = IniDataType._Enum)]
        public Beeplocation BeepLocation
        {
            get
            {
                return _beepLocation;
            }
            set
            {
                _beepLocation = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "frequency", DataType = IniDataType._Integer)]
        public int BeepFrequenzy
        {
            get
            {
                return _beepFrequenzy;
            }
            set
            {
                _beepFrequenzy = value;
            }
        }

        [IniEntry(Caption = "LCDLogic", Entry = "beeptime", DataType = IniDataType._Integer)]
        public int BeepTime
        {
            get
            {
                return _beepTime;
            }
            set
            {
                _beepTime = value;
            }
        }


        /// <summary>
        /// The getter casts the field to int. The setter converts the value through its string form
        /// with Enum.TryParse, which accepts any numeric string, so numbers outside the defined
        /// members are stored as well.
        /// </summary>
        [IniEntry(Caption = "LCDLogic", Entry = "displayavaliable", DataType = IniDataType._Enum)]
        public int DisplayTyp
        {
            get
            {
                return (int)_DisplayType;
            }
            set
            {
                SupportedDevices d = SupportedDevices.None;
                if (Enum.TryParse<SupportedDevices>(value.ToString(), out d))
                {
                    _DisplayType = d;
                }
            }
        }

        /// <summary>
        /// Carries no IniEntry attribute, so FillSetting and SaveSettings skip it; it shares
        /// _DisplayType with DisplayTyp.
        /// </summary>
        public SupportedDevices DisplayType
        {

            get
            {
                return _DisplayType;
            }
            set
            {
                _DisplayType = value;
            }
        }

        /// <summary>
        /// The factory adds "COM" when it is missing, so "3" and "COM3" both select the same port.
        /// </summary>
        [IniEntry(Caption = "LCDLogic", Entry = "displayport")]
        public string DisplayPort
        {
            get
            {
                return _DisplayPort;
            }
            set
            {
                _DisplayPort = value;
            }
        }






    }
}
