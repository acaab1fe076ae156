/*
 * Drives a serial character display by sending raw byte commands through a
 * SerielPortConnectionReader. Text arrives through OutPutDevice_Base.WriteToDisplay and then
 * WriteReally, which turns it into ASCII bytes. Each settings call builds a byte sequence that
 * starts with SpecialCommandChar. All sends pass through WriteCommand, which skips the send and
 * still reports success while no connection exists, so InitializeDevice has to create the
 * connection before anything reaches the device. Errors are logged, not thrown.
 */
using CardReader.Communication;
using CardReader.Device;
using CardReader.Helper;
using CardReader.Logging;
using System;

using System.Drawing;
using System.IO.Ports;
using System.Text;


namespace CardReader.OutputDevice
{
    public class OutPutDevice_AdaFruit : OutPutDevice_Base
    {
        private String _Port;

        protected SerielPortConnectionReader _Connection;       

        /// <summary>
        /// Command codes that follow SpecialCommandChar in each sequence, followed by the command's
        /// argument bytes if it has any.
        /// </summary>
        private struct Commands
        {
            public const byte SpecialCommandChar = 0xFE; /*siehe seite 11*/
            public const byte ClearScr = 0x58; /*siehe seite 11*/
            public const byte SetColor = 0xD0;    /*siehe seite 12*/
            public const byte SetBrightness = 0x99;    /*siehe seite 12*/
            public const byte Setandsavebrightness = 0x98; /*siehe seite 12*/
            public const byte SetContrast = 0x50; /*siehe seite 13*/
            public const byte ScrollOff = 0x52;
            public const byte SetCursor = 0x47;
        }

        public OutPutDevice_AdaFruit(String port)
        {
            _Port = port;
        }
        protected override bool WriteReally(object ToWrite)
        {
            String _towrite = ToWrite.ToString();
            // Uses the base class's ASCIIEncoding, which replaces characters outside ASCII with
            // '?'.
            byte[] commandar = _encoder.GetBytes(_towrite);
            return WriteCommand(commandar);
        }

        /// <summary>
        /// Returns true when _Connection is null, so a skipped send looks the same as a successful
        /// one; false only when the write throws.
        /// </summary>
        private bool WriteCommand(byte[] commandar)
        {
            bool _ret = true;
            if (_Connection != null)
            {
                try
                {
                    _Connection.WriteCommand(commandar, TransmitionState_Command.WithoutResponse);
                }
                catch (Exception ex)
                {
                    Logger_Reader.WriteError(ex, DebugLevel.None);
                    _ret = false;
                }
            }
            return _ret;
        }

        public override bool ClearDisplay()
        {
            byte[] commandar = { Commands.SpecialCommandChar, Commands.ClearScr };
            return WriteCommand(commandar);
            
        }

        /// <summary>
        /// Creates the connection from the stored port, sends the scroll-off command and a second
        /// fixed sequence, then calls Connect and Disconnect once. Any exception in these steps is
        /// logged and makes the result false.
        /// </summary>
        public override bool InitializeDevice()
        {
            bool _ret = true;
            DeviceSettings devset = new DeviceSettings() { Port = _Port };
            try
            {
                _Connection = new SerielPortConnectionReader(devset,new ThreadMemberInfo());
                //Scrolloff
                byte[] commandar = { Commands.SpecialCommandChar, Commands.ScrollOff };
                WriteCommand(commandar);
                commandar = new byte[] { Commands.SpecialCommandChar, 0xD1, 0x10, 0x2 };
                WriteCommand(commandar);

                _Connection.Connect();
                _Connection.Disconnect();

            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                _ret = false;
                
            }
            return _ret;
        }

        public override void SetBacklight(byte light)
        {
            // The single argument byte allows the full range 0 to 255.
            byte[] commandar = { Commands.SpecialCommandChar, Commands.SetBrightness, light };
            WriteCommand(commandar);
            
        }

        public override void SetContrast(byte contrast)
        {
            byte[] commandar = { Commands.SpecialCommandChar, Commands.SetContrast, contrast };
            WriteCommand(commandar);
        }

        public override void SetColor(System.Drawing.Color colortoset)
        {
            byte red = colortoset.R;
            byte blue = colortoset.B;
            byte green = colortoset.G;


            // Bytes are sent in red, green, blue order, which differs from the order of the locals
            // above; the alpha channel is ignored.
            byte[] commandar = { Commands.SpecialCommandChar, Commands.SetColor, red, green, blue };
            WriteCommand(commandar);
            
        }


    }
}
