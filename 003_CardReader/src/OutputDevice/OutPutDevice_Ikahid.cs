/*
 * Drives a USB HID character display through Ika_hid_wraper. Every command is a 12-byte report
 * pre-filled with CMD_CHAR: byte 0 keeps CMD_CHAR, byte 1 holds the command code and byte 2
 * usually its argument. Text is ASCII-encoded and sent in chunks of up to 9 bytes per report. The
 * constructors try to load the DLL, and InitializeDevice then looks for the device by VID and PID
 * and sets _available. When the DLL did not load, the wrapper ignores writes, so commands silently
 * do nothing.
 */
using CardReader.OutputDevice.IkaHid;
using CardReader.Settings;
using System;

using System.Text;



namespace CardReader.OutputDevice
{
    /*Eigene ika_hid.dll einbinden
     * Aufruf INVOKE etc
     * weniger Abhängigkeiten!
     * */
    public class OutPutDevice_Ikahid : OutPutDevice_Base
    {
        /// <summary>
        /// MoveCursor maps each value to one of the CMD_MOVE_* codes; the numeric values are not
        /// sent themselves.
        /// </summary>
        public enum Direction
        {
            Right = 0,
            Left = 1,
            Up = 2,
            Down = 3
        }

        /// <summary>
        /// Size of every report sent; GetCommandArray allocates exactly this many bytes.
        /// </summary>
        private const int reportLength = 12;

        /// <summary>
        /// Lead byte of each report and the filler for every byte a command does not set.
        /// </summary>
        private const int CMD_CHAR = 0x11;

        private const int PAR_DEFAULT = 0x00;

        private const int CMD_LINE_0 = 0x00;
        private const int CMD_LINE_1 = 0x01;
        private const int CMD_LINE_2 = 0x02;
        private const int CMD_LINE_3 = 0x03;

        private const int CMD_BACKLIGHT = 0x65;
        private const int CMD_CONTRAST = 0x66;
        private const int CMD_NB_LINE = 0x67;
        private const int CMD_NB_COLUMN = 0x68;
        private const int CMD_CLR_SCRN = 0x69;
        private const int CMD_PWR_SV_MD = 0x6b; 
        private const int CMD_DRCT_MD_ON = 0x30;
        private const int CMD_DRCT_MD_OFF = 0x31;
        private const int CMD_DSPL_CURSOR = 0x6c;
        private const int CMD_RS_SET = 0x6d;
        private const int CMD_RS_CLEAR = 0x6e;
        private const int CMD_SV_SPLSHSCRN = 0x72;
        private const int CMD_LD_DEFAULT_PAR = 0x73;
        private const int CMD_CHR_BR = 0x74;

        private const int CMD_MOVE_RIGHT = 0xc0;
        private const int CMD_MOVE_LEFT = 0xc1;
        private const int CMD_MOVE_UP = 0xc2;
        private const int CMD_MOVE_DOWN = 0xc3;


        protected const string LCDLogic_VID = "16C0"; //Wichtig: in Großbuchstaben!!!
        protected const string LCDLogic_PID = "05DF";

        private string _vid = LCDLogic_VID;
        private string _pid = LCDLogic_PID;

        private Ika_hid_wraper LCD
        {
            get;
            set;
        }
        public bool DeviceDetected
        {
            get;
            set;
        }

        /*Constructor*/
        public OutPutDevice_Ikahid()
        {
            LCD = new Ika_hid_wraper();
            LCD.TryInstanziate();

        }
        /*Override Constructor*/
        public OutPutDevice_Ikahid(string vid, string pid)
        {
            _vid = vid;
            _pid = pid;
            LCD = new Ika_hid_wraper();
            LCD.TryInstanziate();
        }

        /// <summary>
        /// detect_device returning 1 means found. 0, the wrapper's fallback -1 and any other value
        /// all leave DeviceDetected false.
        /// </summary>
        protected bool DetectDevice(String vid, String pid)
        {
            int devicedetected = LCD.detect_device(vid, pid); //vid, pid
            /*Write device status*/
            switch (devicedetected)
            {
                case 0:
                    DeviceDetected = false;
                    break;
                case 1:
                    DeviceDetected = true;
                    break;
                default:
                    DeviceDetected = false;
                    break;
            }
            return DeviceDetected;
        }

