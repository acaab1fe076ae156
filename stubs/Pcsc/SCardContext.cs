// Stands in for pcsc-sharp's SCardContext and the types that its calls take and give back
// (SCardScope, SCardShareMode, SCardProtocol, SCRState, SCardReaderState), over the virtual reader.
using System;
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope
    {
        System = 2
    }

    public enum SCardShareMode
    {
        Shared = 2
    }

    [Flags]
    public enum SCardProtocol
    {
        Any = 3
    }

    [Flags]
    public enum SCRState
    {
        Empty = 0x0010,
        Present = 0x0020
    }

    public class SCardReaderState
    {
        public SCRState EventState { get; internal set; }
    }

    public class SCardContext : IDisposable
    {
        private bool Established;

        private SCardScope Scope = SCardScope.System;

        internal bool IsValid
        {
            get { return Established; }
        }

        public void Establish(SCardScope scope)
        {
            Scope = scope;
            Established = true;
        }

        public void ReEstablish()
        {
            Established = false;
            Establish(Scope);
        }

        public void Release()
        {
            CheckValid();
            Established = false;
        }

        /// <summary>
        /// Cancels a blocking status wait; the virtual reader never blocks, so there is nothing to end.
        /// </summary>
        public void Cancel()
        {
            CheckValid();
        }

        public string[] GetReaders()
        {
            CheckValid();
            return VirtualReader.Name.Length == 0 ? new string[0] : new string[] { VirtualReader.Name };
        }

        public SCardReaderState GetReaderStatus(string readername)
        {
            CheckValid();
            if (!VirtualReader.Exists(readername))
            {
                throw new PCSCException($"Unknown reader: {readername}");
            }
            SCardReaderState state = new SCardReaderState();
            state.EventState = VirtualReader.CardPresent ? SCRState.Present : SCRState.Empty;
            return state;
        }

        public void Dispose()
        {
            Established = false;
        }

        internal void CheckValid()
        {
            if (!Established)
            {
                throw new PCSCException("Context was not established.");
            }
        }
    }
}
