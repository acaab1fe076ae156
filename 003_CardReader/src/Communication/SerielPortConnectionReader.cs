/*
 * Sends command bytes to a card reader over a serial port and collects its reply byte by byte. The
 * constructor stores the settings, builds the port and a watchdog timer from them, and registers a
 * member with ThreadPoolManager. WriteCommand waits its turn through that manager, opens the port
 * if needed, writes, and then polls ReadFromPort until _stopreadingByte is set, either by the
 * timer or during byte handling. Each byte goes through HandleInputBuffer into a 255-byte array
 * indexed by _responseByteCounter, which GetResponseBuffer copies out and ResponseBufferunset
 * clears. Failures in Connect, Disconnect and WriteCommand are logged and set Status to ERROR
 * instead of being rethrown.
 */
using System;
using System.Threading;
using System.Timers;
using System.IO.Ports;
using CardReader.Helper;
using CardReader.Device;
using CardReader.Logging;

namespace CardReader.Communication
{
    public class SerielPortConnectionReader : DeviceCommunicationBase, ICardReaderCommunication
    {
        /// <summary>
        /// Number of times an idle wait for the start of a reply may clear the buffer and count a
        /// timeout in WriteCommand; after that, each further idle poll sets Status to ERROR.
        /// </summary>
        protected const Int32 TimeOUTMAX = 5;
        protected Boolean _disableReading = false;
        protected Byte _actualreadedByte;
        /// <summary>
        /// Reply bytes collected so far. ResponseBufferunset allocates 255 entries, so only indices
        /// 0 to 254 can be written.
        /// </summary>
        protected Byte[] _responseBufferTempArray;
        /// <summary>
        /// Count of stored reply bytes, which is also the index where the next byte goes.
        /// </summary>
        protected Int32 _responseByteCounter;
        /// <summary>
        /// Static, so every instance shares it; WriteCommand sets it to false before each write.
        /// </summary>
        public static Boolean ResponseReceived = true;
        /// <summary>
        /// Copies only the first _responseByteCounter bytes, so the result has the reply's length:
        /// 3 bytes received give a 3-element array even though the store holds 255.
        /// </summary>
        protected Byte[] GetResponseBuffer()
        {
            Byte[] retval = new Byte[_responseByteCounter];
            for (Int32 i = 0; i < _responseByteCounter; i++)
            {
                retval[i] = _responseBufferTempArray[i];
            }
            return retval;
        }
        /// <summary>
        /// delete the temporary buffer of readed bytes
        /// </summary>
        public void ResponseBufferunset()
        {
            _responseBufferTempArray = new Byte[255];
            _responseByteCounter = 0;
        }
        /// <summary>
        /// Handle from ThreadPoolManager.AddThreadMember, passed to WaitIfWorkInProgress and
        /// ResumeWaitingThread around each exchange.
        /// </summary>
        protected Int32 ThreadIdentifier;
        protected Int32 _ThreadStopTimeout = 0;
        #region Reader
        protected CardReader.Helper.ThreadMemberInfo _MemberInfo;
        protected SerialPort _seriellPort;
        private System.Timers.Timer _Timer;
        public enum PortType : int { NormalFramework = 0, Mono = 1 }
        protected PortType _Porttype;
        public override void Disconnect()
        {
            // Only acts if this object marked the connection open.
            if (!_ConnectionOpen) { return; }
            try
            {
                if (_seriellPort.IsOpen) { _seriellPort.Close(); }
                _ConnectionOpen = false;
            }
            catch (Exception ex)
            {
                // If Close throws, the connection still counts as open, so a later Disconnect
                // tries again.
                _ConnectionOpen = true;
                Status = DeviceStatus.ERROR;
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
        }
        public override void Connect()
        {
            // WriteCommand calls this before every write, so an already open connection returns at
            // once.
            if (_ConnectionOpen) { return; }
            try
            {
                if (!_seriellPort.IsOpen)
                {
                    _seriellPort.Open();
                }
                _ConnectionOpen = true;
            }
            catch (Exception ex)
            {
                // The error is not rethrown; the caller sees it through Status, or when the
                // following write on the closed port fails.
                Logger_Reader.WriteError(ex, DebugLevel.None);
                Status = DeviceStatus.ERROR;
                _ConnectionOpen = false;
            }
        }
        protected Byte[] Response;
        protected Int32 _TimoutCounter;
        protected CardTypes _ActualCardType;
        protected Int32 _TimeOutCounter = 0;
        protected Int32 _WaitingCounter = 0;
        /// <summary>
        /// Milliseconds to sleep after each empty poll; InitPort replaces it with WaitingTimeSleep.
        /// </summary>
        protected Int32 WaitingTime = 50;
        public SerielPortConnectionReader(DeviceSettings settings, CardReader.Helper.ThreadMemberInfo info)
        {
            // InitPort reads both _MemberInfo and _settings, so both must be set before it runs.
            // The buffer is allocated last so the first read has somewhere to go.
            _MemberInfo = info;
            Init_Communication(settings);
            InitPort();
            ResponseBufferunset();
        }
        protected void InitPort()
        {
            _seriellPort = new SerialPort(_settings.Port);
            _seriellPort.ReadTimeout = _settings.ReadTimeout;
            _seriellPort.WriteTimeout = _settings.WriteTimeout;
            _seriellPort.BaudRate = _settings.BaudRate;
            _seriellPort.StopBits = _settings.StopBit;
            _seriellPort.DataBits = _settings.DataBits;
            _seriellPort.Parity = _settings.ParityByte;
            _Timer = new System.Timers.Timer();
            _Timer.Elapsed += new System.Timers.ElapsedEventHandler(_Timer_Elapsed);
            // Watchdog that ends a read loop which never completes. With ReadTimeout 500 and
            // WriteTimeout 500, the interval is (500 + 500) * 20 = 20000 ms.
            _Timer.Interval = (_settings.ReadTimeout + _settings.WriteTimeout) * 20;
            _Porttype = PortType.Mono;
            // With the same settings this is (500 + 500) * 2 = 2000, and it is used as
            // WaitingTimeout only when no initialized member info was passed in.
            _ThreadStopTimeout = (_settings.ReadTimeout + _settings.WriteTimeout) * 2;
            ThreadMemberInfo info;
            // An uninitialized info gets defaults of 50 ms work sleep and 30 ms waiting sleep, so
            // WaitingTime becomes 30.
            if (_MemberInfo.Initialized == 0)
            {
                info = new ThreadMemberInfo { WaitingTimeout = _ThreadStopTimeout, ThreadGroup = 0, WorkInProgressSleep = 50, WaitingTimeSleep = 30 };
            }
            else
            {
                info = _MemberInfo;
            }
            WaitingTime = info.WaitingTimeSleep;
            ThreadIdentifier = ThreadPoolManager.AddThreadMember(info);
        }

        /// <summary>
        /// Runs on a timer thread and only sets the flag the read loop checks; disabling the timer
        /// keeps it from firing again.
        /// </summary>
        private void _Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Console.WriteLine("Timer elapsed");
            _stopreadingByte = true;
            _Timer.Enabled = false;
        }
        private void HandleInputBuffer( byte  readedbyte)
        {
            // The handler is called before the byte is stored, so it sees the index the byte will
            // take, which equals the number of bytes already stored. The stored value is the field
            // _actualreadedByte, which ReadFromPort sets just before.
            BytereceivingHandler.Invoke(_actualreadedByte, _responseByteCounter);
            _responseBufferTempArray[_responseByteCounter] = _actualreadedByte;
            _responseByteCounter++;
        }
        protected override Byte[] WriteCommand(Byte[] Data)
        {
            // A null command returns null without touching the port or Response.
            if (Data == null) { return null; }
            _WaitingCounter = 0;
            _TimeOutCounter = 0;
            // Without OnlySend nothing is sent, and the previous Response is returned unchanged.
            if ((_transmittstate & TransmitionState_Command.OnlySend) == TransmitionState_Command.OnlySend)
            {
                try
                {
                    try
                    {
                        // Blocks while other work holds the thread pool; the finally below
                        // releases it even after an error.
                        ThreadPoolManager.WaitIfWorkInProgress(ThreadIdentifier);
                        Connect();
                        ResponseReceived = false;
                        DebugLoggingByteArray(Data, "request");
                        _seriellPort.Write(Data, 0, Data.Length);
                        _disableReading = false;
                        // When With_t_Response is set, the command is only sent: nothing is read,
                        // and Response keeps its previous value.
                        if ((_transmittstate & TransmitionState_Command.With_t_Response) != TransmitionState_Command.With_t_Response)
                        {
                            _Timer.Enabled = true;
                            _stopreadingByte = false;
                            // Gives the device 100 ms to start answering before the first poll.
                            Thread.Sleep(100);
                            // The loop ends when the byte handler has the whole reply or the
                            // timer sets _stopreadingByte; the waiting and timeout counters below
                            // only log, clear the buffer or set ERROR, they never leave the loop.
                            while (!_stopreadingByte)
                            {
                                if (!ReadFromPort())
                                {
                                    _WaitingCounter++;
                                    Thread.Sleep(WaitingTime);
                                    // The waiting limit is for the start of the reply: once the
                                    // device has begun to answer, idle waits keep what came.
                                    if (_WaitingCounter > _WaitingMax && _responseByteCounter == 0)
                                    {
                                        if (_TimeOutCounter < TimeOUTMAX)
                                        {
                                            ResponseBufferunset();
                                            Response = new Byte[0];
                                            Logger_Reader.WriteEntry("Kommunikation WriteCommand", "ReceivedTimeOut2 Timeout++", DebugLevel.Debug, "");
                                            _TimeOutCounter++;
                                        }
                                        else
                                        {
                                            Status = DeviceStatus.ERROR;
                                            Logger_Reader.WriteEntry("ReadBytes", "TimeOut", DebugLevel.Debug, "");
                                        }
                                    }
                                }
                            }
                            // Copies the reply out, then clears the store and drops any bytes
                            // still arriving so they do not become the start of the next reply.
                            Byte[] retval = new Byte[0];
                            retval = GetResponseBuffer();
                            Response = retval;
                            this.ResponseBufferunset();
                            if ((_seriellPort != null) && (_seriellPort.IsOpen))
                                _seriellPort.DiscardInBuffer();
                            _Timer.Enabled = false;
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger_Reader.WriteError(exp, DebugLevel.None);
                        Status = DeviceStatus.ERROR;
                        // A failed exchange has no reply, and the next one starts at index zero.
                        Response = new Byte[0];
                        this.ResponseBufferunset();
                    }
                }
                finally
                {
                    ThreadPoolManager.ResumeWaitingThread(ThreadIdentifier);
                }

            }
            // The reply is logged and returned even when it is empty after an error.
            DebugLoggingByteArray(Response, "response");
            return Response;
        }
        protected Boolean ReadFromPort()
        {
            // Reads one byte per call and returns false only when nothing is waiting, which
            // WriteCommand counts as an idle poll.
            if (_seriellPort.BytesToRead > 0)
            {
                var portbuffer = new byte[1];
                _seriellPort.Read(portbuffer, 0, 1);
                if (portbuffer.Length != 0)
                {
                    _actualreadedByte = (Byte)portbuffer.GetValue(0);
                    HandleInputBuffer(_actualreadedByte);
                    // If handling this byte ended the reply, leftover input and output are
                    // discarded.
                    if (_stopreadingByte) { _seriellPort.DiscardInBuffer(); _seriellPort.DiscardOutBuffer(); }
                }
                return true;
            }
            else
            { return false;
            }
        }
        #endregion


        /// <summary>
        /// A serial reader reports no card events by itself; it is polled with its own commands.
        /// </summary>
        public override uint StatusChange()
        {
            return 0;
        }

        public bool AnalyzeCardType()
        {
            // No analysis is done here; the result is false on every call.
            return false;
        }
        /// <summary>
        /// Plain get and set over _ActualCardType; nothing in this class assigns it.
        /// </summary>
        public CardTypes ActualCartType
        {
            get
            {
                return _ActualCardType;
            }
            set
            {
                _ActualCardType = value;
            }
        }
    }
}
