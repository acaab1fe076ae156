using CardReader.Device;
using CardReader.Logging;
using System;
using System.Linq;

namespace CardReader.Communication
{
    /// <summary>
    /// Eigene Benutzliche Funktionen und Objekte welche von allen Klassen die von 
    /// unserer Hilfsklasse vererben in diesem Fall auch den Clientport der Firma Siemens 
    /// verwendet wird.
    /// </summary>
    public abstract class DeviceCommunicationBase
    {
        #region Externe Methoden
        /// <summary>
        /// Handler für das Auslesen von Readerdaten - sowohl REQUEST als auch RESPONSE von CommandHelperBase
        /// </summary>
        public DelegateAnalyzeDataReceiving BytereceivingHandler;

        /// <summary>
        /// DelegatForAnalysis - CommHelper/OneCom - Analysierung und Debugging von Kommandos
        /// </summary>
        protected DelegateVoidByteArray _analyzeDelegaterequst;

        /// <summary>
        /// DelegatForAnalysis - CommHelper/OneCom - Analysierung und Debugging von Kommandos
        /// </summary>
        protected DelegateVoidByteArray _analyzeDelegateresponse;

        /// <summary>
        /// Setzen des DeviceStatus
        /// </summary>
        protected DelegateVoidDeviceStatus _setDeviceStatus;

        /// <summary>
        /// 1=connected, 2=reserved, 3=automatic mode
        /// </summary>
        public uint ConnectionState = 0;
        #endregion

        #region Eigene Objekte, ich verwenden ein Stream welches mit dem Simple-Port die entsprechende basis für die Datenübermittlung erstellt
        /// <summary>
        ///Objekt Enthält die vom Logconfig übergebenen Einstellungen
        /// </summary>
        protected DeviceSettings _settings;

        /// <summary>
        /// Status des Gerätes
        /// </summary>
        protected DeviceStatus _status;

        /// <summary>
        /// Für die Onedirektion OnSent Funktion-wird gesetzt wenn ein Kommando nicht auf antowrt hat
        /// Wird in der Funktion von Singledirektion ignoriert.
        /// </summary>
        protected bool _stopreadingByte = false;

        /// <summary>
        /// Falls das Gerät nicht die gewünschte Länge zurückgeben kann, kann sie hier gesetzt werden
        /// </summary>
        protected byte _lengthByte = 0;

        /// <summary>
        /// Wartezeit beim Response lesen
        /// </summary>
        public int _WaitingMax = 3;

        /// <summary>
        /// CommunicationTyp - WithResponse | NoResponse | WithAuto |
        /// </summary>
        protected int _transmittstate;
        #endregion

        #region Eigene Optionale Methoden
        /// <summary>
        /// Bestimmt die maximale Zeit die Programm in der Schleife darauf wartet
        /// vom Gerät eine Halbwegs gültige Antwort zubekommen
        /// </summary>
        public void SetWaitingStd()
        {
            this._WaitingMax = 3;
        }
        #endregion

