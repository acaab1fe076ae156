using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardReader.Logging;
using System.Text.RegularExpressions;
using System.IO;
using CardReader.Extenstions;
namespace CardReader.CardContent.Base.ValueStorageHandling
{
    /// <summary>
    /// Reads and writes TXM profiles for sector cards, made of an [ACCESS] caption and a [VALUES]
    /// caption. Values are grouped by block number.
    /// </summary>
    public class Dravotor_MifareClassic_TXM : SegmentCreator
    {
        // Key A on different Sectors of mifare Card
        private byte[] keyA;
        // Key B on different Sectors of mifare Card
        private byte[] keyB;
        /// <summary>
        /// Zeilen des Valuesfile
        /// </summary>
        protected List<TXM_VAlUELINE> ByteList;


        //Access Bits
        public byte[] Prod_AccessConditions;
        public byte[] AccessConditions;
        public int? WholeCount;

        public Dictionary<int, Mifare_ClassicSectorBlocks> _CardBlocks_Read = new Dictionary<int, Mifare_ClassicSectorBlocks>();
        public Dictionary<int, Mifare_ClassicSectorAccessBlocks> _accessBlocks = new Dictionary<int, Mifare_ClassicSectorAccessBlocks>();
        private Dictionary<string, string> _ContainingCRCEmelents = new Dictionary<string, string>();
        private Dictionary<string, byte> _crcdatalength = new Dictionary<string, byte>();
        public byte[] SettingsTrailerBlock = new byte[16];



        /// <summary>
        /// Konstruktor
        /// </summary>
        public Dravotor_MifareClassic_TXM(byte[] keyA, byte[] keyB)
        {
            // If both keys are null the trailer template stays all zero. If only one is null,
            // Array.Copy throws.
            if (keyA == null && keyB == null)
                return;
            this.keyA = keyA;
            this.keyB = keyB;

            // Trailer layout: key A from byte 0, access bytes from byte 6 (set in FillCardValues),
            // key B from byte 10. Six-byte keys fill bytes 0–5 and 10–15.
            Array.Copy(keyA, 0, SettingsTrailerBlock, 0, keyA.Length);
            Array.Copy(keyB, 0, SettingsTrailerBlock, 10, keyB.Length);
        }

        /// <summary>
        /// Ermittlung welche Eingabefelder beim Beschreiben der Karte auszufüllen sind
        /// </summary>
        protected void AddInputs()
        {
            Dictionary<string, CardMemoryValueBase> Inputneeded = new Dictionary<string, CardMemoryValueBase>();
            // Each INPUTS line names a field, optionally followed by "|" and its default
            // selection values; the name is matched against the field names of every block. A
            // name found in two blocks makes Add throw.
            List<string> itemList = this.getCaption("INPUTS");
            foreach (var item in itemList)
            {
                string Valuename = item.Split('|')[0];
                foreach (var value in this.ContainingValues)
                {
                    if (value.Value.ContainsKey(Valuename))
                    {
                        CardMemoryValueBase selectedCard = value.Value[Valuename];
                        if (item.Contains("|"))
                        {
                            string[] anzeige = { "|" };
                            string[] defaultSelectionValuesStr = item.Split(anzeige, StringSplitOptions.RemoveEmptyEntries);
                            if (defaultSelectionValuesStr.Length > 1)
                            {
                                string[] semicolon = { ";" };
                                defaultSelectionValuesStr = defaultSelectionValuesStr[1].Split(semicolon, StringSplitOptions.RemoveEmptyEntries);
                                selectedCard.DefaultValueSelection = defaultSelectionValuesStr;
                            }
                        }
                        Inputneeded.Add(Valuename, selectedCard);
                    }

                }
            }
            // All inputs go under the single key 999, not under a block number.
            this.InputNeeded.Add(999, Inputneeded);
        }

