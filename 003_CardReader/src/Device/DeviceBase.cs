using System;
using CardReader.Communication;
using CardReader.Helper;

namespace CardReader.Device
{
    /// <summary>
    /// Base of every reader: it owns the settings, the communication object for the chosen
    /// CommunicationTypes and the command helper that turns commands into frames and replies into
    /// ResponseData.
    /// </summary>
    public abstract class DeviceBase
    {
        /// <summary>
        /// A field, so callers can set DeviceInfo.DeviceStatus directly.
        /// </summary>
        public DeviceInformation DeviceInfo;

        protected DeviceSettings _settings;

        protected DeviceCommunicationBase _communication;

        protected CommandHelperBase _commandHelper;

        /// <summary>
        /// Parsed reply of the last command sent through WriteCommand.
        /// </summary>
        protected ResponseData _ResponseData;

        /// <summary>
        /// Raw reply of the last command, as the communication object returned it.
        /// </summary>
        protected byte[] _Response;

        protected DelegateVoidDeviceStatus _DeviceStatusDelegate;

        /// <summary>
        /// Device specific start, run by InitializeDevice once the communication exists.
        /// </summary>
        protected abstract void InitializeDeviceSpecs();

        /// <summary>
        /// Device specific end, run by DisposeDevice before the connection is closed.
        /// </summary>
        protected abstract void DisposeDeviceSpec();

        /// <summary>
        /// Checks or loads the keys the reader needs for the card layout; run after
        /// InitializeDeviceSpecs.
        /// </summary>
        protected abstract void KeyHandling();

        public void InitializeDevice()
        {
            InitializeDeviceSpecs();
            KeyHandling();
        }

        public void DisposeDevice()
        {
            DisposeDeviceSpec();
            if (_communication != null)
            {
                _communication.Disconnect();
            }
        }

        public void Set_DeviceStatusDelegate(DelegateVoidDeviceStatus statusDelegate)
        {
            _DeviceStatusDelegate = statusDelegate;
        }

        /// <summary>
        /// Sets the status and tells the host through the status delegate, if one is set.
        /// </summary>
        protected void SetDeviceStatus(DeviceStatus status)
        {
            DeviceInfo.DeviceStatus = status;
            if (_DeviceStatusDelegate != null)
            {
                _DeviceStatusDelegate(status);
            }
        }

        protected void InitializeDeviceValues(CommunicationTypes communicationType, DeviceSettings settings)
        {
            InitializeDeviceValues(communicationType, settings, new ThreadMemberInfo());
        }

        /// <summary>
        /// Creates the communication object for the type: the serial types get a
        /// SerielPortConnectionReader, WinSmartCard the PC/SC transport. Status changes the
        /// communication reports are passed on to SetDeviceStatus.
        /// </summary>
        protected void InitializeDeviceValues(CommunicationTypes communicationType, DeviceSettings settings, ThreadMemberInfo info)
        {
            _settings = settings;
            DeviceInfo.CommunicationType = communicationType;
            switch (communicationType)
            {
                case CommunicationTypes.SerielPort:
                case CommunicationTypes.SerialPortNew:
                    _communication = new SerielPortConnectionReader(settings, info);
                    break;
                case CommunicationTypes.WinSmartCard:
                    _communication = new WinSmartCard(settings);
                    break;
            }
            if (_communication != null)
            {
                _communication.SetStatusDelegate(new DelegateVoidDeviceStatus(SetDeviceStatus));
            }
        }

        protected ResponseData WriteCommand(Enum command, int state)
        {
            return WriteCommand(command, null, null, state);
        }

        protected ResponseData WriteCommand(Enum command, byte[] data, int state)
        {
            return WriteCommand(command, data, null, state);
        }

        protected ResponseData WriteCommand(Enum command, object[] commonObjects, int state)
        {
            return WriteCommand(command, null, commonObjects, state);
        }

        /// <summary>
        /// Builds the frame for the command with the command helper, sends it with the given
        /// TransmitionState_Command flags and parses the reply. The raw reply is kept in _Response
        /// and the parsed one in _ResponseData.
        /// </summary>
        protected ResponseData WriteCommand(Enum command, byte[] data, object[] commonObjects, int state)
        {
            byte[] frame = _commandHelper.GetCommand(command, commonObjects, data);
            _Response = _communication.WriteCommand(frame, state);
            _ResponseData = _commandHelper.GetResponseData(_Response);
            return _ResponseData;
        }
    }
}
