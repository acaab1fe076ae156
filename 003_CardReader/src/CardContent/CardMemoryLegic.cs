using System;
using System.Collections.Generic;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Logging;

namespace CardReader.CardContent
{
    /// <summary>
    /// Base of the Legic layouts, the Legic counterpart of CardMemoryBaseMifare_Classic. The
    /// layout definition (TXP text, read by Legic_CSW_TXP) gives the segments; values and checksums
    /// are kept per segment index (0 = first segment) and address one memory image in which the
    /// segments follow each other.
    /// </summary>
    public abstract class CardMemoryLegic : CardMemoryBase
    {
        /// <summary>
        /// The segments of the layout, in definition order.
        /// </summary>
        public List<LegiCardSegment> _origCardSegments = new List<LegiCardSegment>();

        /// <summary>
        /// Index of the segment the reading walk is at; -1 before the first.
        /// </summary>
        protected int _readingSegmentIndex = -1;

        /// <summary>
        /// Reader-checked (crc16) checksums of the segment read last that still wait for their
        /// CHECK_CRC result.
        /// </summary>
        protected List<CardMemoryCrcBase> _crcsToCheck = new List<CardMemoryCrcBase>();

        /// <summary>
        /// Loads the layout definition named definitionName (e.g. "legiccommoncash").
        /// </summary>
        protected CardMemoryLegic(string definitionName)
        {
            this.CardType = CardReader.Device.CardReaderCardTypes.LegicAdvant;
            _WritingValues = new Dictionary<int, List<CardMemoryValueBase>>();
            try
            {
                Legic_CSW_TXP definitionHandler = new Legic_CSW_TXP();
                this._definitionFileHandler = definitionHandler;
                definitionHandler.FillSegmentValues(this.GetResourceFilename(definitionName));
                _origCardSegments = definitionHandler.segmentlist;
                // A segment is searched by the stamp of its definition until a layout sets its own
                // stamps.
                foreach (LegiCardSegment segment in _origCardSegments)
                {
                    if (segment.Info.Stamp != null && segment.Info.Stamp.Length > 0)
                    {
                        segment.Stamps = new List<byte[]> { segment.Info.Stamp };
                    }
                }
                ContainingElements = definitionHandler.ContainingValues;
                _origCardCRCs = definitionHandler.Containingcrcs;
                _ValuesForInput = definitionHandler.InputNeeded;
                _EntireData = new byte[definitionHandler.WholeLEngthOfDataToRead];
                _EntireDataReaded = new byte[definitionHandler.WholeLEngthOfDataToRead];
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
            }
        }

        #region Reading

        /// <summary>
        /// Walks the segments: true starts over (and clears the memory image and the checksum
        /// state of the last card), each call returns the next segment, null after the last.
        /// </summary>
        public LegiCardSegment ReadingSegments(bool restart)
        {
            if (restart)
            {
                _readingSegmentIndex = -1;
                if (_EntireData != null)
                {
                    _EntireData = new byte[_EntireData.Length];
                }
                _crcsToCheck = new List<CardMemoryCrcBase>();
                _responseCardCRCs = new Dictionary<int, List<CardMemoryCrcBase>>();
                ForceCRCS();
            }
            if (_readingSegmentIndex + 1 >= _origCardSegments.Count)
            {
                return null;
            }
            _readingSegmentIndex++;
            _actualIndex = _readingSegmentIndex;
            return _origCardSegments[_readingSegmentIndex];
        }

        /// <summary>
        /// Stores the data READ_SEGMENT returned for the current segment in the memory image and in
        /// the copy as read, and queues the segment's crc16 checksums for checking.
        /// </summary>
        public void FillActualReadingData(byte[] segmentData)
        {
            if (segmentData == null || _readingSegmentIndex < 0)
            {
                return;
            }
            int start = _origCardSegments[_readingSegmentIndex].SegmentEntire_Start;
            int length = Math.Min(segmentData.Length, _EntireData.Length - start);
            if (length > 0)
            {
                Array.Copy(segmentData, 0, _EntireData, start, length);
                Array.Copy(segmentData, 0, _EntireDataReaded, start, length);
            }
            _crcsToCheck = new List<CardMemoryCrcBase>();
            if (_origCardCRCs != null && _origCardCRCs.ContainsKey(_readingSegmentIndex))
            {
                foreach (CardMemoryCrcBase crc in _origCardCRCs[_readingSegmentIndex])
                {
                    if (crc.Type == CardMemoryCrcTypes.LegicLogic16)
                    {
                        _crcsToCheck.Add(crc);
                    }
                }
            }
        }

        /// <summary>
        /// The next crc16 checksum the reader has to check, or null; SetCrcs moves on to the next.
        /// </summary>
        public CardMemoryCrcBase GetActualLegicLocicCrc()
        {
            return _crcsToCheck.Count > 0 ? _crcsToCheck[0] : null;
        }

        /// <summary>
        /// Records the checked checksum (with its CRC_Ok) under its segment for CrcErrorOccured.
        /// </summary>
        public override void SetCrcs(CardMemoryCrcBase crc)
        {
            _crcsToCheck.Remove(crc);
            if (_responseCardCRCs == null)
            {
                _responseCardCRCs = new Dictionary<int, List<CardMemoryCrcBase>>();
            }
            int index = _readingSegmentIndex < 0 ? 0 : _readingSegmentIndex;
            if (!_responseCardCRCs.ContainsKey(index))
            {
                _responseCardCRCs.Add(index, new List<CardMemoryCrcBase>());
            }
            _responseCardCRCs[index].Add(crc);
        }