        /// <summary>
        /// ließt aus der txm-datei alle Informationen heraus
        /// </summary>
        /// <param name="FileName">Dateiname, der eingelesen werden soll</param>
        public void FillCardValues(string FileName)
        {//Einlesen der TXM-Datei
            if (!this.FillContent(FileName))
            {
                return;
            }

            //auslesen der accesbits
            if (this.FileContent == null)
                return;
            // Expects exactly four lines in the order AC, PROD_AC, PROD_KEYA, PROD_KEYB. Any other
            // count gives empty strings, hence empty arrays, and the Array.Copy calls below then
            // throw.
            List<string> buffer = this.getCaption("ACCESS");

            int ACCESS_Izardaten_erwartung = 4;
            string accesS = buffer != null ? (buffer.Count == ACCESS_Izardaten_erwartung ? buffer[0].Replace("AC=", "") : string.Empty) : string.Empty;
            string proD_ACCESS = buffer != null ? (buffer.Count == ACCESS_Izardaten_erwartung ? buffer[1].Replace("PROD_AC=", "") : string.Empty) : string.Empty;
            string proD_KEYA = buffer != null ? (buffer.Count == ACCESS_Izardaten_erwartung ? buffer[2].Replace("PROD_KEYA=", "") : string.Empty) : string.Empty;
            string proD_KEYB = buffer != null ? (buffer.Count == ACCESS_Izardaten_erwartung ? buffer[3].Replace("PROD_KEYB=", "") : string.Empty) : string.Empty;

            Prod_AccessConditions = new byte[16];

            Array.Copy(GetValueArrayFromFile(proD_KEYA), 0, Prod_AccessConditions, 0, 6);
            Array.Copy(GetValueArrayFromFile(proD_ACCESS), 0, Prod_AccessConditions, 6, 4);
            Array.Copy(GetValueArrayFromFile(proD_KEYB), 0, Prod_AccessConditions, 10, 6);

         
            AccessConditions = GetValueArrayFromFile(accesS);
            // Must run before [VALUES] is read. The blocks created in AddValueToMifare share this
            // trailer array and read their access settings from it.
            Array.Copy(AccessConditions, 0, this.SettingsTrailerBlock, 6, 4);

            //auslesen der Werte der MifareKartsen
            buffer = this.getCaption("VALUES");
           

            if (ByteList != null)
            {
                foreach (var val in ByteList)
                {

                    // Runs first because it advances WholeCount for a new block, and
                    // StartPositionInData below depends on that.
                    AddValueToMifare(val.BlockNumber);

                    CardMemoryValueBase SelectedVlaue;
                    //Wert ist eine CRC
                    if (CardMemoryCrcBase.IsKnownCRC(val.ValueType))
                    {
                        SelectedVlaue = new CardMemoryCrcBase
                        {
                            Type = val.ValueType.ToLower(),
                            StartPosition = val.StartPositionInBlock,
                            ValueLength = val.ValueLength,
                            ValueName = val._FeldName,
                            Crc_Type = val.CRC_Type,
                            Values = val.getDefaultValues(),
                            DataLength = _crcdatalength.ContainsKey(val.CRC_Type)?_crcdatalength[val.CRC_Type]:(byte)0,
                            ContainingElemts = _ContainingCRCEmelents.ContainsKey(val.CRC_Type)?_ContainingCRCEmelents[val.CRC_Type]:"",
                            StartPositionInData = (WholeCount.HasValue?WholeCount.Value:0) + val.StartPositionInBlock
                        };
                        int BlockNr;
                        // A checksum is registered only if its CRC column parses as an integer,
                        // which then serves as the Containingcrcs key. A repeated key throws. A
                        // non-numeric column leaves the checksum out of ContainingValues entirely.
                        if (int.TryParse(((CardMemoryCrcBase)SelectedVlaue).Crc_Type, out BlockNr))
                        {
                            List<CardMemoryCrcBase> liste = new List<CardMemoryCrcBase>();
                            liste.Add((CardMemoryCrcBase)SelectedVlaue);
                            this.Containingcrcs.Add(BlockNr, liste);
                            if (this.ContainingValues.ContainsKey(val.BlockNumber))
                            {
                                this.ContainingValues[val.BlockNumber].Add(SelectedVlaue.ValueName, SelectedVlaue);
                            }
                            else
                            {
                                Dictionary<string, CardMemoryValueBase> val_I = new Dictionary<string, CardMemoryValueBase>();
                                val_I.Add(SelectedVlaue.ValueName, SelectedVlaue);
                                this.ContainingValues.Add(val.BlockNumber, val_I);
                            }
                        }
                    }
                    //Wert ist kein CRC-Wert
                    else
                    {
                        // Data fields add their length and name to their CRC group. A checksum
                        // line therefore sees only the fields listed above it. For example, fields
                        // A (4 bytes) and B (2 bytes) before it give DataLength 6 and
                        // ContainingElemts "A | B".
                        if (!_ContainingCRCEmelents.ContainsKey(val.CRC_Type))
                        {
                            _crcdatalength.Add(val.CRC_Type, val.ValueLength);
                            _ContainingCRCEmelents.Add(val.CRC_Type, val._FeldName);
                        }
                        else
                        {
                            _crcdatalength[val.CRC_Type] += val.ValueLength;
                            _ContainingCRCEmelents[val.CRC_Type] += " | " + val._FeldName;
                        }
                        SelectedVlaue = new CardMemoryValueBase
                        {
                            StartPosition = val.StartPositionInBlock,
                            ValueLength = val.ValueLength,
                            ValueName = val._FeldName,
                            Crc_Type = val.CRC_Type,
                            Type = val.ValueType,
                            Values = val.getDefaultValues(),
                            StartPositionInData = (WholeCount.HasValue ? WholeCount.Value : 0) + val.StartPositionInBlock
                           
                        };
                        if (this.ContainingValues.ContainsKey(val.BlockNumber))
                        {
                            this.ContainingValues[val.BlockNumber].Add(SelectedVlaue.ValueName, SelectedVlaue);
                        }
                        else
                        {
                            Dictionary<string, CardMemoryValueBase> val_I = new Dictionary<string, CardMemoryValueBase>();
                            val_I.Add(SelectedVlaue.ValueName, SelectedVlaue);
                            this.ContainingValues.Add(val.BlockNumber, val_I);
                        }
                    }
                   
                }
                // Adds one more block after the loop. If WholeCount is still null it stays null.
                WholeCount += 16;
            }

            //zeilen als inputs liste anhängen ... damit man die zeilen auswählen kann die abgefragt /beschrieben werden sollen
            AddInputs();
        }

