// Stands in for pcsc-sharp's PCSC.Iso7816.IsoReader: a connection to the card in the virtual reader.
using System;
using PCSC.Exceptions;

namespace PCSC.Iso7816
{
    public class IsoReader : IDisposable
    {
        private SCardContext Context;

        private bool ReleaseContextOnDispose;

        private bool Connected;

        public string ReaderName { get; private set; }

        /// <summary>
        /// Connects at once, as the real reader does: an unknown reader or an empty slot throws.
        /// </summary>
        public IsoReader(SCardContext context, string readername, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            context.CheckValid();
            if (!VirtualReader.Exists(readername))
            {
                throw new PCSCException($"Unknown reader: {readername}");
            }
            if (!VirtualReader.CardPresent)
            {
                throw new PCSCException($"No smart card inserted in {readername}.");
            }
            Context = context;
            ReaderName = readername;
            ReleaseContextOnDispose = releaseContextOnDispose;
            Connected = true;
        }

        /// <summary>
        /// The card file of this reader, while the connection stands and the card is in.
        /// </summary>
        internal string CardFile
        {
            get
            {
                if (!Connected)
                {
                    throw new PCSCException("Reader was disposed.");
                }
                if (!VirtualReader.CardPresent)
                {
                    throw new PCSCException($"The smart card has been removed from {ReaderName}.");
                }
                return VirtualReader.CardFile;
            }
        }

        public void Dispose()
        {
            Connected = false;
            if (ReleaseContextOnDispose)
            {
                Context.Dispose();
            }
        }
    }
}
