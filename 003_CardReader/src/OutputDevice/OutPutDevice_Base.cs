/*
 * Abstract base for display outputs, plus a factory that picks the concrete class. Callers obtain
 * an instance from getOutPutDevice, call InitializeDevice, then WriteToDisplay. Every public write
 * overload ends in the subclass's WriteReally and, unless told otherwise, calls ClearDisplay
 * first. Subclasses share _encoder for text bytes, _Parameter for per-call display options and
 * _available for the DeviceAvailable flag.
 */
using System;

using System.Drawing;
using System.Text;

namespace CardReader.OutputDevice
{
    public abstract class OutPutDevice_Base
    {
        /// <summary>
        /// Lässt Parameter wie Cursorposition offen etc
        /// </summary>
        public struct DisplayParameter
        {
            /// <summary>
            /// True only while WriteToDisplay(Object, DisplayParameter) is running.
            /// </summary>
            public bool ISSet;
            public byte Modus;
            public byte Cursor_X;
            public byte Cursor_Y;
        }
     
        protected ASCIIEncoding _encoder = new ASCIIEncoding();
        protected DisplayParameter _Parameter;
        /// <summary>
        /// Subclasses set this during initialization; DeviceAvailable exposes it read-only.
        /// </summary>
        protected Boolean _available = false;

        protected OutPutDevice_Base()
        {
 
        }

        /// <summary>
        /// Returns null for None, CrystalFonts and any unlisted value, so callers must check for
        /// null. For AdaFruit, an empty port is read from the application settings and prefixed
        /// with "COM" when that is missing ("3" becomes "COM3"); a port passed in is used as given.
        /// </summary>
        public static OutPutDevice_Base getOutPutDevice(SupportedDevices type, String port="")
        {
            switch (type)
            {
                case SupportedDevices.None:
                    return null;                    
                case SupportedDevices.Console:
                    return new OutPutDevice_Console();
                case SupportedDevices.Ika_Hid:
                    return new OutPutDevice_Ikahid();
                    
                    
                case SupportedDevices.AdaFruit:
                    String _port = port;
                    if (port == String.Empty)
                    {
                        //Versuche aus Einstellungen zu lesen
                        _port = CardReader.Application.Application_Values_CardReader.ReaderSetting.DisplaySettings.DisplayPort;
                        if (!_port.StartsWith("COM"))
                        {
                            _port = "COM" + _port;
                        }

                    
                    }
                    return new OutPutDevice_AdaFruit(_port);
                // Has no statements of its own, so it falls through to default and returns null.
                case SupportedDevices.CrystalFonts:
                    
                default:                
                    return null;
            }
            
        }
        public Boolean DeviceAvailable
        {
            get
            {
                return _available;
            }
        }

        /// <summary>
        /// Always clears the display before writing.
        /// </summary>
        public virtual Boolean WriteToDisplay (Object ToWrite)
        {
            return WriteToDisplay(ToWrite, true);
        }

        public virtual Boolean WriteToDisplay(Object ToWrite, Boolean clear)
        {
            if (clear)
            {
                ClearDisplay();
            }

            return WriteReally(ToWrite);
        }

        /// <summary>
        /// Stores the parameters with ISSet true only while the write runs, then resets ISSet and
        /// leaves the other fields in place. It calls the virtual one-argument overload, so
        /// subclass overrides apply and the display is cleared.
        /// </summary>
        public Boolean WriteToDisplay(Object ToWrite, DisplayParameter parameter)
        {
            _Parameter = parameter; 
            _Parameter.ISSet = true;
            bool _ret = WriteToDisplay(ToWrite);
            _Parameter.ISSet = false;
            return _ret;



        }

        /// <summary>
        /// Sends the object to the device; the result reports whether it was accepted.
        /// </summary>
        protected abstract bool WriteReally(Object texttowrite);

        /// <summary>
        /// Löscht den Bildschirminhalt
        /// </summary>
        /// <returns></returns>
        public abstract Boolean ClearDisplay();

        /// <summary>
        /// Initialisiert das Ausgabegerät falls nötig
        /// </summary>
        public abstract Boolean InitializeDevice();
        /// <summary>
        /// Helligkeit des Backlights einstellen
        /// </summary>
        /// <param name="light"></param>
        public abstract void SetBacklight(Byte light);
        /// <summary>
        /// Kontrast des Bildschirms einstellen
        /// </summary>
        /// <param name="contrast"></param>
        public abstract void SetContrast(Byte contrast);
        /// <summary>
        /// Hintergrundfarbe einstellen
        /// </summary>
        /// <param name="colortoset"></param>
        public abstract void SetColor(Color colortoset);
    }
}
