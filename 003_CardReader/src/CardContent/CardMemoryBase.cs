/*
 * Keeps a card's raw memory as a working byte buffer plus a snapshot of what was read, and maps
 * named values onto that buffer by segment index, start offset and length. Reads copy bytes out of
 * the working buffer and decode them according to the value's type string. Writes encode text or
 * integers, copy the bytes back into the buffer and pass the changed value to the subclass's write
 * queue through AddWritingValue. CRC checking walks the definitions the subclass returns from
 * GetNextCrc, recomputes each one from the buffer and collects mismatches in CRC_ErrorString. The
 * buffer and ContainingElements must be set before values or CRCs are read, and the protected CRC
 * variant also needs the UID array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardReader.Application;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Control;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Files;
using CardReader.Logging;
using System.IO;
using CardReader.Settings;
using CardReader.Helper;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting;

namespace CardReader.CardContent
{
    public abstract class CardMemoryBase
    {
        public BinaryPCCKeys.ErweiterteUIDS UIDSettings;
        #region Protected Properties

        /// <summary>
        /// Snapshot of the memory as read from the card. ResetData copies it back over the working
        /// buffer to drop unsaved edits.
        /// </summary>
        protected byte[] _EntireDataReaded;

        /// <summary>
        /// UID bytes given by SetProtectedAr. They are extra input for the c_crc16_cp checksum and
        /// part of dump file names, and dumps are skipped while this is null.
        /// </summary>
        protected byte[] _uidArray;

        /// <summary>
        /// Working copy of card memory that the getters read and the setters write.
        /// StartPositionInData of every value definition is an offset into this array.
        /// </summary>
        protected byte[] _EntireData;
        public CardReader.Device.CardReaderCardTypes CardType;
        protected Decimal? _negativeBalance;

        /// <summary>
        /// Read from the global reader settings on each access, so a change there takes effect
        /// without re-creating the card object.
        /// </summary>
        protected CardReader.Settings.MemoryHandling _memoryHandling
        {
            get
            {
                return CardReader.Application.Application_Values_CardReader.ReaderSetting.MemoryHandling;
            }
        }

        /// <summary>
        /// Maps segment index to value name to value definition. The same name can appear in
        /// several segments, and name-only lookups use the first segment that contains it.
        /// </summary>
        public Dictionary<int, Dictionary<string, CardMemoryValueBase>> ContainingElements;
        protected Dictionary<int, Dictionary<string, CardMemoryValueBase>> _OrigElements;
        public Dictionary<int, Dictionary<string, CardMemoryCrcBase>> ContainingElementCrCs;
        protected int _actualIndex;
        protected ILogger _logger => Logger_Reader.Logger;
        protected CRC_Calculator _CrcCalculator;
        public bool SearchForRead;
        protected SegmentCreator _definitionFileHandler;
        public String CRC_ErrorString;

        public abstract bool ReReadMemory();

        public byte[] EntireData
        {
            get
            {
                return _EntireData;
            }
            set
            {
                _EntireData = value;
            }
        }

        public byte[] EntireDataReaded
        {
            get
            {
                return _EntireDataReaded;
            }
            set
            {
                _EntireDataReaded = value;
            }
        }

        /// <summary>
        /// Copies _EntireData.Length bytes from the snapshot, so the snapshot must be at least as
        /// long as the working buffer. Does nothing while either buffer is null.
        /// </summary>
        public virtual void ResetData()
        {
            if (_EntireData == null || _EntireDataReaded == null)
            {
                return;
            }
            Array.Copy(_EntireDataReaded, 0, _EntireData, 0, _EntireData.Length);
        }
        #region _WritingValues

        /// <summary>
        /// Values queued for writing, grouped by segment index. The subclass's AddWritingValue
        /// fills it, and ResetWritingValues replaces it with an empty dictionary.
        /// </summary>
        protected Dictionary<int, List<CardMemoryValueBase>> _WritingValues;


        protected abstract void AddWritingValue(CardMemoryValueBase valuetoadd, int index);

        #region WritingProperties

        public Dictionary<int, List<CardMemoryValueBase>> WritingValues
        {
            get
            {
                return _WritingValues;
            }
            set
            {
                _WritingValues = value;
            }
        }

        /// <summary>
        /// Cleared to null together with the write queue in ResetWritingValues.
        /// </summary>
        public Int32? _writingindex;


        #endregion
        #endregion

        #region _CardCRCs


        protected Dictionary<int, List<CardMemoryCrcBase>> _actualCardCRCs;
        /// <summary>
        /// CRC definitions that RepairCRCs iterates and that OrigCardCRCs exposes as a copy.
        /// </summary>
        protected Dictionary<int, List<CardMemoryCrcBase>> _origCardCRCs;
        /// <summary>
        /// CRC results from a card response. CrcErrorOccured reads their CRC_Ok flags and then
        /// replaces this with an empty dictionary.
        /// </summary>
        protected Dictionary<int, List<CardMemoryCrcBase>> _responseCardCRCs;


        public abstract void ForceCRCS();
        #region CRCProperties

        public Dictionary<int, List<CardMemoryCrcBase>> OrigCardCRCs
        {
            get
            {
                //copy to pevent errors of insert and remove;

                Dictionary<int, List<CardMemoryCrcBase>> copyDict = new Dictionary<int, List<CardMemoryCrcBase>>();
                // Builds a new dictionary with new lists, but the CRC objects inside are the same
                // instances, so changing one of them still affects the originals.
                foreach (KeyValuePair<int, List<CardMemoryCrcBase>> Crc in _origCardCRCs)
                {
                    var CopyList = new List<CardMemoryCrcBase>();
                    CopyList.AddRange(Crc.Value);
                    copyDict.Add((Crc.Key), CopyList);
                }
                return copyDict;
            }
        }
        #endregion
        #endregion

        #region _ValuesForInput

        protected Dictionary<int, Dictionary<string, CardMemoryValueBase>> _ValuesForInput;
        #endregion

        #endregion

        #region Methods

        public virtual void PrepareRepairDataForCard()
        {
            
        }

        /// <summary>
        /// Compares two named values byte for byte, each taken from the first segment that holds
        /// its name. A missing name gives a null array and therefore false.
        /// </summary>
        protected bool CompareValues(string Valuename1, string Valuename2)
        {
            byte[] Val1 = GetMemoryValueArray(Valuename1);
            byte[] Val2 = GetMemoryValueArray(Valuename2);
            return CompareArrays(Val1, Val2);
        }

        protected bool CompareArrays(byte[] Array1, byte[] Array2)
        {
            // Null on either side counts as unequal, even when both are null.
            if (Array1 == null || Array2 == null)
            {
                return false;
            }
            if (Array1.Length != Array2.Length)
                return false;
            for (int i = 0; i < Array1.Length; i++)
            {
                if (Array1[i] != Array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        protected string GetResourceFilename(string Filename)
        {
            // With RessourceReadFile set, the name gets ".bak" appended.
            if (_memoryHandling.RessourceReadFile)
            {
                return Filename + ".bak";
            }
            else
            {
                return Filename;
            }
        }

        #endregion




        public Dictionary<int, Dictionary<string, CardMemoryValueBase>> ValuesForInput
        {
            get
            {
                return _ValuesForInput;

            }
            set
            {
                _ValuesForInput = value;
            }
        }

        /// <summary>
        /// Flag to indicate if a card is new
        /// </summary>
        protected bool _NewCard;

        /// <summary>
        /// CompareTo method to compare byte ranges and check overlaps and so on
        /// </summary>
        protected System.Comparison<CardMemoryValueBase> _Comparer = null;

        /// <summary>
        /// Entspricht dem Value_Wert 3798
        /// bedeutet keine Veränderungen der Zählerstände und Chipstatus
        /// </summary>
        protected bool _NoResetValues = false;

        /// <summary>
        /// Werklauf
        /// </summary>
        public bool ConverID;

        #region Mehrpersonen




        /// <summary>
        /// Name of the value that holds the card ID. While it is empty, GetMemoryID returns the
        /// empty string and LogValues decodes every value with GetValue.
        /// </summary>
        protected String CardIDName = string.Empty;


        #endregion

        /// <summary>
        /// Holds the text passed to SetValue(string). Nothing else in this class reads it.
        /// </summary>
        protected string _SetValueString = string.Empty;

        public CardMemoryBase()
        {
        }

        /// <summary>
        /// Besides storing the UID for the protected CRC and dump naming, this clears
        /// _negativeBalance.
        /// </summary>
        public virtual void SetProtectedAr(byte[] protar)
        {
            _uidArray = protar;
            _negativeBalance = null;
        }

        /// <summary>
        /// Renders the working buffer as uppercase two-digit hex bytes, each followed by a space,
        /// so the text ends with a space.
        /// </summary>
        public override string ToString()
        {
            String value = string.Empty;
            foreach (byte b in _EntireData)
            {
                value += b.ToString("X2") + " ";
            }
            return value;
        }

        /// <summary>
        /// With an ID name configured, the ID value is decoded with GetValue from its first
        /// segment. The text is then passed to CardReaderFun.ConvertUID with "1" when ConverID is
        /// set and "0" otherwise.
        /// </summary>
        public String GetMemoryID()
        {
            if (CardIDName == string.Empty)
            {
                return CardIDName;
            }
            else
            {
                return CardReaderFun.ConvertUID(GetValue(CardIDName, GetValueIndex(CardIDName)), ConverID == true ? "1" : "0");
            }


        }


        /// <summary>
        /// Formats the working buffer eight bytes per line, each line prefixed with the offset of
        /// its first byte. For example, 16 bytes give "startp:0" followed by bytes 0 to 7, then
        /// "startp:8" followed by bytes 8 to 15. CardID is not used, and the result is empty while
        /// no UID is set.
        /// </summary>
        public String GetPKDCOntent(String CardID)
        {
            String value = "Type:" + this.GetType().Name + Environment.NewLine;

            value += "startp:" + (0).ToString();
            //
            for (int i = 0; i < _EntireData.Length; i++)
            {
                if (i % 8 == 0 && i != 0)
                {
                    value += Environment.NewLine + "startp:" + i.ToString();
                }
                value += " " + _EntireData[i].ToString("X2");
            }

            
            if (_uidArray == null)
            {
                return "";
            }

            return value;
        }

        /// <summary>
        /// Writes a dump only when CardID is non-empty, CreateDump is on and a UID is set. The name
        /// joins the path from pkdmp and CardID, the UID hex and a timestamp to the second. An
        /// existing file with that name is left untouched.
        /// </summary>
        protected void LogCardDump(String CardID)
        {
            if (CardID == string.Empty)
            {
                return;
            }

            if (_memoryHandling.CreateDump)
            {

                String tolog = GetPKDCOntent(CardID);

                if (_uidArray == null)
                {
                    return;
                }

                String dumpFileName = Path.Combine("pkdmp", CardID);

                // Creates the folder built from pkdmp and CardID, relative to the working
                // directory, if it does not exist yet.
                if (!Directory.Exists(dumpFileName))
                {
                    Directory.CreateDirectory(dumpFileName);
                }

                dumpFileName = dumpFileName +  MemoryValueConverter.GetHexString(_uidArray) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pkd";


                if (!File.Exists(dumpFileName))
                {
                    File.WriteAllText(dumpFileName, tolog);
                }
            }
        }
        /// <summary>
        /// use for logging
        /// </summary>
        /// <returns></returns>
        public String LogByteValues()
        {
            String retvalue = string.Empty;
            int count = 0;


            // Lists raw hex bytes per segment under an "S_Nr:" header and inserts a line break
            // before every seventh value of a group, so nine values give seven on one line and two
            // on the next. Bytes come from the first segment that holds each name, which is not
            // necessarily the group being listed.
            foreach (var valueGroup in ContainingElements)
            {
                // A previous group that printed values ends its last line before the next header,
                // and the per-line count restarts.
                if (count != 0)
                {
                    retvalue += Environment.NewLine;
                    count = 0;
                }

                retvalue += "S_Nr:" + valueGroup.Key.ToString() + Environment.NewLine;

                foreach (var value in valueGroup.Value)
                {
                    var vallist = new StringBuilder();

                    byte[] array = GetMemoryValueArray(value.Value.ValueName);

                    foreach (byte b in array)
                    {
                        vallist.Append(b.ToString("X2"));
                    }

                    retvalue += ((count % 7 == 0 && count != 0) ? Environment.NewLine : "") + value.Value.ValueName + "=" + vallist.ToString() + "|";
                    count++;
                }


            }

            return retvalue;
        }

        /// <summary>
        /// use for logging
        /// </summary>
        /// <returns></returns>
        public String LogValues()
        {
            // Same layout as LogByteValues, but each value is decoded with GetValue for the
            // segment being listed, and the card ID value is shown through GetMemoryID.
            String retvalue = string.Empty;
            int count = 0;


            foreach (var valueGroup in ContainingElements)
            {
                if (count != 0)
                {
                    retvalue += Environment.NewLine;
                    count = 0;
                }

                retvalue += "S_Nr:" + valueGroup.Key.ToString() + Environment.NewLine;

                foreach (var value in valueGroup.Value)
                {
                    string valstr = string.Empty;
                    if (CardIDName == string.Empty || CardIDName != value.Value.ValueName)
                    {
                        valstr = GetValue(value.Value.ValueName, valueGroup.Key);
                    }
                    else
                    {
                        valstr = GetMemoryID();
                    }

                    retvalue += ((count % 7 == 0 && count != 0) ? Environment.NewLine : "") + value.Value.ValueName + "=" + valstr + "|";
                    count++;
                }


            }

            return retvalue;
        }


        /// <summary>
        /// Returns the key of the first segment, in dictionary enumeration order, whose group
        /// contains Name. A missing name or a null ContainingElements gives 0, so later lookups use
        /// segment 0 and find nothing unless that segment holds the name.
        /// </summary>
        public int GetValueIndex(string Name)
        {
            //Name Nicht enthalten
            if (ContainingElements != null)
            {


                foreach (var valueGroup in ContainingElements)
                {
                    if (valueGroup.Value.ContainsKey(Name))
                    {
                        return valueGroup.Key;
                    }
                }
            }


            return 0;
        }


        /// <summary>
        /// Copies ValueLength bytes starting at StartPositionInData out of the working buffer, so
        /// the caller can change the result freely. Returns null when the segment or name is
        /// unknown.
        /// </summary>
        public virtual byte[] GetMemoryValueArray(string Name, int index)
        {

            CardMemoryValueBase value = GetMemoryValue(Name, index);

            if (value == null)
                return null;

            byte[] copyedArray = new byte[value.ValueLength];

            Array.Copy(_EntireData, value.StartPositionInData, copyedArray, 0, copyedArray.Length);

            return copyedArray;

        }

        /// <summary>
        /// Returns null when either the segment index or the name within that segment is missing.
        /// ContainingElements itself must be set.
        /// </summary>
        protected CardMemoryValueBase GetMemoryValue(string Name, int index)
        {
            if (!ContainingElements.ContainsKey(index))
            {

                return null;
            }
            var vGroup = ContainingElements[index];
            if (!vGroup.ContainsKey(Name))
            {
                return null;
            }
            var value = vGroup[Name];

            return value;
        }

        public virtual byte[] GetMemoryValueArray(String Name)
        {
            return GetMemoryValueArray(Name, GetValueIndex(Name));
        }

        /// <summary>
        /// Re-applies every original CRC definition by name through SetCRC_InData, whose body is
        /// empty in this class, so any effect comes from an override. Skipped while _origCardCRCs
        /// is null.
        /// </summary>
        public void RepairCRCs()
        {
            if (_origCardCRCs != null)
            {
                foreach (KeyValuePair<int, List<CardMemoryCrcBase>> crcGroup in _origCardCRCs)
                {
                    foreach (CardMemoryCrcBase crc in crcGroup.Value)
                    {
                        SetCRC_InData(crc.ValueName, true);
                    }
                }
            }
        }

        #region MemoryGetHelper

        #region GeneralGetters
        protected CardMemoryValueBase GetMemoryValue(string Name)
        {
            return GetMemoryValue(Name, GetValueIndex(Name));
        }
        #endregion

        #region GeneralSett

        /// <summary>
        /// Replaces the definition stored under Name and copies its Values into the working buffer
        /// at StartPositionInData. An unknown index or name leaves both the map and the buffer
        /// unchanged.
        /// </summary>
        protected void SetMemoryValue(string Name, CardMemoryValueBase toset, int index)
        {
            if (!ContainingElements.ContainsKey(index))
            {

                return;
            }
            var vGroup = ContainingElements[index];

            if (!vGroup.ContainsKey(Name))
            {
                return;
            }
            ContainingElements[index][Name] = toset;
            Array.Copy(toset.Values, 0, _EntireData, toset.StartPositionInData, toset.Values.Length);
        }

        protected void SetMemoryValue(String Name, CardMemoryValueBase toset)
        {
            SetMemoryValue(Name, toset, GetValueIndex(Name));
        }
        #endregion


        #endregion


        /// <summary>
        /// Targets the first segment that holds Name.
        /// </summary>
        public virtual void SetValue(int ValueToSet, String Name, bool AutomaticAddToWrite)
        {
            SetValue(ValueToSet, GetValueIndex(Name), Name, AutomaticAddToWrite);
        }

        /// <summary>
        /// Encodes the integer into bytes with MemoryValueConverter.GetByteArr, zero-filled on the
        /// left to ValueLength, and writes them only if they differ from the integer currently
        /// decoded from the buffer.
        /// </summary>
        public virtual void SetValue(int ValueToSet, int index, String Name, bool AutomaticAddToWrite)
        {

            CardMemoryValueBase currentVal = GetMemoryValue(Name, index);

            if (currentVal == null)
            {
                return;
            }

            byte[] newBytes = MemoryValueConverter.GetByteArr(ValueToSet, currentVal.ValueLength);

            currentVal.Values = newBytes;

            // The previous value is read from the segment given by index, which may not be the
            // first segment holding that name.
            int previousValue = MemoryValueConverter.GetInt(GetMemoryValueArray(Name, index));

            // The buffer has not been changed yet, so this compares the old value with the new
            // one. An equal value is neither written nor queued, although currentVal.Values
            // already holds the new bytes.
            if (previousValue == ValueToSet)
            {
                return;
            }

            SetMemoryValue(Name, currentVal, index);

            // With AutomaticAddToWrite false, the buffer changes but nothing is added to the write
            // queue.
            if (AutomaticAddToWrite)
            {
                AddWritingValue(currentVal, index);
            }
        }

        public abstract void SetValue(String name, String Value);

        public virtual void SetValue(string ValuesToSet)
        {
            _SetValueString = ValuesToSet;
        }

        /// <summary>
        /// Copies every definition's stored Values into the working buffer at its offset, skipping
        /// definitions whose Values is null. It then calls the card-type hook.
        /// </summary>
        public void SetDefaultValuesToWrite()
        {
            if (ContainingElements != null)
            {

                foreach (var Valgroup in ContainingElements)
                {
                    foreach (var val in Valgroup.Value)
                    {
                        //- Error Handling Arguements cannot be of a "null" value
                        //Problem: The actual Cards value is oversized then the options if uid=BER4 there are 4 Bytes available if UID=ER4 there are only 2 Bytes available
                        if (val.Value.Values != null)
                            Array.Copy(val.Value.Values, 0, _EntireData, val.Value.StartPositionInData, val.Value.Values.Length);
                    }
                }
            }
            SetDefaultValuesToWriteCardTypeSpez();
        }

        protected virtual void SetDefaultValuesToWriteCardTypeSpez()
        {
        }


        public virtual void OrderAndOptimizeWritingValues()
        {
        }

        protected virtual int GetValuePriority(string Valuename)
        {
            return 0;
        }

        /// <summary>
        /// While _NoResetValues is set, both the queue and the write index are kept.
        /// </summary>
        public virtual void ResetWritingValues()
        {
            if (!_NoResetValues)
            {
                _writingindex = null;
                _WritingValues = new Dictionary<int, List<CardMemoryValueBase>>();

            }

        }

        #region CrcCheck

        public abstract void SetCrcs(CardMemoryCrcBase crc);

        /// <summary>
        /// Returns true when the subclass reports no CRCs. Otherwise each definition from
        /// GetNextCrc is recomputed and compared, and the outcome is taken from CRC_ErrorString
        /// rather than from the individual return values. GetNextCrc has to return null at some
        /// point for the loop to end.
        /// </summary>
        public virtual bool CheckCrcs()
        {

            //Reset CRC Checkstring default
            CRC_ErrorString = String.Empty;
            if (!IsCrcAvailable())
            {
                return true;
            }
            else
            {


                CardMemoryCrcBase curCrc = null;

                while ((curCrc = GetNextCrc()) != null)
                {
                    //calc Crc Value
                    switch (curCrc.Type)
                    {
                        // Only the three c_crc types are checked here. Other types, such as crc16,
                        // are passed over.
                        case CardMemoryBase.ValueTypes.CRC_C_CRC8:

                            CalculateC_CRC8(curCrc);
                            break;
                        case CardMemoryBase.ValueTypes.CRC_C_CRC16:

                            CalculateC_CRC16(curCrc);
                            break;
                        case CardMemoryBase.ValueTypes.CRC_C_CRC16_CP:

                            CalculateC_CRC16_CP(curCrc);
                            break;
                    }
                }

                // Each failed CRC appends "name NOK |", so any text here means at least one
                // mismatch.
                if(CRC_ErrorString != ""){
                    return false;

                }

                return true;
            }
        }

        /// <summary>
        /// Compares the first two bytes stored on the card with the recomputed CRC, and a mismatch
        /// appends the name to CRC_ErrorString. Without a calculator it returns false and records
        /// nothing.
        /// </summary>
        protected bool CalculateC_CRC16(CardMemoryCrcBase defin)
        {
            if (_CrcCalculator == null)
            {
                return false;
            }
            byte[] calcCrc = new byte[2];

            byte[] curCrcData = GetCrcFromData(defin);
            byte[] crcData = GetCalculatetCRC(defin);

            bool returnvalue = (curCrcData[0] == crcData[0] && curCrcData[1] == crcData[1]);

            if (!returnvalue)
            {
                CRC_ErrorString += defin.ValueName + " NOK |";
            }
            return returnvalue;
        }

        /// <summary>
        /// Same comparison as CalculateC_CRC16, but the recomputed value also takes the UID in
        /// through GetProtectedCRC.
        /// </summary>
        protected bool CalculateC_CRC16_CP(CardMemoryCrcBase defin)
        {
            if (_CrcCalculator == null)
            {
                return false;
            }
            byte[] calcCrc = new byte[2];

            byte[] curCrcData = GetCrcFromData(defin);
            byte[] crcData = GetCalculatetCRC(defin);

            bool returnvalue = (curCrcData[0] == crcData[0] && curCrcData[1] == crcData[1]);

            if (!returnvalue)
            {
                CRC_ErrorString += defin.ValueName + " NOK |";
            }
            return returnvalue;
        }

        /// <summary>
        /// Achtung! Nullwerte in Crc Berechnung werden nicht mit eingerechnet also nicht mit ausgewertet
        /// </summary>
        /// <param name="defin"></param>
        /// <returns></returns>
        protected bool CalculateC_CRC8(CardMemoryCrcBase defin)
        {
            // Only the first stored byte is compared with the first byte of the recomputed CRC.
            if (_CrcCalculator == null)
            {
                return false;
            }
            byte[] calcCrc = new byte[1];

            byte[] curCrcData = GetCrcFromData(defin);
            byte[] crcData = GetCalculatetCRC(defin);

            bool returnvalue = (curCrcData[0] == crcData[0]);

            if (!returnvalue)
            {
                CRC_ErrorString += defin.ValueName + " NOK |";
            }
            return returnvalue;
        }

        /// <summary>
        /// Dispatches on the CRC type string. Any other type returns null.
        /// </summary>
        public byte[] GetCalculatetCRC(CardMemoryCrcBase defin)
        {
            switch (defin.Type)
            {
                case CardMemoryBase.ValueTypes.CRC_C_CRC8:

                    return GetCalculatetC_CRC8(defin);

                case CardMemoryBase.ValueTypes.CRC_C_CRC16:

                    return GetCalculatetC_CRC16(defin);

                case CardMemoryBase.ValueTypes.CRC_C_CRC16_CP:

                    return GetCalculatetC_CRC16_CP(defin);
            }

            return null;
        }

        /// <summary>
        /// Passes one contiguous range, DataLength bytes from DataStart, to the calculator with
        /// start value 0.
        /// </summary>
        protected byte[] GetCalculatetC_CRC8(CardMemoryCrcBase defin)
        {
            byte[] entireData = new byte[defin.DataLength];
            byte[] calcCrc = new byte[defin.ValueLength];
            byte[] returnvalue = new byte[defin.ValueLength];

            Array.Copy(_EntireData, (int)defin.DataStart, entireData, 0, (int)defin.DataLength);

            return _CrcCalculator.GetCrc(entireData, 0u);
        }

        /// <summary>
        /// The calculator's output is reversed, so the bytes compared with the card are in the
        /// opposite order to what GetCrc returns.
        /// </summary>
        protected byte[] GetCalculatetC_CRC16(CardMemoryCrcBase defin)
        {
            byte[] returnvalue = new byte[defin.ValueLength];

            byte[] DataToCRC = GetC_CRC16_DataArray(defin);

            returnvalue = _CrcCalculator.GetCrc(DataToCRC, 0u);
            Array.Reverse(returnvalue);
            return returnvalue;
        }

        /// <summary>
        /// Adds the UID array as extra input, so SetProtectedAr must have been called first.
        /// </summary>
        protected byte[] GetCalculatetC_CRC16_CP(CardMemoryCrcBase defin)
        {
            byte[] returnvalue = new byte[defin.ValueLength];
            byte[] calcCrc = new byte[defin.ValueLength];

            byte[] DataToCRC = GetC_CRC16_DataArray(defin);

            return _CrcCalculator.GetProtectedCRC(DataToCRC, _uidArray, (uint)DataToCRC.Length);
        }

        /// <summary>
        /// Concatenates, in list order, the bytes of the values named in ContainingElemts
        /// (separated by " | ") into a buffer of DataLength bytes. For "A | B", with A two bytes at
        /// 10, B one byte at 20 and DataLength 4, the result is data[10], data[11], data[20], 0.
        /// Unknown names are skipped, and any unused tail stays zero.
        /// </summary>
        protected byte[] GetC_CRC16_DataArray(CardMemoryCrcBase defin)
        {
            byte[] entireData = new byte[defin.DataLength];

            string[] containingCrcValues = defin.ContainingElemts.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);

            if (containingCrcValues != null)
            {
                int index = 0;
                foreach (string crcContaining in containingCrcValues)
                {
                    CardMemoryValueBase container = GetMemoryValue(crcContaining);
                    if (container != null)
                    {

                        Array.Copy(_EntireData, container.StartPositionInData, entireData, index, container.ValueLength);
                        index += (int)container.ValueLength;
                    }
                }
            }

            return entireData;
        }


        /// <summary>
        /// Copies the stored CRC bytes from the definition's own position in the buffer.
        /// </summary>
        protected byte[] GetCrcFromData(CardMemoryCrcBase defin)
        {
            byte[] returnvalue = new byte[defin.ValueLength];

            Array.Copy(_EntireData, (int)defin.StartPositionInData, returnvalue, 0, (int)defin.ValueLength);

            return returnvalue;
        }

        /// <summary>
        /// Writes ValueLength bytes of data at the CRC's position, so data must be at least that
        /// long.
        /// </summary>
        protected void SetCrcInData(CardMemoryCrcBase defin, byte[] data)
        {

            Array.Copy(data, 0, _EntireData, (int)defin.StartPositionInData, (int)defin.ValueLength);

        }


        #endregion

        #region Mirror

        /// <summary>
        /// Handles only names with exactly one underscore. For example, "Val_1" gives "Val_2",
        /// while any other suffix gives just the prefix with its underscore, so "Val_3" gives
        /// "Val_". Names with no underscore or several underscores give the empty string.
        /// </summary>
        protected string GetMirrorName(string name)
        {

            if (name.Contains("_"))
            {
                if (name.IndexOf('_') == name.LastIndexOf('_'))
                {

                    int number = 0;
                    int underscoreIndex = name.IndexOf('_') + 1;
                    string retvalue = name.Substring(0, underscoreIndex);

                    int.TryParse(name.Substring(underscoreIndex, name.Length - underscoreIndex), out number);

                    if (number == 1)
                    {
                        retvalue += (number + 1).ToString();
                    }
                    return retvalue;
                }
            }
            return "";

        }

        /// <summary>
        /// Empty in this class. SetValue(int, String, String) calls it before storing raw bytes.
        /// </summary>
        protected void SetMirroredValue(string name, byte[] vall)
        {
        }


        #endregion

        /// <summary>
        /// Accepts two input forms. Text starting with "name=" is raw hex: "0xFF" fills the whole
        /// value with 0xFF bytes, anything else is parsed as hex pairs, and the bytes are stored
        /// and queued without comparing them with the old value. Any other text is turned into an
        /// integer according to the value type and passed to the integer SetValue, which writes
        /// only on change.
        /// </summary>
        public virtual void SetValue(int index, String name, String Value)
        {
            CardMemoryValueBase currentCardMemoryValue = GetMemoryValue(name, index);
            if (currentCardMemoryValue == null)
            {
                return;
            }

            if (Value.StartsWith(name + "="))
            {
                string val = Value.Replace(name + "=", "");
                byte[] newvalue = new byte[0];
                if (val == "0xFF")
                {
                    //Fill with known value on mifare example
                    newvalue = new byte[currentCardMemoryValue.ValueLength];
                    for (int i = 0; i < newvalue.Length; i++)
                    {
                        newvalue[i] = 0xFF;
                    }
                }
                else
                {

                    // The length of the result follows the hex text, not ValueLength.
                    newvalue = MemoryValueConverter.GetBytes(val);
                }
                SetMirroredValue(name, newvalue);
                currentCardMemoryValue.Values = newvalue;
                SetMemoryValue(name, currentCardMemoryValue, index);
                AddWritingValue(currentCardMemoryValue, index);
            }
            else
            {
                int? result = null;
                switch (currentCardMemoryValue.Type)
                {
                    case CardMemoryBase.ValueTypes.Bin:
                    case CardMemoryBase.ValueTypes.Bin2:

                        result = Value.Get_Int();
                        break;

                    case CardMemoryBase.ValueTypes.HexString:

                        // The hex text, as GetValue gives it, is left-padded with zeros to at
                        // least 8 digits so it yields four bytes.
                        string hex = Value;
                        int leng = hex.Length;

                        for (int i = leng; i < 8; i++)
                        {
                            hex = "0" + hex;
                        }

                        result = MemoryValueConverter.GetInt(hex.HexString_To_ByteArray());
                        break;

                    // The text must be exactly yyyyMMdd. It becomes Year*10000+Month*100+Day,
                    // which is the same digits read as a decimal number. Unparsable text leaves
                    // result null, so nothing is written.
                    case CardMemoryBase.ValueTypes.Date_Bin:

                        string format = "yyyyMMdd";
                        DateTime date;

                        if (DateTime.TryParseExact(Value, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                        {
                            result = (date.Year * 10000) + (date.Month * 100) + date.Day;
                        }

                        break;
                    default:

                        // For a CRC type the text is ignored and the checksum is regenerated
                        // through SetCRC_InData, and result stays null.
                        if (CardMemoryCrcBase.IsKnownCRC(currentCardMemoryValue.Type))
                        {
                            SetCRC_InData(currentCardMemoryValue.ValueName, true);
                        }
                        else
                        {
                            result = Value.Get_Int();
                        }
                        break;
                }




                if (result != null)
                {
                    SetValue((Int32)result, index, name, true);
                }
            }

        }

        /// <summary>
        /// Returns true without changing anything in this class.
        /// </summary>
        public virtual bool SetGuestCardSpecificValues(bool shouldCardBeActive)
        {
            #region Set Writing values
            return true;
            #endregion

        }

        /// <summary>
        /// Decodes a value from the working buffer by its type: bin and static as a big-endian
        /// integer, inc-bin as hex text without leading zeros, and bin_date as a yyyyMMdd number.
        /// Other types also give integer text, and an unknown name gives "0".
        /// </summary>
        public string GetValue(String name, int index)
        {
            int retvalue = 0;

            CardMemoryValueBase currentCardMemoryValue = GetMemoryValue(name, index);


            if (currentCardMemoryValue != null)
            {

                byte[] values = GetMemoryValueArray(name, index);


                switch (currentCardMemoryValue.Type)
                {
                    case CardMemoryBase.ValueTypes.Bin:
                    case CardMemoryBase.ValueTypes.Bin2:

                        retvalue = MemoryValueConverter.GetInt(values);

                        return retvalue.ToString();


                    case CardMemoryBase.ValueTypes.HexString:

                        return MemoryValueConverter.GetHexString(values);


                    // An all-zero or unparsable date reports 1200 combined with DateTime's default
                    // month and day, that is "12000101".
                    case CardMemoryBase.ValueTypes.Date_Bin:

                        DateTime datetime = new DateTime();
                        bool isDateInit = false;
                        String hexinit = String.Empty;

                        // Every byte, zeros included, becomes two hex digits. isDateInit only
                        // records whether any byte is non-zero.
                        foreach (byte b in values)
                        {
                            isDateInit |= b > 0;
                            String astring = b.ToString("X");
                            if (astring.Length == 1)
                            {
                                astring = "0" + astring;
                            }
                            hexinit += astring;
                        }

                        if (isDateInit)
                        {
                            hexinit = CardReaderFun.ConvertUID(hexinit, "1");

                            // Only a converted text of 8 characters is turned into a date. Other
                            // lengths keep the default date.
                            if (hexinit.Length == 8)
                            {
                                datetime = new DateTime(
                                    hexinit.Substring(0, 4).Get_Int(),
                                    hexinit.Substring(4, 2).Get_Int(),
                                    hexinit.Substring(6, 2).Get_Int());
                            }
                        }

                        retvalue = (datetime.Year == 1) ? 1200 * 10000 + (datetime.Month * 100) + datetime.Day : datetime.Year * 10000 + (datetime.Month * 100) + datetime.Day;
                        return retvalue.ToString();
                    default:

                        retvalue = MemoryValueConverter.GetInt(values);

                        break;
                }

            }


            return retvalue.ToString();
        }

        /// <summary>
        /// used in SetValues
        /// should be guarded as private
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="addToData"></param>
        public virtual void SetCRC_InData(String Name, bool addToData)
        {
        }


        /// <summary>
        /// Returns true when every CRC in the last response set is marked OK, and false otherwise,
        /// listing each failing name in CRC_ErrorString. The set is then emptied, so a later call
        /// without new responses returns true.
        /// </summary>
        protected bool CrcErrorOccured()
        {

            bool retValue = true;

            //Reset CRC Checkstring default
            CRC_ErrorString = String.Empty;


            if (_responseCardCRCs != null)
            {
                foreach (KeyValuePair<int, List<CardMemoryCrcBase>> crcGroup in _responseCardCRCs)
                {
                    foreach (CardMemoryCrcBase crc in crcGroup.Value)
                    {
                        if (!crc.CRC_Ok)
                        {

                            retValue = false;
                            CRC_ErrorString += crc.ValueName + " NOK |";
                        }
                    }
                }

                _responseCardCRCs = new Dictionary<int, List<CardMemoryCrcBase>>();
            }

            return retValue;
        }

        #region CrcHelper

        #endregion

        #region _spez
        /// <summary>
        /// Fills the caller's struct, passed by ref, from whichever segment interfaces this object
        /// implements. A user segment supplies card ID, groups, price level, validity and CRC error
        /// text, and a cash segment supplies progress counter and balance. Fields for an interface
        /// this object lacks are left as they were.
        /// </summary>
        public virtual void FillStruct(ref CardReaderCardInformation _CristrCardReaderInformation)
        {
            //Valid User include if everything here is fine

            if (this.IsInterfaceImplemented(typeof(IUserSegment)))
            {

                IUserSegment crmCard = (IUserSegment)this;

                _CristrCardReaderInformation.CardId = crmCard.GetCardID();
                _CristrCardReaderInformation.MainGroup = crmCard.GetMainGroup();
                _CristrCardReaderInformation.SubGroup = crmCard.GetSubGroup();
                _CristrCardReaderInformation.PriceList = crmCard.GetPRiceLevel();
                if (!crmCard.IsValidCard())
                {
                    _CristrCardReaderInformation.CardInvalidStatus = CardInvalidStatus.USERSEGMENTCRC;
                }
                // This is the text left by the last CRC check or response evaluation.
                _CristrCardReaderInformation.CRC_ErrorString = this.CRC_ErrorString;
            }

            if (this.IsInterfaceImplemented(typeof(ICashSegment)))
            {
                ICashSegment cashseg = (ICashSegment)this;

                _CristrCardReaderInformation.ProgressCounter = cashseg.GetProgressCounter();
                _CristrCardReaderInformation.Balance = cashseg.GetBalance();


            }
        }

        #endregion

        #region General

        #region structIndexHandling
        #endregion

        #region Converter



        #endregion
        #endregion

        public abstract Boolean IsCrcAvailable();

        public abstract CardMemoryCrcBase GetNextCrc();

        #region _SpezforK3

        #endregion


        #region Nested Types

        /// <summary>
        /// Type strings as they appear in value definitions. The switches compare them exactly,
        /// including case.
        /// </summary>
        public static class ValueTypes
        {
            public const string Bin = "bin";

            /// <summary>
            /// Treated exactly like bin wherever values are read or written.
            /// </summary>
            public const string Bin2 = "static";

            public const string HexString = "inc-bin";

            public const string Date_Bin = "bin_date";

            public const string CRC_C_CRC8 = "c_crc8";

            public const string CRC_C_CRC16 = "c_crc16";

            public const string CRC_C_CRC16_CP = "c_crc16_cp";

            /// <summary>
            /// Listed in GetTypes but not checked by CheckCrcs.
            /// </summary>
            public const string CRC_LegicLogic16 = "crc16";

            /// <summary>
            /// Returns a new list on each call, so callers may change it.
            /// </summary>
            public static List<string> GetTypes()
            {
                return new List<string>() {
                    Bin,
                    Bin2,
                    HexString,
                    Date_Bin,                   
                    CRC_C_CRC16,
                    CRC_C_CRC16_CP,
                    CRC_C_CRC8,
                    CRC_LegicLogic16
                };
            }
        }

        #endregion
    }
}