        /// <summary>
        /// Hinzufügen der einzelnen Werte, die auf der Karte gespeichert sind
        /// </summary>
        /// <param name="LineToInsert">Blocknummer des Wertes</param>
        /// <returns>true - Block ist neu und noch nicht vorhanden</returns>
        protected bool AddValueToMifare(byte LineToInsert)
        {
            // The first new block sets WholeCount to 0, and each further new block adds 16. For
            // example, blocks 4, 5, 6 start at 0, 16, 32. A repeated block number changes nothing.
            // Reading and writing use key B (key type 1).
            bool returnValue = false;

          
            Mifare_ClassicSectorBlocks toadd = new Mifare_ClassicSectorBlocks
            {
                StartPositionInData = this.WholeCount.HasValue?this.WholeCount.Value:0,
                BlockNumber = LineToInsert,
                ReadKey = keyB,
                ReadKeyArt=1 ,
                WriteKey = keyB ,
                WriteKeyArt=1 ,
                TrailerBlock_Settings_PCMC = SettingsTrailerBlock
            };
            toadd.SetAccessFromTrailerBlock(SettingsTrailerBlock);
            // Only one access block per sector, taken from the first block seen in that sector.
            if (!this._accessBlocks.ContainsKey(toadd.MifareSectorNr))
            {
                Mifare_ClassicSectorAccessBlocks acessBlock = new Mifare_ClassicSectorAccessBlocks
                {
                    BlockNumber = toadd.BlockNumber,
                    TrailerBlock_Settings_PCMC = this.SettingsTrailerBlock
                };

                acessBlock.SetAccessFromTrailerBlock(SettingsTrailerBlock);

                this._accessBlocks.Add(toadd.MifareSectorNr, acessBlock);
            }
            if (!this._CardBlocks_Read.ContainsKey(LineToInsert))
            {
                returnValue = true;
                
                if (!WholeCount.HasValue)
                {
                    WholeCount = 0;
                }
                else
                {
                    WholeCount += 16;
                    toadd.StartPositionInData = WholeCount.Value;
                }
                
                this._CardBlocks_Read.Add(toadd.BlockNumber, toadd);
            }


            return returnValue;

        }

        /// <summary>
        /// Erzeugung eine Bytearrays aus einem String
        /// </summary>
        /// <param name="Wert">string, der Inhalt der txm-Datei</param>
        /// <returns>Byteliste</returns>
        protected byte[] GetValueArrayFromFile(string Wert)
        {
            byte[] returnValue = new byte[0];
            //Split our string in multiple parts seperated by a blank
            string[] pieces = Wert.Split(new string[] { " " }, 20, StringSplitOptions.RemoveEmptyEntries);
            if (pieces != null)
            {
                returnValue = new byte[pieces.Length];
                //for each part we got we need to do the conversation from ASCII symbol to hex value
                for (int i = 0; i < pieces.Length; i++)
                {
                    byte b;
                    byte.TryParse(pieces[i], System.Globalization.NumberStyles.HexNumber, null, out b);
                    returnValue[i] = b;
                }
            }
            return returnValue;

        }

