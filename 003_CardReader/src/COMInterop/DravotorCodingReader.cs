using CardReader.CardContent;
using CardReader.Interfaces.Net;
using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Reader types in the order ElroRo_Net.InitReader knows them; HardwwareID picks one.
        /// </summary>
        static readonly string[] ReaderTypes = new[] { "LegicSM4200", "LegicSM4500", "ACS", "ACS_Writer" };

        /// <summary>
        /// Set by SetCardType: WriteCommit codes a new card, otherwise it writes the changed values.
        /// </summary>
        bool _create;

        #region "Interafce"

        /// <summary>
        /// Init reader.
        /// </summary>
        /// <param name="iComPort">Comport for reader.</param>
        /// <returns>The reader's DeviceStatus (0 = OK), -1 for an unknown hardware ID.</returns>
        public int InitReader(int HardwwareID, int iComPort)
        {
            if (HardwwareID < 0 || HardwwareID >= ReaderTypes.Length)
                return -1;
            _reader = new DravotorCardCreator_Net();
            // The serial port is named as OutPutDevice_Base names its port: "COM" and the number.
            _reader.InitReader(ReaderTypes[HardwwareID], "COM" + iComPort, false);
            return (int)_reader.DeviceStatus;
        }

        /// <summary>
        /// Setzt den Kartentyp.
        /// </summary>
        /// <returns>0 when the reader has a card structure, 1 otherwise.</returns>
        public int SetCardType(int nCardStructure, bool Create)
        {
            _reader.Set_MemoryType(nCardStructure);
            _create = Create;
            CardMemoryBase memory = _reader.GetCardDefinition();
            if (memory == null)
                return 1;
            // A new card starts from the layout's default values.
            if (Create)
                memory.SetDefaultValuesToWrite();
            return 0;
        }

        /// <summary>
        /// Informationen zu Karten holen.
        /// </summary>
        /// <returns>0, or -1 when the card structure has no input field at this index.</returns>
        public int GetCardDataFieldInfo(int index, ref CardDataFieldInfo info)
        {
            CardMemoryValueBase field = GetInputField(index);
            if (field == null)
                return -1;
            info.nID = index;
            info.szName = field.ValueName;
            info.nFieldType = CardMemoryBase.ValueTypes.GetTypes().IndexOf(field.Type);
            info.nLength = field.ValueLength;
            return 0;
        }

        /// <summary>
        /// Wert zu STring
        /// </summary>
        /// <returns>0, or -1 when the card structure has no input field with this ID.</returns>
        public int GetCardDataFieldData(int id, ref string val)
        {
            CardMemoryValueBase field = GetInputField(id);
            if (field == null)
                return -1;
            CardMemoryBase memory = _reader.GetCardDefinition();
            val = memory.GetValue(field.ValueName, memory.GetValueIndex(field.ValueName));
            return 0;
        }

        /// <summary>
        /// Setzt zu code
        /// </summary>
        public bool SetFieldData(int id, string val)
        {
            CardMemoryValueBase field = GetInputField(id);
            if (field == null)
                return false;
            Dictionary<int, Dictionary<string, string>> input = new Dictionary<int, Dictionary<string, string>>();
            input.Add(id, new Dictionary<string, string> { { field.ValueName, val } });
            _reader.SetInputetValues(input);
            return true;
        }

        /// <summary>
        /// Schreibt daten.
        /// </summary>
        /// <returns>0, or the write error code of the reader.</returns>
        public int WriteCommit()
        {
            if (!_create)
                return _reader.WriteAction();
            _reader.Add_DefinitionToCard(PartAdded);
            return 0;
        }

        #endregion

        /// <summary>
        /// Every part of the definition is accepted, as DravotorReader.InitCard does.
        /// </summary>
        bool PartAdded(int ErrorCode)
        {
            return true;
        }

        /// <summary>
        /// The input fields of the card structure, counted in order across its input groups.
        /// </summary>
        CardMemoryValueBase GetInputField(int index)
        {
            Dictionary<int, Dictionary<string, CardMemoryValueBase>> inputs = _reader.GetInputNeeded();
            if (inputs == null || index < 0)
                return null;
            return inputs.Values.SelectMany(group => group.Values).ElementAtOrDefault(index);
        }
    }
}
