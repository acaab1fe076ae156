/*
 * Reads a sectioned text profile that describes card segments and builds value and CRC
 * descriptions for each segment; it can also write such a profile back from a CardMemoryLegic.
 * FillSegmentValues requires VERSION=2.00 in the [FILE] section and counts the [SEGMENTn]
 * captions. For each n, counting from 1, it builds the segment info from S_INFOn, the field values
 * from S_DATAn and the input list from DISPLAY_FIELDSn. Every section is read through getCaption,
 * which also refills the shared ByteList with that section's pipe-separated byte lines, so each
 * caller must use ByteList before the next getCaption call. WriteTxpFile writes the same layout,
 * so FillSegmentValues can read its output back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardReader.Logging;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using CardReader.Extenstions;
namespace CardReader.CardContent.Base.ValueStorageHandling
{
    /// <summary>
    /// FileContent, FillContent, CommentCharacters, CaptionByteCount, ContainingValues,
    /// Containingcrcs and InputNeeded come from SegmentCreator; the loading methods below fill the
    /// last three.
    /// </summary>
    public class Legic_CSW_TXP:SegmentCreator
    {
        /// <summary>
        /// Holds one byte line of a section, given as the text after '=' and split on '|' into
        /// columns.
        /// </summary>
        protected class TXP_ByteLine
        {
            /// <summary>
            /// Columns in order: position, field name, size, type, CRC group, endian, entry,
            /// display form, value. All are trimmed, and all stay null when the line has fewer than
            /// nine columns.
            /// </summary>
            string Byte = null;
            string _FeldName = null;
            string Groesse = null;
            string Type = null;
            string CRC = null;
            string Endian = null;
            string Entry = null;
            string Darst = null;
            string _Wert = null;

            byte _ByteWert = 0;

            public byte ByteWert { get { return _ByteWert; } }
            public string Feldname { get {return _FeldName; } }
            public string Wert { get { return _Wert; } }
            public string Typ { get { return Type; } }
            public string CRC_Type { get { return CRC; } }

            public byte Position
            {
         
                get
                {
                    byte b = 0;
                    // Read as decimal, so "0012" gives 12. Text that is not a number from 0 to 255
                    // gives 0, so any position past 255 reads back as 0.
                    byte.TryParse(Byte, out b);
                    return b;
                }
            }
            public byte ByteGroesse
            {
                get
                {
                    byte b = 0;
                    // Read as decimal; text that is invalid or over 255 gives 0.
                    byte.TryParse(Groesse , out b);
                    return b;
                }
            }
            public string Darstellung { get { return Darst; } }
           
            public TXP_ByteLine(string Line)
            {
                string[] stringSeparators = new string[] { "|" };
                // StringSplitOptions.None keeps empty columns, which lets a continuation line
                // written by WriteTxpFile keep an empty field name in column 1.
                string[] Value = Line.Split(stringSeparators , StringSplitOptions.None);
                if (Value.Length > 8)
                {
                    Byte = Value[0].Trim();
                    _FeldName = Value[1].Trim();
                    Groesse = Value[2].Trim();
                    Type = Value[3].Trim();
                    CRC = Value[4].Trim();
                    Endian = Value[5].Trim();
                    Entry = Value[6].Trim();
                    Darst = Value[7].Trim();
                    _Wert = Value[8].Trim();
                    // A value with a lowercase 'h', such as "1Fh" written by WriteTxpFile, goes to
                    // the hex parser. Anything else is read as decimal, and a failed TryParse
                    // leaves 0.
                    if (_Wert.Contains("h"))
                    {
                        _ByteWert = StringExtenstions.HexString_To_Byte(_Wert);
                    }
                    else
                         byte.TryParse(_Wert, out _ByteWert);

                  
                }
            }

        }
        /// <summary>
        /// Regex für Überprüfung von Segmenten
        /// </summary>
        Regex regSegmentIdentifiere = new Regex(@"^[ \t]*(\[SEGMENT(?<caption>([^\]])+)\]){1}$");

        /// <summary>
        /// Gesamtgröße der Karte
        /// </summary>
        public int WholeLEngthOfDataToRead = 0;

        /// <summary>
        /// liste aller Karteninformationen eines Txp-Datensatzes
        /// </summary>
        public List<LegiCardSegment> segmentlist = new List<LegiCardSegment>();

        /// <summary>
        /// Zeilen der zuletzt gelesenen Caption
        /// </summary>
        private List<TXP_ByteLine> ByteList = new List<TXP_ByteLine>();

        protected int ValueStartInWholeData = 0;

     
        /// <summary>
        /// Konstruktor
        /// </summary>
        public Legic_CSW_TXP()
        {
            // Replaces the inherited regCaption with a pattern for an optionally indented
            // bracketed caption, followed by the inherited regCommentStr pattern up to the end of
            // the line.
            regCaption = new Regex(@"^[ \t]*(\[(?<caption>([^\]])+)\]){1}" + regCommentStr + "$");
        }
        /// <summary>
        /// errechnet die Anzahl an Segmenten in der TXP-Datei
        /// </summary>
        /// <returns>Anzahl der Segmente</returns>
        protected int GetSegmentCount()
        {
            int i = 0;
            for (int count = 0; count < this.FileContent.Length; count++)
            {
                string txpCaption = this.FileContent[count];
                // Checks the raw line: optional blanks, then "[SEGMENT", at least one more
                // character and "]", with nothing after it. The count serves as the highest
                // segment number, so segments must be numbered 1 to n without gaps.
                Match matchIdentifier = regSegmentIdentifiere.Match(this.FileContent[count]);
                if (matchIdentifier.Success)
                    i++;
            }
            return i;
        }

        /// <summary>
        /// ließt aus der txp-datei alle Informationen heraus
        /// </summary>
        /// <param name="FileName">Dateiname, der eingelesen werden soll</param>
        public void FillSegmentValues(string FileName)
        {
            //Einlesen der txp-Datei
            if (!this.FillContent(FileName))
            {
                // FillContent loads FileContent; if it fails, nothing is parsed and segmentlist
                // stays as it was.
                return;
            }
            //Version des txp-Datei muss 2.00 entsprechen, sonst funktionierts nicht
            SortedList<string, string> fileChapter = this.getCaption("FILE");
            Assembly assembly = Assembly.GetExecutingAssembly();
            string txpVersion;
            // The key is looked up in the SortedList built by getCaption, so it must read exactly
            // VERSION before '='. A missing key, or any value other than 2.00, ends the load with
            // no segments.
            if (!fileChapter.TryGetValue("VERSION", out txpVersion))
            {
                return;
            }
            //falls nicht, brechen wir ab
            if (txpVersion != "2.00")
            {
                return;
            }
            //lesen der eigentlichen Werte
            int SegmentCount = this.GetSegmentCount();
            if (SegmentCount > 0)
            {
                try
                {
                    // Segment numbers start at 1 to match the captions. ContainingValues and
                    // Containingcrcs are keyed by n-1, and InputNeeded by n.
                    for (int i = 1; i <= SegmentCount; i++)
                    {
                        LegiCardSegment segment = new LegiCardSegment();
                        LegicCardSegmentInformation? segmentinfo = this.GetSegmentInfo(i);
                        if (!segmentinfo.HasValue)
                        {
                            continue;
                        }
                        segment.Info = segmentinfo.Value;
                        // This runs before WholeLEngthOfDataToRead is advanced, so each field's
                        // StartPositionInData is this segment's start plus its byte position.
                        // Example: a first segment with S_DATA_LEN=20 makes the second start at
                        // 20, so a field at byte 3 there lands at 23.
                        this.addSegmentValues(i);
                        segment.SegmentEntire_Start = this.WholeLEngthOfDataToRead;
                        this.segmentlist.Add(segment);
                        // AddInputs reads ContainingValues[i-1], which addSegmentValues adds only
                        // when the segment has at least one named field. Without one, the lookup
                        // throws for any listed display field, and the catch below ends the
                        // remaining segments.
                        this.AddInputs(i);
                        WholeLEngthOfDataToRead = WholeLEngthOfDataToRead + segment.Info.DataLength;
                    }
                }
                catch (Exception exp)
                {
                    // An exception from any step is logged and stops the loop; segments already
                    // added stay in segmentlist.
                    Logging.Logger_Reader.WriteError(exp);
                }
            }
        }

        /// <summary>
        /// Ermittlung welche Eingabefelder beim Beschreiben der Karte auszufüllen sind
        /// </summary>
        /// <param name="SegmentNr">Segmentnummer</param>
        protected void AddInputs(int SegmentNr)
        {
            Dictionary<string, CardMemoryValueBase> Inputneeded = new Dictionary<string, CardMemoryValueBase>();
            SortedList<string, string> itemList = this.getCaption("DISPLAY_FIELDS" + SegmentNr);
            foreach (KeyValuePair<string, string> item in itemList)
            {
                // Each entry value names a field, optionally followed by '|' and default
                // selections separated by ';'. For example, "Tarif|1;2;3" gives the name Tarif and
                // the defaults 1, 2 and 3. The name is not trimmed, so a blank before '|' keeps it
                // from matching.
                string Valuename = item.Value;
                if (item.Value.Contains("|"))
                {
                    string[] anzeige = { "|" };
                    string[] defaultSelectionValuesStr = item.Value.Split(anzeige, StringSplitOptions.RemoveEmptyEntries);
                    Valuename = defaultSelectionValuesStr[0];
                }
                // A name that is not among this segment's values is skipped without error; a name
                // listed twice makes Inputneeded.Add throw.
                bool containsValue = this.ContainingValues[SegmentNr - 1].ContainsKey(Valuename);
                if (containsValue)
                {
                    CardMemoryValueBase selectedCard = this.ContainingValues[SegmentNr - 1][Valuename];
                    if (item.Value.Contains("|"))
                    {
                        string[] anzeige = { "|" };
                        string[] defaultSelectionValuesStr = item.Value.Split(anzeige, StringSplitOptions.RemoveEmptyEntries);
                        if (defaultSelectionValuesStr.Length > 1)
                        {
                            string[] semicolon = { ";" };
                            defaultSelectionValuesStr = defaultSelectionValuesStr[1].Split(semicolon, StringSplitOptions.RemoveEmptyEntries);
                            // The defaults are set on the value object itself, so the same object
                            // held in ContainingValues carries them as well.
                            selectedCard.DefaultValueSelection = defaultSelectionValuesStr;
                        }
                    }
                   
                    Inputneeded.Add(Valuename, selectedCard);
                }
            }
            this.InputNeeded.Add(SegmentNr, Inputneeded);
        }

        /// <summary>
        /// hinzufügen von eintelnen Werten einer Karte
        /// </summary>
        /// <param name="SegmentNr">Segmentnummer</param>
        protected void addSegmentValues(int SegmentNr)
        {
            // lastValue is the field still collecting bytes; it is stored only when the next named
            // line or the end of the list is reached.
            CardMemoryValueBase lastValue = null;
            // StartOffset is where the current CRC group began: the position of the first named
            // line whose CRC column differs from the line before.
            byte StartOffset = 0;
            string CRC_Typ = string.Empty;

            // The call refills ByteList with the byte lines of S_DATAn in file order, and the loop
            // below walks that list.
            SortedList<string, string> itemList = this.getCaption("S_DATA" + SegmentNr);

           
            Dictionary<string, CardMemoryValueBase> segmentValues = new Dictionary<string, CardMemoryValueBase>();
            List<CardMemoryCrcBase> crcValues = new List<CardMemoryCrcBase>();
            List<byte> currentBytes = new List<byte>();
            List<string> groupnames = new List<string>();
            foreach (TXP_ByteLine value in this.ByteList)
            {
                // A line with an empty field name is a continuation byte of the current field.
                // Unnamed lines before the first named one stay in currentBytes and become the
                // first field's leading bytes.
                if (!(value.Feldname != string.Empty))
                {
                    currentBytes.Add(value.ByteWert);
                    continue;
                }
                // A change in the CRC column starts a new group at this line's position, so the
                // data a CRC covers must have the same CRC column value as the CRC line itself.
                if (CRC_Typ != value.CRC_Type)
                {
                    StartOffset = value.Position;
                    CRC_Typ = value.CRC_Type;
                }
             
                // Closes the previous field: its collected bytes become Values and it is stored
                // under its name, so a field name repeated within one section throws.
                if (lastValue != null)
                {
                    lastValue.Values = currentBytes.ToArray();
                    groupnames.Add(lastValue.ValueName);
                    if (lastValue.GetType() == typeof(CardMemoryCrcBase))
                    {
                        crcValues.Add((CardMemoryCrcBase)((object)lastValue));
                    }

                    segmentValues.Add(lastValue.ValueName, lastValue);
                    currentBytes = new List<byte>();
                }
                //wenn der Wert eine CRC-Pürüfung ist dann ein CardMemoryValueCrk anlegen
                //CardMemoryValueCrc enthält zusätzlich noch die Informationen zu den Werten über die die crc erstellt werden muss
                if (CardMemoryCrcBase.IsKnownCRC(value.Typ))
                {
                    // ValueLength is 2 when the type contains "16" and 1 otherwise. Example: data
                    // at bytes 0 to 4 and a CRC at byte 5, all with CRC column 1, give the CRC
                    // DataStart 0 and DataLength 5. A CRC line with a CRC value of its own gets
                    // DataLength 0.
                    lastValue = new CardMemoryCrcBase
                    {
                        Darstellung = value.Darstellung,
                        ValueLength = (byte)((!value.Typ.Contains("16")) ? 1u : 2u),
                        CRCType = 1,
                        Type = value.Typ,
                        isNotStatic = value.Typ.ToLower().StartsWith("in"),
                        StartPosition = value.Position,
                        DataLength = (byte)(value.Position - StartOffset),
                        Crc_Type = value.CRC_Type,
                        ValueName = value.Feldname,
                        DataStart = StartOffset,
                        StartPositionInData = this.WholeLEngthOfDataToRead + value.Position
                    };
                }
                else
                {
                    // isNotStatic is set when the type starts with "in", in any letter case.
                    lastValue = new CardMemoryValueBase
                    {
                        Darstellung = value.Darstellung,
                        Type = value.Typ,
                        isNotStatic = value.Typ.ToLower().StartsWith("in"),
                        StartPosition = value.Position,
                        ValueLength = value.ByteGroesse,
                        ValueName = value.Feldname,
                        StartPositionInData = this.WholeLEngthOfDataToRead + value.Position,
                        Crc_Type = ""
                    };
                }
                // The named line's own value becomes the first byte of the new field, so the
                // length of Values follows the number of lines, not the size column.
                currentBytes.Add(value.ByteWert);
            }
            // Without any named line, nothing is stored for this segment.
            if (lastValue == null)
            {
                return;
            }
            // segmentCrcs refers to the same list as crcValues, so the CRC added just below is
            // also part of what Containingcrcs receives.
            List<CardMemoryCrcBase> segmentCrcs = crcValues;
            lastValue.Values = currentBytes.ToArray();
            if (lastValue.GetType() == typeof(CardMemoryCrcBase))
            {
                crcValues.Add((CardMemoryCrcBase)((object)lastValue));
            }


            segmentValues.Add(lastValue.ValueName, lastValue);
            // Both entries are keyed by the zero-based segment index.
            this.Containingcrcs.Add(SegmentNr - 1, segmentCrcs);
            this.ContainingValues.Add(SegmentNr - 1, segmentValues);
        }

        /// <summary>
        /// schreibt die im Programm geänderten Werte in eine neue txp-Datei
        /// Feldname,Typ, usw des neuen Segments wird von der Variablen memorytoWrite übernommen
        /// </summary>
        /// <param name="Filename">Dateiname</param>
        /// <param name="memoryToWrite">Speicher, der geschrieben werden soll</param>
        /// <returns>true - wenn alles funktioniert hat</returns>
        public bool WriteTxpFile(string Filename, CardMemoryLegic memoryToWrite)
        {
            // Without _origCardSegments nothing is written and false is returned.
            if (memoryToWrite._origCardSegments == null)
                return false;
            bool returnValue = true;
            string separator = "\t|\t";//empfohlenes Trennsymbol in der Legic Segment Dokumentation
            string textfile = "";
            //Anfang der Datei
            textfile = "[FILE]" + Environment.NewLine;
            // WICHTIG -> VERSION muss 2.00 sein, sonst wird die Datei beim Einlesen verworfen
            textfile += "VERSION=2.00" + Environment.NewLine;
            textfile += Environment.NewLine;


            try
            {
                // counter numbers the SEGMENT, S_INFO and S_DATA captions from 1, and counter-1
                // selects the matching entry of ContainingElements, so segments and element groups
                // must be in the same order.
                int counter = 1;

                //Erstellung des eigentlichen Segments
                foreach (var segment in memoryToWrite._origCardSegments )
                {
                    textfile += "[SEGMENT" + counter + "]" + Environment.NewLine;
                    // GetSegmentName reads this line back and takes the text after the first ':'.
                    textfile += "H01=Segmentname : " + segment.Info.SegmentName + Environment.NewLine;
                    textfile += Environment.NewLine;
                    textfile += "[S_INFO" + counter + "]" + Environment.NewLine;
                    textfile += " S_TYPE=DATA" + Environment.NewLine;
                    textfile += "S_DATA_LEN=" + segment.Info.DataLength + Environment.NewLine;
                    textfile += "S_NUM=0" + Environment.NewLine;
                    textfile += "S_OL=7" + Environment.NewLine;
                    textfile += "S_DATA_WRP=" + segment.Info.Data_WRP + Environment.NewLine;
                    textfile += "S_CRYPT=" + segment.Info.Cryption + Environment.NewLine;
                    textfile += "S_WRC=" + segment.Info.WRC_Level + Environment.NewLine;
                    textfile += "S_RD=" + segment.Info.ReadProtection + Environment.NewLine;
                    textfile += Environment.NewLine;

                    textfile += "[S_DATA" + counter + "]" + Environment.NewLine;
                    //Aufschlüsselung der einzelnen Felder im Legic Segment
                    textfile += ":....=Byte|Feldname|Groesse|Typ|CRC|endian|entry|Darst.|Wert |Kommentar" + Environment.NewLine;

                    // tempCounter numbers every byte line of the segment from 0, across all of its
                    // fields.
                    int tempCounter = 0;
                    foreach (var legicValue in memoryToWrite.ContainingElements[counter-1])
                    {
                        // A named line has nine columns plus a trailing separator: position, name,
                        // size, type, CRC group, the fixed big and none, display form, then the
                        // first value byte.
                        textfile = textfile + "A" + GetByteNr(tempCounter) + "=" + GetByteNr(tempCounter) + separator;
                        tempCounter++;
                        textfile += legicValue.Key + separator;
                        textfile += legicValue.Value.ValueLength + separator;
                        textfile += legicValue.Value.Type + separator;
                        textfile += legicValue.Value.Crc_Type + separator;
                        textfile += ("big" + separator + "none" + separator);
                        textfile += legicValue.Value.Darstellung + separator;
                        if (legicValue.Value.Values != null)
                        {
                            if (legicValue.Value.Values.Length>0)
                            {
                                // Each byte is written as two hex digits plus 'h', so 31 becomes
                                // "1Fh", which TXP_ByteLine parses back as hex.
                                textfile += legicValue.Value.Values[0].ToString("X2") + "h" + separator + Environment.NewLine;
                                // Every further byte gets its own line with columns 1 to 7 empty,
                                // which addSegmentValues reads as a continuation of this field.
                                for (int valueCount = 1; valueCount < legicValue.Value.Values.Length; valueCount++)
                                {
                                    textfile = textfile + "A" + GetByteNr(tempCounter) + "=" + GetByteNr(tempCounter) + separator;
                                    tempCounter++;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += separator;
                                    textfile += legicValue.Value.Values[valueCount].ToString("X2") + "h" + separator + Environment.NewLine;
                                }
                            }
                            else
                            {
                                // A field with no bytes still gets one line with 00h, so it reads
                                // back with a single zero byte.
                                textfile += "00h" + separator + Environment.NewLine;
                            }
                        }
                        else
                            textfile += "00h" + separator + Environment.NewLine;
                    }
                    counter++;
                }

            }
            catch (Exception e)
            {
                // The exception is logged and the text built so far is still written; returnValue
                // stays true.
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
        /// ermittlung der korrekten Bytepositionen als String
        /// <example> Byte 1 = "A01" durch Rückgabe von "001"</example>
        /// </summary>
        /// <param name="Zaehler">Zähler für die Policy in der XML-Datei Byte1, Byte2,Byte3,usw...</param>
        /// <returns>Text für die Zählung in der TXM-Legic-Datei</returns>
        protected string GetByteNr(int Zaehler)
        {
            // Pads to four digits below 1000: 5 gives "0005", 42 gives "0042" and 123 gives
            // "0123", while 1000 gives "01000".
            string returnValue = "";
            if ((Zaehler >= 10) && (Zaehler < 100))
            {
                returnValue = "00";
            }
            else if (Zaehler < 10)
            {
                returnValue = "000";
            }
            else if (Zaehler >= 100)
            {
                returnValue = "0";
            }
            return returnValue+ Zaehler;
        }


        /// <summary>
        /// auslesen der Karteninformationen des Segments
        /// </summary>
        /// <param name="SegmentNR">Segmentnummer</param>
        /// <returns>Informationen des Segments</returns>
        protected LegicCardSegmentInformation? GetSegmentInfo(int SegmentNR)
        {
            LegicCardSegmentInformation s = new LegicCardSegmentInformation();

            s.SegmentName = GetSegmentName(SegmentNR.ToString());

            SortedList<string, string> itemList = this.getCaption("S_INFO" + SegmentNR);
            int ByteCount = this.CaptionByteCount;
            s.Type = 0x40;
            s.DataLength = GetValue(itemList, "S_DATA_LEN");
            s.Cryption = GetValue(itemList, "S_CRYPT");
            s.Data_WRP = GetValue(itemList, "S_DATA_WRP");
            s.ReadProtection = GetValue(itemList, "S_RD");
            s.WRC_Level = GetValue(itemList, "S_WRC");

            // Stamp collects the value byte of each '|' line of S_INFOn in file order, taken from
            // the ByteList that getCaption has just filled; a line with fewer than nine columns
            // adds 0.
            List<byte> TotalStampBytes = new List<byte>();
            foreach (var val in this.ByteList)
            {
                TotalStampBytes.Add(val.ByteWert);
            }
            s.Stamp = TotalStampBytes.ToArray();
            s.StampString = s.Stamp.ByteArray_To_HexString_X2();
            return s;
        }

        /// <summary>
        /// Auslesen des Segmentnames
        /// </summary>
        /// <param name="SegmentNr">Segmentnummer</param>
        /// <returns>Segmentname</returns>
        protected string GetSegmentName(string SegmentNr)
        {
            bool found = false;
            string Cryption = string.Empty;
            for (int count = 0; count < this.FileContent.Length; count++)
            {
                string value = this.FileContent[count].Trim();
                if (value == "")
                {
                    continue;
                }
                if (!found)
                {
                    // The same caption match as in getCaption, with SegmentNr added after SEGMENT.
                    if (value.ToLower() != "[" + "SEGMENT".ToLower() + SegmentNr + "]")
                    {
                        continue;
                    }
                    found = true;
                    continue;
                }
                if (value.StartsWith("["))
                    break;
                // Every non-empty line in the section must contain '='; a line without it makes
                // Buffer[1] throw.
                string[] Buffer = value.Split(new char[] { '=' });
                // Example: "H01=Segmentname : Kantine" yields "Kantine". Only the text between the
                // first and second ':' is kept, a later matching line replaces an earlier one, and
                // with no match the result is empty.
                if (Buffer[1].StartsWith("Segmentname"))
                {
                    string[] Line = Buffer[1].Split(new char[] { ':' });
                    Cryption = Line[1].Trim();
                }
            }
            return Cryption;
        }

        /// <summary>
        /// Bekommt das gewünschte Capttion aus der txp-Datei heraus
        /// </summary>
        /// <param name="Caption">Caption, das gesucht wird</param>
        /// <returns>falls capttion nicht vorhanden leere Liste</returns>
        public SortedList<string, string> getCaption(string Caption)
        {
            // CaptionByteCount and ByteList are reset on every call, even when nothing is loaded,
            // so they always describe the last caption requested.
            this.CaptionByteCount = 0;
            this.ByteList = new List<TXP_ByteLine>();
            SortedList<string, string> access = new SortedList<string, string>();
            //Declare boolean which get active if caption is found
            bool found = false;
            //if no content was loaded then exit
            if (this.FileContent == null)
                return access;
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
                        // The trimmed line is compared with "[caption]" ignoring case, so any text
                        // after ']' prevents a match. A missing caption returns an empty list.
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
                string[] Buffer = value.Split(new char[] { '=' });
                // The value is the text between the first and second '='. A value containing '|'
                // counts as a byte line, but keys starting with "H" are only counted and kept out
                // of ByteList.
                if (Buffer[1].Contains("|"))
                {
                    this.CaptionByteCount++;
                    if (!Buffer[0].StartsWith("H"))
                        this.ByteList.Add(new TXP_ByteLine(Buffer[1]));
                }

               
                // Every remaining line is also stored by key. SortedList orders entries by key
                // rather than by file position, and it throws on a duplicate key.
                access.Add(Buffer[0], Buffer[1]);
            }
            return access;
        }
    }

}