        /// <summary>
        /// Decodes the raw report bytes as ASCII; bytes above 127 become '?'.
        /// </summary>
        public string Read()
        {
            return Encoding.ASCII.GetString(LCD.hid_read());
        }

        public void MoveCursor(Direction dir)
        {
            byte[] cmd = GetCommandArray();
            switch (dir)
            {
                case Direction.Up:
                    cmd[1] = CMD_MOVE_UP;
                    break;
                case Direction.Left:
                    cmd[1] = CMD_MOVE_LEFT;
                    
                    break;
                case Direction.Down:
                    cmd[1] = CMD_MOVE_DOWN;
                    break;
                case Direction.Right:
                    cmd[1] = CMD_MOVE_RIGHT;
                    break;
                // For an undefined direction, byte 1 keeps CMD_CHAR.
                default:
                    break;
            }
            cmd[2] = PAR_DEFAULT;
            LCD.hid_write(cmd);

            
        }

        public override void SetBacklight(byte light)
        {
            byte[] cmd = GetCommandArray();
            cmd[1] = CMD_BACKLIGHT;
            // The argument byte takes the full 0 to 255 range.
            cmd[2] = (byte)light;
            LCD.hid_write(cmd);
        }

        public override void SetContrast(byte contrast)
        {
            byte[] cmd = GetCommandArray();
            cmd[1] = CMD_CONTRAST;
            cmd[2] = contrast; /*0-255*/
            LCD.hid_write(cmd);
        }

        public void SaveSplashScreen(int duration)
        {
            /*Duration through 10 - 
             * read c++ source*/
            duration = duration / 10;
            byte[] cmd = GetCommandArray();
            cmd[1] = (byte)CMD_SV_SPLSHSCRN;
            cmd[2] = (byte)duration;
            cmd[11] = 0x00; /*write protect off - sonst noch device resetten*/
            LCD.hid_write(cmd);

        }

        /// <summary>
        /// Each call returns a new array filled with CMD_CHAR, so callers can change it freely.
        /// </summary>
        private byte[] GetCommandArray()
        {
            byte[] ztr = new byte[reportLength];

            for (int i = 0; i < ztr.Length; i++)
                ztr[i] = CMD_CHAR;

            return ztr;
        }
        /// <summary>
        /// Sends text in 9-byte chunks; bytes 9 to 11 of each report keep CMD_CHAR. For 20
        /// characters, indexes 0 to 8 fill the first buffer, which is sent at i=9; indexes 9 to 17
        /// fill the second, sent at i=18; indexes 18 and 19 are sent after the loop. Null becomes
        /// empty text, and empty text sends no report. The result is always true.
        /// </summary>
        protected override bool WriteReally(object ToWrite)
        {
            String text2display = string.Empty;

            if (ToWrite != null)
            {
                text2display = ToWrite.ToString();
            }
            byte[] _text2display = Encoding.ASCII.GetBytes(text2display);
            int i, j = 0;
            int displaycount = 0;
            int charstowrite_rowcount = 9;


            byte[] buf = GetCommandArray();

            for (i = 0; i < _text2display.Length; i++)
            {
                if (i % charstowrite_rowcount == 0 && i != 0)
                {
                    LCD.hid_write(buf);
                    /*buffer löschen*/
                    buf = GetCommandArray();
                    displaycount++;
                }
                // Subtracting 9 times the number of chunks already sent keeps the index between 0
                // and 8.
                buf[i - charstowrite_rowcount * displaycount] = _text2display[i];
            }
            //write the last row if something is in
            if (i > 0)
            {
                LCD.hid_write(buf);
            }

            return true;
        }

        /// <summary>
        /// Unlike the other commands, the argument goes into byte 3 while byte 2 keeps CMD_CHAR.
        /// </summary>
        public override bool ClearDisplay()
        {
            byte[] cmd = GetCommandArray();

            cmd[0] = CMD_CHAR;
            cmd[1] = CMD_CLR_SCRN;
            cmd[3] = PAR_DEFAULT;
            LCD.hid_write(cmd);

            return true;
        }

        /// <summary>
        /// The only place that sets _available, and it comes from the detection result.
        /// </summary>
        public override bool InitializeDevice()
        {
            
            _available = DetectDevice(_vid, _pid);
            return _available;
        }

        /// <summary>
        /// This device has no color setting, so the call does nothing.
        /// </summary>
        public override void SetColor(System.Drawing.Color colortoset)
        {
            
        }
    }
}
