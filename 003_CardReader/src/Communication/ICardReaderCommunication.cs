/*
 * Shared communication types: a response record split into command byte, data, CRC and state
 * fields; bit-flag state constants; the result enum; callback delegates; device commands; and an
 * internal interface for detecting the current card type.
 */
using System;

using CardReader.Device;
using CardReader.Logging;
using CardReader.Card;

namespace CardReader.Communication
{
    public struct ResponseData
    {
        public byte Commandbyte;
        /// <summary>
        /// Typed as System.Enum, so any enum value fits and callers must cast it back to the
        /// concrete type.
        /// </summary>
        public Enum ErrorCode;


        public byte CLA;
        public byte[] Data;
        public byte[] CRC;
        public byte Data_Length;
        public ResponseStates CommandState;

        public uint ResponseState;
        public uint DeviceState;

    }

    /// <summary>
    /// Each value is a single bit from 1 to 64, so several states can be OR-ed into one uint; for
    /// example Error|TimeOut gives 18.
    /// </summary>
    public struct CommunicationStates
    {
        public const uint None = 0;
        public const uint StateChanged = 1;
        public const uint Error = 2;
        public const uint notAvailable = 4;
        public const uint ManualAbbort = 8;
        public const uint TimeOut = 16;
        public const uint NoCommand = 32;
        public const uint NoReponse = 64;
    }

    /// <summary>
    /// Status der ValueOperation
    /// </summary>
    public enum ResponseStates
    {
        NONE = 0,
        OK = 1,
        ERROR = 2
    }

    public delegate void DelegateVoidByteArray(Byte[] response);
    public delegate void DelegateVoidDeviceStatus(DeviceStatus status);
    public delegate void DelegateAnalyzeDataReceiving(Byte actualReadedByte, Int32 bytecounter);

    public enum DeviceCommands
    {
        None = 0,
        /// <summary>
        /// Returns sign on and prem ok
        /// </summary>
        GetState = 1,

        Reset = 2
    }



    internal interface ICardReaderCommunication
    {
        CardTypes ActualCartType { get; set; }

        bool AnalyzeCardType();
    }


}
