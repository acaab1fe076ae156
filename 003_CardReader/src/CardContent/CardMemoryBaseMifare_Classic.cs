/*
 * Keeps the memory image of a Mifare Classic card and hands its blocks out one at a time for
 * reading, writing and restoring. The constructor loads the block layout, access blocks and CRC
 * groups from a definition resource and sizes two buffers: _EntireData, the working image that
 * values are written into, and _EntireDataReaded, the image as read from the card. Reading begins
 * with GetSetorToRead(true) and alternates it with FillActualReadedSector. Writing drains the
 * queue built by AddWritingValue through GetBlockToWrite, and GetBackupBlockToWrite replays the
 * blocks recorded by SetBlockWritten from the read image. CRCs are handed out group by group,
 * starting at group 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CardReader.Logging;
using CardReader.Device;
using CardReader.CardContent.Base;
using CardReader.CardContent.Base.ValueStorageHandling;
using CardReader.Helper;
using CardReader.Control;


namespace CardReader.CardContent
{
    public abstract class CardMemoryBaseMifare_Classic : CardMemoryBase
    {

        /// <summary>
        /// Block numbers written since the last GetSetorToRead(true). While this is null,
        /// SetBlockWritten records nothing, and GetBackupBlockToWrite sets it back to null once it
        /// has handed out every entry.
        /// </summary>
        protected List<int> _CardBlocksWritten = null;

        /// <summary>
        /// Queue of block numbers with changed values, kept in the order they were first added.
        /// Null means nothing is pending.
        /// </summary>
        protected List<int> _CardBlock_numbers_ToWrite = null;
        /// <summary>
        /// Queue of block numbers still to read. Null means the read pass is over, and only
        /// GetSetorToRead(true) builds a new queue from all keys of _CardBlocks.
        /// </summary>
        protected List<int> _CardBlock_numbers_ToRead = null;   

        /// <summary>
        /// Blocks keyed by block number. Each block's StartPositionInData is its byte offset in
        /// both data buffers, and it spans 16 bytes there.
        /// </summary>
        public Dictionary<int, Mifare_ClassicSectorBlocks> _CardBlocks = null;

        public Dictionary<int, Mifare_ClassicSectorAccessBlocks> _accessBlocks = null;

        public List<Mifare_ClassicSectorAccessBlocks> RootKeys = null;
       

        public byte[] RootDataBlockKeys = null;

        public byte[] TrailerBlock_Ressources = null;


        /// <summary>
        /// 
        /// Kartenlesen
        /// 
        /// </summary>
        /// <param name="keyA">Schlüssel A von Einstellung-Codes wird auf die benötigte Größe kopiert</param>
        /// <param name="keyb">Schlüssel B von Einstellung-Codes wird auf die benötigte Größe kopiert</param>
        /// <param name="Filename">Filename der Datenstruktur wird in ein Mifareclassic Sectordefinition umgesetzt</param>
        public CardMemoryBaseMifare_Classic(byte[] keyA, byte[] keyb, string Filename)
        {

            //Variablen setzen

            this.CardType = CardReader.Device.CardReaderCardTypes.MifareClassic;



            // Any failure during setup is caught and logged, so fields assigned after the failing
            // step stay null.
            try
            {
                // Korrekte Schlüssel aus der MemoryValues holen

                CardReader.CardContent.Base.ValueStorageHandling.Dravotor_MifareClassic_TXM DefinitionHandler = new CardReader.CardContent.Base.ValueStorageHandling.Dravotor_MifareClassic_TXM(keyA, keyb);

                // Assigned before FillCardValues runs, so the handler is kept even if loading the
                // resource fails.
                this._definitionFileHandler = DefinitionHandler;

                //Filename suchen un in DefinitionFileHandler eintragen

                DefinitionHandler.FillCardValues(this.GetResourceFilename(Filename));


                


                // Schlüssel für Settingsblock aus GesammelteDaten holen



                this.RootDataBlockKeys = DefinitionHandler.SettingsTrailerBlock;


                // Speicherstruktur herstellen


                this.ContainingElements = DefinitionHandler.ContainingValues;


                this.TrailerBlock_Ressources = DefinitionHandler.Prod_AccessConditions;


                _CardBlocks = DefinitionHandler._CardBlocks_Read;


                _accessBlocks = DefinitionHandler._accessBlocks;





                _bin = new BinaryPCCKeys();
                _bin.SetKeys(this);

                UIDSettings = _bin.UIDMode;

                // An empty RootKeys list switches the extended UID mode off and logs the reason.
                if (RootKeys.Count <= 0)
                {
                    UIDSettings.Aktiv = false;
                    Logger_Reader.WriteMessage("InitMemory", "Keine Herstellerschlüssen definiert!. Erweiterter-UID-Modus deaktivert");
                }



                //Settings für ReadFormatter

                BinaryHelper.SetMode(0);

                
                


                _origCardCRCs = DefinitionHandler.Containingcrcs;

                _ValuesForInput = DefinitionHandler.InputNeeded;

                CountMifareCRCS = _origCardCRCs.Count;

                // Both buffers get the same length. When the definition gives no WholeCount they
                // are empty, and FillActualReadedSector then stores nothing, because any non-empty
                // data runs past the end.
                _EntireDataReaded = new byte[DefinitionHandler.WholeCount.HasValue ? DefinitionHandler.WholeCount.Value : 0];

                _EntireData = new byte[DefinitionHandler.WholeCount.HasValue ? DefinitionHandler.WholeCount.Value : 0];
     


            }
            catch (Exception err)
            {
                Logger_Reader.WriteError(err);
            }
        }

        private BinaryPCCKeys _bin = null;
        /// <summary>
        /// Number of CRC groups loaded by the constructor.
        /// </summary>
        private int CountMifareCRCS = 0;
        /// <summary>
        /// Key of the CRC group that GetNextCrc currently takes from. Groups are counted from 1.
        /// </summary>
        private int _actualCRCCount;

        /// <summary>
        ///  Mifareclassic überschreibt spezifische Werte indem die Blockdaten hier gesetzt werden
        /// </summary>
        protected override void SetDefaultValuesToWriteCardTypeSpez()
        {
            // Each block gets a fresh 16-byte copy of its slice of _EntireData, so
            // StartPositionInData plus 16 must stay within the buffer or Array.Copy throws. Adding
            // the changed block to a new dictionary keeps the change whether the block type is a
            // class or a struct.
            Dictionary<int, Mifare_ClassicSectorBlocks> BlocksToSetData = new Dictionary<int, Mifare_ClassicSectorBlocks>();

            foreach (var item in _CardBlocks)
            {
                Mifare_ClassicSectorBlocks Block = item.Value;

                Block.BlockData = new byte[16];

                Array.Copy(_EntireData, Block.StartPositionInData, Block.BlockData, 0, 16);

                BlocksToSetData.Add(item.Key, Block);

            }

            _CardBlocks = BlocksToSetData;
            

        }

        /// <summary>
        /// Returns true as soon as any block carries ReadError. ReReadMemory uses this result to
        /// ask for a full re-read.
        /// </summary>
        public bool ReadErrorExists()
        {
            bool Rvalue = false;
            foreach (var item in _CardBlocks)
            {
                if(item.Value.ReadError)
                {
                    Rvalue = true;
                    break;
                }
            }

            return Rvalue;
        }

        
       

        /// <summary>
        /// Gibt den gewünschten Sector zurück
        /// </summary>
        /// <param name="restart"></param>
        /// <returns></returns>
        public  Mifare_ClassicSectorBlocks GetSetorToRead(bool restart)
        {

            // A restart clears the working image, starts a fresh, empty record of written blocks
            // and reloads the CRC groups from _origCardCRCs. Each list is copied, so GetNextCrc
            // can consume the copies without touching the originals.
            if(restart)
            {
                this._EntireData = new byte[this._EntireData.Length];
                _CardBlocksWritten = new List<int>();
                if(_origCardCRCs != null)
                {
                    _actualCRCCount = 1;
                    this._actualCardCRCs = new Dictionary<int, List<CardMemoryCrcBase>>();
                    foreach (var item in _origCardCRCs)
                    {
                        List<CardMemoryCrcBase> val = new List<CardMemoryCrcBase>();

                        val.AddRange(item.Value);

                        _actualCardCRCs.Add(item.Key, val);
                    }
                }


            }

            if (this._CardBlocks == null)
                return null;

            // With no pending queue, a call without restart returns null to end the pass. With
            // restart, the queue is rebuilt from every block key in dictionary order. A queue
            // already in progress is continued even on restart unless
            // Reset_CardBlox_numbers_ToRead cleared it.
            if(_CardBlock_numbers_ToRead == null)
            {
                if (!restart)
                    return null;

                _CardBlock_numbers_ToRead = new List<int>();

                foreach (var item in this._CardBlocks)
                {
                    _CardBlock_numbers_ToRead.Add(item.Key);
                }


            }


            if(_CardBlock_numbers_ToRead.Count > 0)
            {
                // The head block becomes _actualIndex, which FillActualReadedSector uses next.
                // Example: keys 4, 5 and 6 come back as 4, 5, 6 on successive calls. The queue
                // turns null after 6, so the next call without restart returns null.
                this._actualIndex = _CardBlock_numbers_ToRead[0];

                if (this._CardBlocks.ContainsKey(_actualIndex))
                {
                    _CardBlock_numbers_ToRead.Remove(_actualIndex);
                    if(_CardBlock_numbers_ToRead.Count == 0)
                    {
                        _CardBlock_numbers_ToRead = null;
                    }

                    return this._CardBlocks[_actualIndex];

                }
                    
            }

            return null;

        }

        /// <summary>
        /// Drops the pending read queue. The next GetSetorToRead(true) then starts over with all
        /// blocks, and a call without restart returns null.
        /// </summary>
        public void Reset_CardBlox_numbers_ToRead()
        {
            _CardBlock_numbers_ToRead = null;
        }



        /// <summary>
        /// Stores the data read for the block last returned by GetSetorToRead at its offset in both
        /// buffers. Null data, an unknown block, or data running past the buffer end leaves the
        /// working image unchanged. Example: a block at offset 32 with 16 bytes of data fills bytes
        /// 32 to 47.
        /// </summary>
        public void FillActualReadedSector(byte[] ReadedData)
        {
            if (ReadedData == null)
                return;

            if (!this._CardBlocks.ContainsKey(_actualIndex))
                return;
               

            int  pos = this._CardBlocks[_actualIndex].StartPositionInData;
              
            if ((pos + ReadedData.Length) > this._EntireData.Length)
                return;

            Array.Copy(ReadedData, 0, this._EntireData, pos, ReadedData.Length);

            //zweite kopie der Daten als Backup

            if ((pos + ReadedData.Length) > this._EntireDataReaded.Length)
                return;

            Array.Copy(ReadedData, 0, this._EntireDataReaded, pos, ReadedData.Length);

              

        }

        /// <summary>
        /// Works like the other overload, but for an explicitly given block number, independent of
        /// _actualIndex.
        /// </summary>
        public void FillActualReadedSector(int blocknumber, byte[] ReadedData)
        {
            if (ReadedData == null)
                return;

            if (!this._CardBlocks.ContainsKey(blocknumber))
                return;


            int pos = this._CardBlocks[blocknumber].StartPositionInData;

            if ((pos + ReadedData.Length) > this._EntireData.Length)
                return;

            Array.Copy(ReadedData, 0, this._EntireData, pos, ReadedData.Length);

            //zweite kopie der Daten als Backup

            if ((pos + ReadedData.Length) > this._EntireDataReaded.Length)
                return;

            Array.Copy(ReadedData, 0, this._EntireDataReaded, pos, ReadedData.Length);



        }

        /// <summary>
        /// Gibt Info zurück , ob mifare_classicartig die einzelnen blöcke nochmal ausgelesen werden müssen.
        /// </summary>
        /// <returns>false = es müssen nicht alle blocken nochmal gelesen werden</returns>
        public override bool ReReadMemory()
        {
            return ReadErrorExists();
        }

        /// <summary>
        /// Trägt den Block ein , der das Value enthält , sofern er noch nicht vermerkt ist
        /// </summary>
        /// <param name="valuetoadd"></param>
        /// <param name="index"></param>
        protected override void AddWritingValue(CardMemoryValueBase valuetoadd, int index)
        {

             // Each block number is queued only once, so several values in the same block cause a
             // single write of that block.
             if (this._CardBlock_numbers_ToWrite == null)
             {
                 this._CardBlock_numbers_ToWrite = new List<int>();
             }


             if (!this._CardBlock_numbers_ToWrite.Contains(index))
             {
                 this._CardBlock_numbers_ToWrite.Add(index);
             }

        }

        /// <summary>
        /// Gibt den Block mit seinen Daten zurück ,
        /// bei Backup mit den ursprünglich gelesenen Daten.
        /// </summary>
        /// <returns></returns>
        /// 
        public Mifare_ClassicSectorBlocks GetBlockDataToWrite(int blockindex, bool Backup = false)
        {
                       
            // Copies the block's 16 bytes from the read image when Backup is set, otherwise from
            // the working image. The copy is stored in the block's BlockData and the block is
            // returned; an unknown block number gives null.
            if(this._CardBlocks.ContainsKey(blockindex))
            {
                Mifare_ClassicSectorBlocks Rvalue = _CardBlocks[blockindex];
                byte[] BlockData = new byte[16];

                if (Backup)
                {
                    Array.Copy(this._EntireDataReaded, Rvalue.StartPositionInData, BlockData, 0, BlockData.Length);
                }
                else
                {
                    Array.Copy(this._EntireData, Rvalue.StartPositionInData, BlockData, 0, BlockData.Length);
                }
                       
                

                

                Rvalue.BlockData = BlockData;

                return Rvalue;


            }

            return null;

          
        }



            
            
            
            public Mifare_ClassicSectorBlocks GetBlockToWrite()
            {
                
               


                // Takes the first queued block number off the queue and returns that block with
                // its current working data. The queue turns null once empty, so null from here
                // means every queued block has been handed out.
                if (this._CardBlock_numbers_ToWrite == null)
                    return null;


                int IndexOfRequestedBlock = 0;

                
                

                IndexOfRequestedBlock = _CardBlock_numbers_ToWrite[0];

                _CardBlock_numbers_ToWrite.Remove(IndexOfRequestedBlock);

                if (_CardBlock_numbers_ToWrite.Count == 0)
                {
                    _CardBlock_numbers_ToWrite = null;
                }


                return GetBlockDataToWrite(IndexOfRequestedBlock,false);



            }



            /// <summary>
            /// Mit dieser Methode wird für das beschreiben der Karte die geschrieben blöcke vermerkt
            /// Als Liste verwendet
            /// </summary>
            /// <param name="index"></param>
            public void SetBlockWritten(int index)
            {
                // Records each block once, and only while a record list exists, that is, after
                // GetSetorToRead(true) and before GetBackupBlockToWrite has drained it.
                if (_CardBlocksWritten != null)
                {
                    if (!_CardBlocksWritten.Contains(index))
                    {
                        _CardBlocksWritten.Add(index);
                    }
                }
            }

            /// <summary>
            /// Für das wiederherstellen wird hierdrüber die geschriebenen Blöcke abgerufen , bis es null zurück gibt
            /// </summary>
            /// <returns></returns>
            public Mifare_ClassicSectorBlocks GetBackupBlockToWrite()
            {
                // Returns the written blocks in the order they were recorded, each filled with the
                // data as read from the card, so the card can be put back as it was. Any exception
                // while doing so yields null.
                if (_CardBlocksWritten == null)
                    return null;


                int IndexOfRequestedBlock = 0;

                try
                {
                    
                    IndexOfRequestedBlock = _CardBlocksWritten[0];

                    _CardBlocksWritten.Remove(IndexOfRequestedBlock);

                    if (_CardBlocksWritten.Count == 0)
                    {
                        _CardBlocksWritten = null;
                    }

                    return GetBlockDataToWrite(IndexOfRequestedBlock, true);



                }
                catch (Exception err) { return null; }





            }
            /// <summary>
            /// Hat die Karte noch CRCS enthalten?
            /// </summary>
            /// <returns></returns>
            public override bool IsCrcAvailable()
            {
                // Setting an emptied working set to null here lets a later ForceCRCS reload it.
                // The result is true only if a group with the current counter key is left, so a
                // gap in the group numbering ends the sequence at the gap.
                if (_origCardCRCs == null)
                    return false;

                if (_actualCardCRCs == null)
                    return false;

                if (_actualCardCRCs.Count == 0)
                {
                    _actualCardCRCs = null;
                    return false;
                }

                return _actualCardCRCs.ContainsKey(_actualCRCCount);
            }

            /// <summary>
            /// Gibt den nächste CRC zurück
            /// </summary>
            /// <returns></returns>
            public override CardMemoryCrcBase GetNextCrc()
            {
                if (_origCardCRCs == null)
                    return null;


                if (!IsCrcAvailable())
                    return null;

                if (_actualCardCRCs[_actualCRCCount].Count == 0)
                {
                    return null;
                }

                List<CardMemoryCrcBase> List = _actualCardCRCs[_actualCRCCount];

                if (List == null)
                    return null;

                if (List.Count == 0)
                    return null;

                // Takes the first CRC of the current group. When the group runs empty it is
                // removed and the counter moves on. Example: groups 1:[a,b] and 2:[c] give a, b
                // and c on successive calls, then null, with the counter ending at 3 and the
                // working set null.
                CardMemoryCrcBase Returnvalue = List[0];
                List.Remove(Returnvalue);

                if (List.Count == 0)
                {
                    _actualCardCRCs.Remove(_actualCRCCount);

                    if (_actualCardCRCs.Count == 0)
                    {

                        _actualCardCRCs = null;
                    }


                    // The counter moves to the next group once the current group is empty.
                    _actualCRCCount += 1; //bei 1 beginnend da in forceCRC auf 1 gesetzt wird.
                }

                return Returnvalue;
            }


            public override void SetCRC_InData(string Name ,bool addToData)
            {
                // Every CRC in any group whose ValueName matches Name and whose Type begins with
                // "c_", in any letter case, is calculated, turned into an int and written as the
                // value Name. With several matches, the value written last is the one that stays.
                if(_origCardCRCs != null)
                {
                    foreach (var item in _origCardCRCs)
                    {
                        foreach (var citem in item.Value)
                        {
                            if(citem.ValueName == Name)
                            {
                                if(citem.Type.ToLower().StartsWith("c_"))
                                {
                                    byte[] RValue = GetCalculatetCRC(citem);

                                    int result = MemoryValueConverter.GetInt(RValue);

                                    
                                    this.SetValue(result,Name,addToData);
                                }
                            }
                        }
                    }
                
                
                
                }
            }

            /// <summary>
            /// CRCS wurden bereits einmal abgerufen und müssen zurückgesetzt werden
            /// </summary>
            public override void ForceCRCS()
            {
                // The counter is reset even when a partly used working set is kept, because that
                // set is replaced only when it is null.
                _actualCRCCount = 1; //hier 1 gesetzt , da es in GETNEXTCRC 1 hinzugefügt bekommt
                _NewCard = true;
                if (OrigCardCRCs != null)
                {
                    if (_actualCardCRCs == null)
                    {
                        // OrigCardCRCs hands out a copy, so GetNextCrc leaves _origCardCRCs
                        // as it is.
                        _actualCardCRCs = OrigCardCRCs;
                    }
                }
            }

            public override void SetCrcs(CardMemoryCrcBase crc)
            {
                if (_responseCardCRCs == null)
                {
                    _responseCardCRCs = new Dictionary<int, List<CardMemoryCrcBase>>();
                }

                // The group key is Crc_Type read as an integer. A type that does not parse gives
                // 0, because TryParse sets the out value to 0 on failure. Example: "2" files the
                // CRC under key 2, "x" under key 0.
                int cpos = 0;
                int.TryParse(crc.Crc_Type, out cpos);


                // A key holding a null list gets a new list containing this CRC. Otherwise the CRC
                // is appended to its group in arrival order.
                if (_responseCardCRCs.ContainsKey(cpos))
                {
                    if (_responseCardCRCs[cpos] != null)
                    {
                        _responseCardCRCs[cpos].Add(crc);
                    }
                    else
                    {
                        _responseCardCRCs[cpos] = new List<CardMemoryCrcBase>() { crc };
                    }
                }
                else
                {
                    _responseCardCRCs.Add(cpos, new List<CardMemoryCrcBase> { crc });
                }
            }
        }
}