        /// <summary>
        /// Properte die denn Status des Gerätes ausließt und setzt
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                return this._status;
            }
            // The delegate is notified before the field is set, so a handler that reads Status
            // still sees the old value.
            set
            {
                this.SetDeviceStatus(value);
                this._status = value;
            }
        }

        /// <summary>
        /// Für die Onedirektion OnSent Funktion-wird gesetzt wenn ein Kommando nicht auf antowrt hat
        /// Wird in der Funktion von Singledirektion ignoriert. Eg. TERMOPEN
        /// </summary>
        public bool StopReadBytes
        {
            set
            {
                this._stopreadingByte = value;
            }
        }

        /// <summary>
        /// Falls das Gerät nicht die gewünschte Länge zurückgeben kann, kann sie hier gesetzt werden
        /// </summary>
        public byte LengthByte
        {
            get { return this._lengthByte; }
            set { this._lengthByte = value; }
        }

 
        protected bool _ConnectionOpen = false;

        /// <summary>
        /// Constructor for communication base - no implementation/not required
        /// </summary>
        public DeviceCommunicationBase()
        {
        }

        /// <summary>
        /// Setz den Namen des Loggers falls es denn verlangt wird. ABER Nicht zwingend erforderlich
        /// </summary>
        /// <param name="Name"></param>
        public virtual void SetLoggerName(string Name)
        {

        }

        /// <summary>
        /// Setzt die Delegaten von außen dessen Funktion sich dann bei 
        /// Nutzung um ein REQUEST EIgentlich werden die ausgewertet. 
        /// </summary>
        /// <param name="Responsehandler">OnResponse Data - Hints or TransmissionState</param>
        /// <param name="RequestHelper">Request - which means hintstates</param>
        public void SetCommunicationAnalyzeHandler(DelegateVoidByteArray Responsehandler, DelegateVoidByteArray RequestHelper)
        {
            this._analyzeDelegaterequst = RequestHelper;
            this._analyzeDelegateresponse = Responsehandler;
        }

        /// <summary>
        /// Delegat der dazu dient von außen den DeviceStatus zu statten und diesen auf IDLE zu bringen wenn man denn will.
        /// </summary>
        /// <param name="retval"></param>
        public void SetStatusDelegate(DelegateVoidDeviceStatus statussetter)
        {
            this._setDeviceStatus = statussetter;
        }

        /// <summary>
        /// Hilfsmethode für den Status setzungs-Delegat
        /// </summary>
        /// <param name="retval"></param>
        protected void SetDeviceStatus(DeviceStatus status)
        {
            if (this._setDeviceStatus != null)
            {
                this._setDeviceStatus(status);
            }
        }

        /// <summary>
        /// Connect to the Device as you need - defined within the sub class.
        /// </summary>
        public abstract void Connect();

        /// <summary>
        /// Disconnect tot the Device as you need defined within sub class.
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Statusänderungen von dem Gerät Siemens Empfang der änderungen IDLE NOP etc.
        /// </summary>
        /// <returns></returns>
        public abstract uint StatusChange();

        /// <summary>
        /// Write Function for Communication - with Commands, Datasent etc.
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        protected abstract byte[] WriteCommand(byte[] Data);

        /// <summary>
        /// Implementation of Writecommand WITH Transmissionstate - call with this state it changes the behaviour of the Writing process
        /// eg. NOP: only send - onSent: send and wait for response. 
        /// </summary>
        /// <param name="Data">Command Transmit</param>
        /// <param name="state">State which Kind of transmission is wanted -> Bit field AND-Compare -> TransmittionState_Command: e.g.: state & TransmittionState_Command.OnlySend > 0 -> OnlySendCommand -> no connect but send but no read</param>
        /// <returns>If State is WithResponse -> Readed bytes -> otherwise empty Array</returns>
        public byte[] WriteCommand(byte[] Data, int state)
        {
            this._transmittstate = state;
            return WriteCommand(Data);
        }

        /// <summary>
        /// Debug logging for ByteArray A-Z in hex string with leading 0x
        /// </summary>
        protected void DebugLoggingByteArray(byte[] tologg, string type)
        {
            if (tologg != null)
            {
                string textstring = string.Empty;
                for (int i = 0; i < tologg.Length; i++)
                {
                    textstring += " 0x" + ((tologg[i] <= 0x0F) ? "0" : "") + tologg[i].ToString("X");
                }
                if (textstring != string.Empty)
                    Logger_Reader.WriteEntry("Connection " + type, textstring, DebugLevel.Debug, "cardreader_communication");
            }
        }

        /// <summary>
        /// Logging for Debug by ByteArray from Request & from Response
        /// </summary>
        protected void DebugLoggingByteArray(byte[] request, byte[] response)
        {
            #region Debug Logging
            string reqtext = string.Empty;
            if (request != null)
            {
                for (int i = 0; i < request.Length; i++)
                {
                    reqtext += " " + request[i].ToString("X");
                }
            }
            string resptext = string.Empty;
            if (response != null)
            {
                for (int i = 0; i < response.Length; i++)
                {
                    resptext += " " + response[i].ToString("X");
                }
            }
            Logger_Reader.WriteEntry("Kommunikation Write", reqtext, DebugLevel.Debug, "");
            if (resptext != string.Empty)
                Logger_Reader.WriteEntry("Kommunikation response", resptext, DebugLevel.Debug, "");
            #endregion
        }
  
        /// <summary>
        /// Init settings for class - inherits to SerialPort, Usb, Ethernet
        /// </summary>
        /// <param name="settings"></param>
        protected void Init_Communication(DeviceSettings settings)
        {
            this._settings = settings;
        }
    }
}
