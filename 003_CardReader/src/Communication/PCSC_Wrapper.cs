using System;
using System.Runtime.InteropServices;

namespace CardReader.Communication
{
    /// <summary>
    /// The PC/SC calls WinSmartCard makes, bound to pcsc-lite (libpcsclite.so.1). There DWORD and
    /// LONG are the platform's (unsigned) long, 8 bytes on 64-bit Linux, and the handles are LONG,
    /// so every such parameter is passed pointer-sized (nint/nuint).
    /// </summary>
    public static class PCSC_Wrapper
    {
        private const string PcscLibrary = "libpcsclite.so.1";

        /// <summary>
        /// Longest ATR pcsc-lite keeps in a reader state (MAX_ATR_SIZE).
        /// </summary>
        private const int MaxAtrSize = 33;

        public const int SCARD_S_SUCCESS = 0;

        /// <summary>
        /// Reader state as WinSmartCard uses it; GetStatusChange copies it to and from the native
        /// SCARD_READERSTATE.
        /// </summary>
        public struct READERSTATE
        {
            public string sReaderName;
            public IntPtr pvUserData;
            public uint uiCurrentState;
            public uint uiEventState;
            public uint cbAtr;
            public byte[] rgbAtr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct SCARD_READERSTATE
        {
            public IntPtr szReader;
            public IntPtr pvUserData;
            public nuint dwCurrentState;
            public nuint dwEventState;
            public nuint cbAtr;
            public fixed byte rgbAtr[MaxAtrSize];
        }

        #region pcsc-lite
        [DllImport(PcscLibrary)]
        private static extern nint SCardEstablishContext(nuint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out nint phContext);

        [DllImport(PcscLibrary)]
        private static extern nint SCardReleaseContext(nint hContext);

        [DllImport(PcscLibrary, EntryPoint = "SCardListReaders")]
        private static extern nint NativeListReaders(nint hContext, byte[] mszGroups, byte[] mszReaders, ref nuint pcchReaders);

        [DllImport(PcscLibrary)]
        private static extern nint SCardGetStatusChange(nint hContext, nuint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, nuint cReaders);

        [DllImport(PcscLibrary, EntryPoint = "SCardConnect")]
        private static extern nint NativeConnect(nint hContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string szReader, nuint dwShareMode, nuint dwPreferredProtocols, out nint phCard, out nuint pdwActiveProtocol);

        [DllImport(PcscLibrary, EntryPoint = "SCardDisconnect")]
        private static extern nint NativeDisconnect(nint hCard, nuint dwDisposition);

        [DllImport(PcscLibrary)]
        private static extern nint SCardTransmit(nint hCard, IntPtr pioSendPci, byte[] pbSendBuffer, nuint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref nuint pcbRecvLength);

        [DllImport(PcscLibrary)]
        private static extern nint SCardControl(nint hCard, nuint dwControlCode, byte[] pbSendBuffer, nuint cbSendLength, byte[] pbRecvBuffer, nuint cbRecvLength, out nuint lpBytesReturned);

        [DllImport(PcscLibrary, EntryPoint = "SCardStatus")]
        private static extern nint NativeStatus(nint hCard, byte[] szReaderName, ref nuint pcchReaderLen, out nuint pdwState, out nuint pdwProtocol, byte[] pbAtr, ref nuint pcbAtrLen);

        [DllImport(PcscLibrary)]
        private static extern IntPtr pcsc_stringify_error(nint pcscError);
        #endregion

        /// <summary>
        /// pcsc-lite returns its codes as LONG; the low 32 bits are the SCARD_* code.
        /// </summary>
        private static uint Code(nint ret)
        {
            return unchecked((uint)ret);
        }

        public static int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref IntPtr phContext)
        {
            nint context;
            nint ret = SCardEstablishContext((nuint)dwScope, IntPtr.Zero, IntPtr.Zero, out context);
            phContext = context;
            return unchecked((int)Code(ret));
        }

        public static uint ReleaseContext(IntPtr hContext)
        {
            return Code(SCardReleaseContext(hContext));
        }

        /// <summary>
        /// With a null reader buffer only the needed length is returned in pcchReaders.
        /// </summary>
        public static uint ListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders)
        {
            nuint len = pcchReaders;
            uint ret = Code(NativeListReaders(hContext, mszGroups, mszReaders, ref len));
            pcchReaders = (uint)len;
            return ret;
        }