        public override bool ReReadMemory()
        {
            return false;
        }

        /// <summary>
        /// Copy of the memory image from start, e.g. the data of one segment.
        /// </summary>
        public byte[] GetSegmentData(int start, int length)
        {
            byte[] data = new byte[length];
            Array.Copy(_EntireData, start, data, 0, Math.Min(length, _EntireData.Length - start));
            return data;
        }

        #endregion

        #region Checksums computed here

        /// <summary>
        /// Queues every checksum of the layout again for CheckCrcs.
        /// </summary>
        public override void ForceCRCS()
        {
            _NewCard = true;
            _actualCardCRCs = _origCardCRCs != null ? OrigCardCRCs : null;
        }

        public override bool IsCrcAvailable()
        {
            if (_actualCardCRCs == null)
            {
                return false;
            }
            foreach (KeyValuePair<int, List<CardMemoryCrcBase>> crcGroup in _actualCardCRCs)
            {
                if (crcGroup.Value.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public override CardMemoryCrcBase GetNextCrc()
        {
            if (!IsCrcAvailable())
            {
                return null;
            }
            foreach (KeyValuePair<int, List<CardMemoryCrcBase>> crcGroup in _actualCardCRCs)
            {
                if (crcGroup.Value.Count > 0)
                {
                    CardMemoryCrcBase crc = crcGroup.Value[0];
                    crcGroup.Value.RemoveAt(0);
                    return crc;
                }
            }
            return null;
        }

        /// <summary>
        /// Computes a c_ checksum into the memory image (and the write list when addToData is set);
        /// a crc16 checksum is created by the reader, so it only goes on the write list.
        /// </summary>
        public override void SetCRC_InData(string Name, bool addToData)
        {
            if (_origCardCRCs == null)
            {
                return;
            }
            foreach (KeyValuePair<int, List<CardMemoryCrcBase>> crcGroup in _origCardCRCs)
            {
                foreach (CardMemoryCrcBase crc in crcGroup.Value)
                {
                    if (crc.ValueName != Name)
                    {
                        continue;
                    }
                    if (crc.Type == CardMemoryCrcTypes.LegicLogic16)
                    {
                        if (addToData)
                        {
                            AddWritingValue(crc, crcGroup.Key);
                        }
                    }
                    else if (crc.Type.ToLower().StartsWith("c_"))
                    {
                        byte[] value = GetCalculatetCRC(crc);
                        SetValue(MemoryValueConverter.GetInt(value), crcGroup.Key, Name, addToData);
                    }
                }
            }
        }

        #endregion

        #region Writing

        /// <summary>
        /// Queues a value for writing under its segment index; a value already queued keeps its
        /// place.
        /// </summary>
        protected override void AddWritingValue(CardMemoryValueBase valuetoadd, int index)
        {
            if (_WritingValues == null)
            {
                _WritingValues = new Dictionary<int, List<CardMemoryValueBase>>();
            }
            if (!_WritingValues.ContainsKey(index))
            {
                _WritingValues.Add(index, new List<CardMemoryValueBase>());
            }
            foreach (CardMemoryValueBase queued in _WritingValues[index])
            {
                if (queued.ValueName == valuetoadd.ValueName)
                {
                    return;
                }
            }
            _WritingValues[index].Add(valuetoadd);
        }

        /// <summary>
        /// Sorts each segment's write list with the layout's comparer, if it has one.
        /// </summary>
        public override void OrderAndOptimizeWritingValues()
        {
            if (_Comparer == null || _WritingValues == null)
            {
                return;
            }
            foreach (KeyValuePair<int, List<CardMemoryValueBase>> segmentValues in _WritingValues)
            {
                segmentValues.Value.Sort(_Comparer);
            }
        }

        /// <summary>
        /// The next segment (after the one _writingindex names) that has values to write, or null
        /// when none is left.
        /// </summary>
        public LegiCardSegment GetWritingSegment()
        {
            if (_WritingValues == null)
            {
                return null;
            }
            for (int i = (_writingindex.HasValue ? _writingindex.Value + 1 : 0); i < _origCardSegments.Count; i++)
            {
                if (_WritingValues.ContainsKey(i) && _WritingValues[i].Count > 0)
                {
                    _writingindex = i;
                    return _origCardSegments[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the next value to write of the current writing segment off the write list, or
        /// null when the segment has none left.
        /// </summary>
        public CardMemoryValueBase getActualWritingValue()
        {
            if (_WritingValues == null || !_writingindex.HasValue || !_WritingValues.ContainsKey(_writingindex.Value))
            {
                return null;
            }
            List<CardMemoryValueBase> segmentValues = _WritingValues[_writingindex.Value];
            if (segmentValues.Count == 0)
            {
                return null;
            }
            CardMemoryValueBase value = segmentValues[0];
            segmentValues.RemoveAt(0);
            return value;
        }

        /// <summary>
        /// Whether a write that stopped after ActValueName still left the card consistent: here,
        /// when no value is left on the write list.
        /// </summary>
        public virtual bool IsWritingOK(string ActValueName = "")
        {
            if (_WritingValues == null)
            {
                return true;
            }
            foreach (KeyValuePair<int, List<CardMemoryValueBase>> segmentValues in _WritingValues)
            {
                if (segmentValues.Value.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
    }
}