        /// <summary>
        /// Bekommt das gewünschte Capttion aus der txm-Datei heraus
        /// </summary>
        /// <param name="Caption">Caption, das gesucht wird</param>
        /// <returns>falls capttion nicht vorhanden leere Liste</returns>
        public List<string> getCaption(string Caption)
        {
            if (this.FileContent == null)
                return new List<string>();

            this.CaptionByteCount = 0;
            // Refilled on every call, so FillCardValues reads ByteList right after
            // getCaption("VALUES").
            this.ByteList = new List<TXM_VAlUELINE>();
            List<String> access = new List<string>();
            //Declare boolean which get active if caption is found
            bool found = false;
            //check each line if caption was found
            for (int count = 0; count < this.FileContent.Length; count++)
            {
                string value = this.FileContent[count].Trim();
                //if line is empty then do not check this line
                if (value == "")
                {
                    continue;
                }
                //look for Caption
                if (!found)
                {
                    //Caption not found check next line
                    if (value.ToLower() != "[" + Caption.ToLower() + "]")
                    {
                        continue;
                    }
                    //Caption was found
                    found = true;
                    continue;
                }
                //Caption was found
                //if next caption is reached then stop function
                if (value.StartsWith("["))
                    break;
                //if commentline is reached then do not parse it
                if (Regex.IsMatch(value, @"^[ \t]*[" + CommentCharacters + "]"))
                {
                    continue;
                }

                //Seperate key and value
                // Only [VALUES] holds value lines; an [INPUTS] line may carry "|" before its
                // default selection values.
                if ((value.Contains("|")) && (!value.StartsWith("HexBlockNr")) && Caption.ToLower() == "values")
                {
                    this.CaptionByteCount++;
                    if (value.Contains("|"))
                        this.ByteList.Add(new TXM_VAlUELINE(value.Replace("\t",""))); 
                }


                access.Add(value);
            }
            return access;
        }

