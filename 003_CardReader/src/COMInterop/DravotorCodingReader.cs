using CardReader.Interfaces.Net;
using System;
using System.Runtime.InteropServices;
using CardReader.Interfaces.Net.Communication_Classes;

namespace CardReader.COMInterop
{
    /// <summary>
    /// AutoDual exposes the members to COM in declaration order and the GUID is the registered
    /// class ID; reordering members or changing the GUID breaks existing clients.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("320914C2-CF97-453C-A6E2-C6B9BE41AEF3")]
    public class DravotorCodingReader
    {
        DravotorCardCreator_Net _reader;


        #region "Interafce"

        /// <summary>
        /// Init reader.
        /// </summary>
        /// <param name="iComPort">Comport for reader.</param>
        public int InitReader(int HardwwareID, int iComPort)
        {
            // Every member here returns a fixed value regardless of its arguments: 0, or false for
            // SetFieldData.
            return 0;
        }

        /// <summary>
        /// Setzt den Kartentyp.
        /// </summary>
        public int SetCardType(int nCardStructure, bool Create)
        {
            return 0;
        }

        /// <summary>
        /// Informationen zu Karten holen.
        /// </summary>
        public int GetCardDataFieldInfo(int index, ref CardDataFieldInfo info)
        {
            return 0;
        }

        /// <summary>
        /// Wert zu STring
        /// </summary>
        public int GetCardDataFieldData(int id, ref string val)
        {
            return 0;
        }

        /// <summary>
        /// Setzt zu code
        /// </summary>
        public bool SetFieldData(int id, string val)
        {
            return false;
        }

        /// <summary>
        /// Schreibt daten.
        /// </summary>
        public int WriteCommit()
        {
            return 0;
        }

        #endregion
    }
}