        public static uint SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders)
        {
            return ListReaders(hContext, mszGroups, mszReaders, ref pcchReaders);
        }

        /// <summary>
        /// Waits for a change against uiCurrentState (uint.MaxValue waits without limit) and
        /// returns the new state in uiEventState and the ATR. uiCurrentState is left as the caller
        /// set it.
        /// </summary>
        public static unsafe uint GetStatusChange(IntPtr hContext, uint dwTimeout, READERSTATE[] rgReaderStates, int cReaders)
        {
            SCARD_READERSTATE[] native = new SCARD_READERSTATE[cReaders];
            try
            {
                for (int i = 0; i < cReaders; i++)
                {
                    native[i].szReader = Marshal.StringToCoTaskMemUTF8(rgReaderStates[i].sReaderName);
                    native[i].pvUserData = rgReaderStates[i].pvUserData;
                    native[i].dwCurrentState = rgReaderStates[i].uiCurrentState;
                }
                uint ret = Code(SCardGetStatusChange(hContext, dwTimeout, native, (nuint)cReaders));
                for (int i = 0; i < cReaders; i++)
                {
                    rgReaderStates[i].uiEventState = (uint)native[i].dwEventState;
                    rgReaderStates[i].cbAtr = (uint)native[i].cbAtr;
                    rgReaderStates[i].rgbAtr = new byte[Math.Min((int)native[i].cbAtr, MaxAtrSize)];
                    for (int j = 0; j < rgReaderStates[i].rgbAtr.Length; j++)
                    {
                        rgReaderStates[i].rgbAtr[j] = native[i].rgbAtr[j];
                    }
                }
                return ret;
            }
            finally
            {
                for (int i = 0; i < cReaders; i++)
                {
                    Marshal.FreeCoTaskMem(native[i].szReader);
                }
            }
        }

        public static int SCardConnect(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, ref IntPtr phCard, ref int pdwActiveProtocol)
        {
            nint card;
            nuint protocol;
            nint ret = NativeConnect(hContext, szReader, (nuint)dwShareMode, (nuint)dwPreferredProtocols, out card, out protocol);
            if (Code(ret) == SCARD_S_SUCCESS)
            {
                phCard = card;
                pdwActiveProtocol = (int)protocol;
            }
            return unchecked((int)Code(ret));
        }

        public static uint SCardDisconnect(IntPtr hCard, int dwDisposition)
        {
            return Code(NativeDisconnect(hCard, (nuint)dwDisposition));
        }

        /// <summary>
        /// pioSendPci is one of the exported g_rgSCard*Pci structures (see GetProcAddress).
        /// </summary>
        public static uint Transmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, uint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength)
        {
            nuint len = pcbRecvLength;
            uint ret = Code(SCardTransmit(hCard, pioSendPci, pbSendBuffer, cbSendLength, pioRecvPci, pbRecvBuffer, ref len));
            pcbRecvLength = (uint)len;
            return ret;
        }

        /// <summary>
        /// A WinSCard control code SCARD_CTL_CODE(n) (0x310000 + 4n) is sent as pcsc-lite's
        /// SCARD_CTL_CODE(n) (0x42000000 + n); other codes are sent as given.
        /// </summary>
        public static int ReaderControl(IntPtr hCard, uint dwControlCode, byte[] pbSendBuffer, int cbSendLength, byte[] pbRecvBuffer, int cbRecvLength, ref int lpBytesReturned)
        {
            uint code = dwControlCode;
            if ((code & 0xFFFF0000) == 0x00310000)
            {
                code = 0x42000000 + ((code & 0xFFFF) >> 2);
            }
            nuint returned;
            nint ret = SCardControl(hCard, code, pbSendBuffer, (nuint)cbSendLength, pbRecvBuffer, (nuint)cbRecvLength, out returned);
            lpBytesReturned = (int)returned;
            return unchecked((int)Code(ret));
        }

        /// <summary>
        /// With null buffers only the name and ATR lengths are returned.
        /// </summary>
        public static int SCardStatus(IntPtr hCard, byte[] szReaderName, ref int pcchReaderLen, ref int pdwState, ref int pdwProtocol, byte[] pbAtr, ref int pcbAtrLen)
        {
            nuint nameLen = (nuint)pcchReaderLen;
            nuint atrLen = (nuint)pcbAtrLen;
            nuint state;
            nuint protocol;
            nint ret = NativeStatus(hCard, szReaderName, ref nameLen, out state, out protocol, pbAtr, ref atrLen);
            pcchReaderLen = (int)nameLen;
            pcbAtrLen = (int)atrLen;
            pdwState = (int)state;
            pdwProtocol = (int)protocol;
            return unchecked((int)Code(ret));
        }

        /// <summary>
        /// Loads the PC/SC library; a name that does not load here (such as "Winscard.dll") loads
        /// pcsc-lite instead.
        /// </summary>
        public static IntPtr LoadLibrary(string lpFileName)
        {
            IntPtr handle;
            if (!NativeLibrary.TryLoad(lpFileName, out handle))
            {
                NativeLibrary.TryLoad(PcscLibrary, out handle);
            }
            return handle;
        }

        /// <summary>
        /// Address of an exported symbol; for the g_rgSCard*Pci data exports this is the address
        /// of the SCARD_IO_REQUEST itself.
        /// </summary>
        public static IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
        {
            IntPtr address;
            if (hModule == IntPtr.Zero || !NativeLibrary.TryGetExport(hModule, lpProcName, out address))
            {
                return IntPtr.Zero;
            }
            return address;
        }

        public static bool FreeLibrary(IntPtr hModule)
        {
            if (hModule == IntPtr.Zero)
            {
                return false;
            }
            NativeLibrary.Free(hModule);
            return true;
        }

        public static string GetScardErrMsg(long code)
        {
            try
            {
                return " " + Marshal.PtrToStringUTF8(pcsc_stringify_error((nint)unchecked((uint)code))) + " ";
            }
            catch (Exception)
            {
                return " 0x" + unchecked((uint)code).ToString("X8") + " ";
            }
        }
    }
}