        /// <summary>
        /// speichern einer Dravotor-txm-Datei unter einem neuen Namen. Inhalt wird über Variable memorytoWrite bereitgestellt
        /// </summary>
        /// <param name="Filename">Dateiname in der gespeichert werden soll</param>
        /// <param name="memoryToWrite">Speicher, der geschrieben werden soll</param>
        /// <returns>true - wenn alles geklappet hat</returns>
        public bool SaveTXM(string Filename, CardMemoryBaseMifare_Classic memoryToWrite)
        {
            // The [ACCESS] lines are fixed text, not taken from memoryToWrite. The Defaults column
            // is left empty, so values read back from this file have null Values.
            if (memoryToWrite.ContainingElements == null)
                return false;
            bool returnValue = true;
            string separator = "\t|\t";//empfohlenes Trennsymbol in der Legic Segment Dokumentation
            string textfile = "";
            //Zurücksetzen der Accssbits
            textfile = "[ACCESS]" + Environment.NewLine;
            // Four [ACCESS] lines, the count FillCardValues requires.
            textfile += "AC=FF 07 80 FF" + Environment.NewLine;
            textfile += "PROD_AC=FF 07 80 FF" + Environment.NewLine + "PROD_KEYA=FF FF FF FF FF FF" + Environment.NewLine + "PROD_KEYB=FF FF FF FF FF FF" + Environment.NewLine;
           
            textfile += "[VALUES]" + Environment.NewLine;
            //Aufschlüsselung der einzelnen textteile
            textfile += " HexBlockNr | Offset | Length | Name \t\t| CRC\t| Type \t\t| Defaults" + Environment.NewLine;

            try
            {//Erstellung des eigentlichen Segments

                foreach (var containingElement in memoryToWrite.ContainingElements)
                {

                    // The block number is written as "0x" plus two hex digits, the form
                    // BlockNumber parses back.
                    string hexNumber = "0x" + containingElement.Key.ToString("X2");
                    foreach (var containingElem in containingElement.Value)
                    {
                        StringBuilder sb = new StringBuilder();
                       
                        sb.Append(hexNumber+separator );
                        sb.Append(containingElem.Value.StartPosition.ToString()+separator);
                        sb.Append(containingElem.Value.ValueLength.ToString() + separator);
                        sb.Append(containingElem.Key+separator);
                        sb.Append(containingElem.Value.Crc_Type.ToString()+separator);
                        sb.Append(containingElem.Value.Type.ToString()+separator);
                        sb.Append(Environment.NewLine);
                        textfile += sb.ToString();
                    }
                   
                }
            }
            catch (Exception e)
            {
                // After an exception the partial text is still written, and the method still
                // returns true.
                Logging.Logger_Reader.WriteError(e);
            }
            if (textfile != string.Empty)
            {
                using (StreamWriter sw = new StreamWriter(Filename, false, Encoding.Default))
                {
                    sw.Write(textfile);
                }
            }
            return returnValue;

        }
        /// <summary>
        /// Enthält eine Zeile der txm-Profiledatei (Dravotor-ProfileDatei)
        /// </summary>
        protected class TXM_VAlUELINE
        {
            /// <summary>
            /// Blocknr
            /// </summary>
            private string _HexBlockNr = null;
            /// <summary>
            /// hex-Position des Wertes auf dem Block
            /// </summary>
            private string Offset = null;
            /// <summary>
            /// Länge des Wertes
            /// </summary>
            private string Length = null;
            /// <summary>
            /// Feldname
            /// </summary>
            public string _FeldName = null;
            /// <summary>
            /// Valuetype
            /// </summary>
            private string _ValueType = null;
            /// <summary>
            /// CRC-Typ 
            /// </summary>
            private string _CRC_Type = null;
            /// <summary>
            /// default werte des Feldes
            /// </summary>
            private string Defaults = null;
            /// <summary>
            /// Blocknr
            /// </summary>
            public byte BlockNumber
            {
                get
                {
                    // Strips "0x" and parses hex; with no column the result is 0.
                    if (_HexBlockNr != null)
                    {
                        _HexBlockNr = _HexBlockNr.Replace("0x", "");
                        return StringExtenstions.HexString_To_Byte(_HexBlockNr);
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Startposition im Block
            /// </summary>
            public byte StartPositionInBlock
            {
                get
                {
                    // The offset is parsed as decimal.
                    return StringExtenstions.DecString_To_Byte(Offset.Trim());
                }
            }
             /// <summary>
            /// Länge des Wertes
            /// </summary>
            public byte ValueLength
            {
                get
                {
                    byte btoreturn = 0;
                    byte.TryParse(Length, out btoreturn);
                    return btoreturn;
                }
            }
            /// <summary>
            /// Valuetype
            /// </summary>
            public string ValueType
            {
                get { return _ValueType.Trim(); }
            }
            /// <summary>
            /// CRC-Typ 
            /// </summary>
            public string CRC_Type
            {
                get { return _CRC_Type.Trim(); }
            }

            /// <summary>
            /// Konstruktor
            /// </summary>
            /// <param name="Line">Zeile der txm-Datei</param>
            public TXM_VAlUELINE(string Line)
            {
                string[] stringSeparators = new string[] { "|" };
                string[] Value = Line.Split(stringSeparators,StringSplitOptions.None);
              
                    // A line with fewer than seven columns throws IndexOutOfRangeException.
                    _HexBlockNr = Value[0];
                    Offset = Value[1];
                    Length = Value[2];
                    _FeldName = Value[3].Trim();
                    _CRC_Type = Value[4];
                    _ValueType = Value[5];
                    Defaults = Value[6];
              
            }
            /// <summary>
            /// Standardwert des Wertes
            /// </summary>
            /// <returns>Default Wert</returns>
            public byte[] getDefaultValues()
            {
                // An empty Defaults column gives null; otherwise the space-separated parts are
                // parsed as hex, with a failed part becoming 0.
                if (Defaults == string.Empty)
                {
                    return null;
                }
                else
                {
                    string[] stringSeparators = new string[] { " " };
                    string[] Buffer = Defaults.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                    byte[] Value = new byte[Buffer.Length];
                    for (int count = 0; count < Value.Length; count++)
                    {
                        byte temp = 0;
                        byte.TryParse(Buffer[count], System.Globalization.NumberStyles.HexNumber, null, out temp);
                        Value[count] = temp;
                    }
                    return Value;
                }
            }
        }
    }



}
