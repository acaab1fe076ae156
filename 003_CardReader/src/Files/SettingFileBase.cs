using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CardReader.Logging;

namespace CardReader.Files
{

    /// <summary>
    /// Base for INI-style settings files: holds the file as a list of non-empty lines and edits
    /// that list in place, so comments and line order survive a load/save cycle.
    /// </summary>
    public class SettingFileBase
    {
        #region constants

        /// <summary>
        /// Constant for default file extension .ini
        /// </summary>
        protected const string _FILEX = ".ini";
        #endregion

         #region Properties
         /// <summary>
         /// Is true if something is loded
         /// </summary>
        public bool ContainLines
        {
            get { return this._ContainLines; }
            set { this._ContainLines = value; }
        }

        /// <summary>
        /// Lines of Inifile in a List
        /// </summary>
        public List<String> IniLines
        {
            get { return this.lines; }
            set { this.lines = value; }
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Is true if something is loded
        /// </summary>
        protected Boolean _ContainLines = false;
       
        /// <summary>
        /// Lines of Inifile in a List
        /// </summary>
        protected List<String> lines = new List<String>();
        /// <summary>
        /// Filename for Saving
        /// </summary>
        protected String FileName = "";
        /// <summary>
        /// Comment Characters.
        /// </summary>
        protected String CommentCharacters = "#;";
        /// <summary>
        /// Regex for Comments
        /// </summary>
        protected string regCommentStr = "";
        /// <summary>
        /// Regex for Entries
        /// </summary>
        protected Regex regEntry = null;
        /// <summary>
        /// is true if commands in comments are allowed
        /// </summary>
        protected Boolean CaptionCommandsAllowed = false;
        /// <summary>
        /// Regex for Captions
        /// </summary>
        protected Regex regCaption = null;

        #endregion


        #region open/load functions
        /// <summary>
        /// default-contructor
        /// </summary>
        public SettingFileBase()
        {
            // Optional trailing comment group that both regexes share. Any character in
            // CommentCharacters starts it, so changing that field after construction does not
            // update these regexes.
            regCommentStr = @"(\s*[" + CommentCharacters + @"](?<comment>.*))?";
            // An entry is a key without '=' and a value without '=' or a comment character. So a
            // value that contains '#' or ';' is split into value and comment.
            regEntry = new Regex(@"^[ \t]*(?<entry>([^=])+)=(?<value>([^=" + CommentCharacters + "])+)" + regCommentStr + "$");
            regCaption = new Regex(@"^[ \t]*(\[(?<caption>([^\]])+)\]){1}" + regCommentStr + @"$");
        }

        /// <summary>
        /// Replaces the current lines with the given text. Nothing is read from disk and FileName
        /// is not changed, so a later Save still writes to the previous file.
        /// </summary>
        public bool LoadFromString(string FileContent)
        {
            bool success = false;
            lines.Clear();
            try
            {
                 // Splits only on Environment.NewLine, so on Windows a bare "\n" does not break a
                 // line. Lines that are completely empty are dropped, but lines holding only
                 // spaces are kept.
                 var strLines = FileContent.Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
                // load file into string List
                lines = new List<string>(strLines);
                success = true;
            }
            catch (Exception ex) { Logger_Reader.WriteError(ex); }
            finally
            {
                // ContainLines is recalculated even after an exception, so it always reflects what
                // is actually in the list.
                if (lines!=null) {_ContainLines = lines.Count > 0;}
            }

            return success;
        }
        /// <summary>
        /// constructor with preload
        /// </summary>
        /// <param name="filename"> name of the preload</param>
        public SettingFileBase(String filename)
            : this()
        {
            LoadFile(filename);
        }

        /// <summary>
        /// Load a INI file depending on projecttype
        /// </summary>
        /// <param name="filebegin">Filename Before underline</param>
        /// <param name="project">Filename behind underline</param>
        /// <param name="folder">Directory for settings</param>
        protected void LoadFileFallback(string filebegin, string project, string folder)
        {
            Boolean success = false;
            string realfilename = Path.Combine(folder, filebegin + _FILEX);

            // A null project is not equal to String.Empty, so null also takes the project-specific
            // branch, which produces "<filebegin>_.ini".
            if (project != String.Empty)
            {
                String projexterndfile = Path.Combine(folder, filebegin + "_" + project + _FILEX);
                success = LoadFile(projexterndfile);
                if (!success)
                {
                    LoadFile(realfilename);
                }
            }
            else
            {
                LoadFile(realfilename);
            }
            if (lines != null) { _ContainLines = lines.Count > 0;}
        }
        /// <summary>
        /// Loads the Content of a Textfile in the filelist and names the settingfile
        /// </summary>
        /// <param name="filename"></param>
        public Boolean LoadFile(string filename)
        {
            Boolean success = false;
            lines.Clear();
            FileName = filename;
            if (!File.Exists(filename))
            {
                return false;
            }

            try
            {
                // Read with the system ANSI code page. A StreamReader still detects a byte order
                // mark, so files written by Save in UTF-16 are read back correctly.
                using (StreamReader sr = new StreamReader(FileName, Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        // Trailing whitespace is removed and empty lines are skipped. Blank lines
                        // in the file are therefore lost on Save.
                        string linecontent = sr.ReadLine().TrimEnd();
                        if (linecontent != String.Empty) lines.Add(linecontent);
                    }
                    success = true;

                }
            }
            catch (Exception ex) { Logger_Reader.WriteError(ex); }
            finally
            {
                if (lines != null) { _ContainLines = lines.Count > 0;}
            }

            return success;
        }

        #endregion

        #region other functions
        /// <summary>
        /// returns filename
        /// </summary>
        public string fileName
        {
            set { FileName = value; }
            get { return FileName; }
        }

        /// <summary>
        /// gets directory of filename
        /// </summary>
        public string getDirectory()
        {
            return Path.GetDirectoryName(FileName);
        }


        /// <summary>
        /// searches caption line
        /// </summary>
        /// <param name="Caption"></param>
        /// <param name="CaseSensitive"></param>
        /// <returns></returns>
        protected int SearchCaptionLine(String Caption, Boolean CaseSensitive)
        {
            if (!CaseSensitive) Caption = Caption.ToLower();

            for (int i = 0; i < lines.Count; i++)
            {
                string temp = lines[i].Trim();
                if (temp != "")
                {
                    if (!CaseSensitive) temp = temp.ToLower();
                    if (temp == "[" + Caption + "]") return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// searches entry line
        /// </summary>
        /// <param name="Caption"></param>
        /// <param name="Entry"></param>
        /// <param name="CaseSensitive"></param>
        /// <returns></returns>
        protected int SearchEntryLine(String Caption, String Entry, Boolean CaseSensitive)
        {
            // check for Case
            if (!CaseSensitive)
            {
                Entry = Entry.ToLower();
                Caption = Caption.ToLower();
            }
            // search caption for entry
            int CaptionPos = SearchCaptionLine(Caption, false);
            if (CaptionPos < 0) return -1;

            for (int i = CaptionPos + 1; i < lines.Count; i++)
            {
                string temp = lines[i].Trim();
                if (temp != "")
                {
                    if (!CaseSensitive) temp = temp.ToLower();
                    if (temp.StartsWith("[")) return -1;
                    if (Regex.IsMatch(temp, @"^[ \t]*[" + CommentCharacters + "]")) continue;
                    // The key must be followed directly by '='. "key = v" is not found for "key",
                    // but "key=v" is.
                    if (temp.StartsWith(Entry + "=")) return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// gets Value from Entry
        /// </summary>
        /// <param name="Caption"></param>
        /// <param name="Entry"></param>
        /// <param name="CaseSensitive"></param>
        /// <returns></returns>
        public String getValue(String Caption, String Entry, Boolean CaseSensitive = true)
        {
            int EntryPos = SearchEntryLine(Caption, Entry, CaseSensitive);

            if (EntryPos >= 0)
            {
                int pos = lines[EntryPos].IndexOf("=");
                // The '=' of a trailing comment is not special here, so "a=1 ;x" returns "1 ;x".
                if (pos < 0) return "";
                else return lines[EntryPos].Substring(pos + 1).Trim();
            }
            else
                return "";
        }

        /// <summary>
        /// sets a entry in settingfile
        /// </summary>
        /// <param name="Caption"></param>
        /// <param name="Entry"></param>
        /// <param name="Value"></param>
        /// <param name="CaseSensitive"> case sensitiv</param>
        /// <param name="EmptyValue"> allows inserst of empty string</param>
        /// <returns></returns>
        public bool setValue(String Caption, String Entry, String Value, Boolean CaseSensitive, Boolean EmptyValue=true)
        {
            if (!EmptyValue && (Value == string.Empty || Value == null))
            {
                return true;
            }


            // With CaseSensitive false, the caption and entry are written in lower case, not in
            // the case the caller passed.
            if (!CaseSensitive)
            {
                Entry = Entry.ToLower();
                Caption = Caption.ToLower();
            }
            int commentpos = -1;
           
            // Search Caption
            int CaptionPos = SearchCaptionLine(Caption, false);

            // A missing caption is appended at the end of the file together with the entry.
            if (CaptionPos < 0)
            {
           
                // Caption not found
                lines.Add("[" + Caption + "]");
                lines.Add(Entry + "=" + Value);
                return true;
            }

            // Search Entry
            int EntryPos = SearchEntryLine(Caption, Entry, CaseSensitive);

            // Walks the caption's block. A following caption means the entry is absent, and it is
            // inserted just before that caption.
            for (int i = CaptionPos + 1; i < lines.Count; i++)
            {
                string temp = lines[i].Trim();
                if (!CaseSensitive) temp = temp.ToLower();
                if (temp == "") { continue; }

                // New Caption
                if (temp.StartsWith("["))
                {
                    lines.Insert(i, Entry + "=" + Value);
                    return true;
                }

                // Commented Entry has same Value as new Value 
                if (EntryPos < 0 && Regex.IsMatch(temp, @"^[ \t]*[" + CommentCharacters + "]"))
                {
                    // Drops only the first comment character. "## a=1" leaves "# a=1". The key must
                    // end at '=' or the line end, so "#beeptime=1" is no comment of "beep".
                    String new_temp = temp.Substring(1).Trim();
                    if (Regex.IsMatch(new_temp, "^" + Regex.Escape(Entry) + @"\s*(=|$)"))
                    {
                        int VPos = new_temp.IndexOf("=");
                        if (VPos > 0)
                        {
                            if (Value == new_temp.Substring(VPos + 1).Trim())
                            {
                                lines[i] = new_temp;
                                return true;
                            }
                        }
                        // Last Comment without Value
                        commentpos = i;
                    }
                    continue;
                }

                // Found Entry - set value; "beeplocation=2" is not the entry "beep"
                if (Regex.IsMatch(temp, "^" + Regex.Escape(Entry) + @"\s*(=|$)"))
                {
                    lines[i] = Entry + "=" + Value;
                    return true;
                }
            }

            // Entry not found, add new entry
            if (commentpos > 0)
                lines.Insert(commentpos + 1, Entry + "=" + Value);
            else
                lines.Insert(CaptionPos + 1, Entry + "=" + Value);
            return true;
        }

        /// <summary>
        /// gets caption entries
        /// </summary>
        /// <param name="Caption"></param>
        /// <returns>List of entries</returns>
        public SortedList<String, String> getCaption(String Caption)
        {
            int DeclaredEntries = 0;

            SortedList<String, String> SL = new SortedList<String, String>();

            Boolean Fnd = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string temp = lines[i].Trim();
                if (temp == "") { continue; }

                if (!Fnd)
                {
                    if (temp.ToLower() == "[" + Caption.ToLower() + "]")
                    {
                        Fnd = true;
                        continue;
                    }
                }
                else
                {
                    if (temp.StartsWith("["))
                    {
                        break;
                    }
                    // Comment lines are returned only when CaptionCommandsAllowed is set. In that
                    // case the comment character stays part of the key.
                    if (Regex.IsMatch(temp, @"^[ \t]*[" + CommentCharacters + "]") && !CaptionCommandsAllowed) continue;
                    int tempdelimiter = temp.IndexOf("=");
                    if (tempdelimiter < 0)// if only code no cvalue
                    {
                        // SortedList.Add throws on a duplicate key, so a repeated line without '='
                        // aborts the call.
                        SL.Add(temp, "");
                    }
                    else
                    {
                        if (CaptionCommandsAllowed)
                        {
                            string templeft = temp.Substring(0, tempdelimiter).Trim();
                            string checkvalue;
                            // if more then one line with same command in commented block
                            if (SL.TryGetValue(templeft, out checkvalue))
                            {
                                // With comments allowed, a repeated key gets a running number
                                // appended, e.g. "k", "k0", "k1", so every line is kept. The
                                // number is shared across all keys of the call.
                                templeft = templeft + DeclaredEntries;
                                DeclaredEntries++;// and both will be returnet
                            }
                            // if comment is part of caption
                            SL.Add(templeft, temp.Substring(tempdelimiter + 1).Trim());
                        }
                        else
                        {
                            if(!SL.ContainsKey(temp.Substring(0, tempdelimiter).Trim()))
                            {
                                SL.Add(temp.Substring(0, tempdelimiter).Trim(), temp.Substring(tempdelimiter + 1).Trim());
                            }
                            else
                            {
                                SL[temp.Substring(0, tempdelimiter).Trim()] = temp.Substring(tempdelimiter + 1).Trim();
                            }
                        }
                    }
                }
            }
            return SL;
        }
        /// <summary>
        /// gets List of caption entries
        /// </summary>
        /// <param name="Caption"></param>
        /// <param name="WithCommend"></param>
        /// <returns>Commands and Values</returns>
        public SortedList<String,String> getCaption(String Caption, Boolean WithCommend)
        {
            CaptionCommandsAllowed = true;
            SortedList<String, String> SL = getCaption(Caption);
            CaptionCommandsAllowed = false;
            return SL;
        }

        /// <summary>
        /// gets List of all captions
        /// </summary>
        /// <returns></returns>
        public List<String> getAllCaptions()
        {

            List<String> SL = new List<String>();

            for (int i = 0; i < lines.Count; i++)
            {
                string temp = lines[i];

                // Captions are found with regCaption, so "[a] ;note" counts here even though
                // SearchCaptionLine would not find it.
                Match MCaption = regCaption.Match(lines[i]);

                if (MCaption.Success) SL.Add(MCaption.Groups["caption"].Value.Trim());
            }
            return SL;
        }

        /// <summary>
        /// gets List of all Lines
        /// </summary>
        /// <returns></returns>
        public List<String> getAllLines()
        {
            return lines;
        }
        #endregion

        #region Save Functions
        /// <summary>
        /// saves changes to settingfile
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            bool last_was_empty = false;

            if (FileName == "") return false;

            try
            {
                // The full path, so a bare filename gets the current directory and not "", which
                // CreateDirectory does not take.
                String Dir = Path.GetDirectoryName(Path.GetFullPath(FileName));
                if (!System.IO.Directory.Exists(Dir))
                {
                    System.IO.Directory.CreateDirectory(Dir);
                }


                using (StreamWriter sw = new StreamWriter(FileName, false, Encoding.Unicode))
                {
                    foreach (string temp in lines)
                    {
                        // nach letzter Section eine Leerzeile einbauen
                        if (temp.StartsWith("["))
                        {
                            if (last_was_empty) sw.WriteLine("");
                            else last_was_empty = true;
                        }
                        sw.WriteLine(temp);
                    }
                }
            }
            catch (IOException exio)
            {
                throw new IOException("Fehler beim Schreiben der Datei " + fileName, exio);
            }
            catch
            {
                throw new IOException("Fehler beim Schreiben der Datei " + fileName);
            }
            return true;
        }
        #endregion

    }

    /// <summary>
    /// Keeps a card-id → lock state map built from "ka_sperr*" log files in one directory and
    /// watched for changes.
    /// </summary>
    public class LockingHelper
    {
        protected CardReader.Logging.ILogger _logger => Logger_Reader.Logger;
        protected FileMonitoring _PathMonitor;
        protected String _directory;
        protected int ActionIndex;
        protected Dictionary<String, LockingInformation> _AllActions;
        protected bool _WriteInProgress = false;

      
        public LockingHelper(String directory)
        {
            _directory = directory;
            _PathMonitor = new FileMonitoring();
            _PathMonitor.InitMonitoring(_directory, "*.*");
            _PathMonitor.StartMonitoring(new FileMonitoring.MonitorCallBack(FileHasChanged));
            // Loaded after monitoring has started, so a change made during the initial load still
            // raises FileHasChanged.
            LoadFileInMemory();
        }

        protected void LoadFileInMemory()
        {
            _AllActions = new Dictionary<string, LockingInformation>();
            
            if (!System.IO.Directory.Exists(_directory))
            {
                return;
            }
            
            String[] allFiles = System.IO.Directory.GetFiles(_directory);

            foreach (String file in allFiles)
            {
                try
                {
                    string fileName = System.IO.Path.GetFileName(file);

                    // Only files whose name starts with "ka_sperr" (any case) are read. A failing
                    // file is logged and the rest still load.
                    if (fileName != null && fileName.ToLower().StartsWith("ka_sperr"))
                    {
                        this.AddFileToLists(fileName);
                    }
                }
                catch (Exception ex) { _logger.WriteError(ex); }
            }
        }

        /// <summary>
        /// Adds to File to Lists which works with the Logfile
        /// </summary>
        /// <param name="Filename"></param>
        protected void AddFileToLists(String Filename)
        {
            List<String> fileLines = new List<String>();

            try
            {
                // writing filecontent in List
                using (StreamReader sr = new StreamReader(System.IO.Path.Combine(_directory, Filename), Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        string linecontent = sr.ReadLine().TrimEnd();
                        if (linecontent != String.Empty)
                            fileLines.Add(linecontent);
                    }
                }


                foreach (String fileline in fileLines)
                {
                    // Expected line layout: five comma-separated fields. Any other count is
                    // ignored.
                    String[] lines = fileline.Split(',');
                    // only lines no empty lines#
                    if (lines.Length == 5)
                    {
                        // 3004 is cardlogging
                        if (lines[0] == "3004")
                        {

                            // The key is field 3, field 4 and field 1 joined with '-'.
                            // IsCardLocked must be called with an id built the same way.
                            String CardId = lines[3] + "-" + lines[4] + "-" + lines[1];

                            LockingInformation newInfo = new LockingInformation();
                            // 3 times tried to read card
                            if (lines[2] == "1")
                            {
                                newInfo.Locked = true;
                                // One day, not ten. Setting the time one day back makes
                                // LockingTime < Now true immediately, so the lock takes effect at
                                // once.
                                TimeSpan ten = new TimeSpan(1, 0, 0, 0, 0);
                                newInfo.LockingTime = DateTime.Now.Subtract(ten);
                            }
                            // The last line for a card wins, including an unlock line whose third
                            // field is not "1".
                            if (_AllActions.ContainsKey(CardId))
                            {
                                _AllActions[CardId] = newInfo;
                            }
                            else
                            {
                                _AllActions.Add(CardId, newInfo);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex);
            }
        }


        /// <summary>
        /// True only when the card's latest entry was a lock and its time has passed. Unknown ids
        /// and an unloaded map give false.
        /// </summary>
        public Boolean IsCardLocked(String Cardid)
        {
            if (_AllActions == null)
            {
                return false;
            }

            if (!_AllActions.ContainsKey(Cardid))
            {
                return false;
            }

            return _AllActions[Cardid].Locked && _AllActions[Cardid].LockingTime < DateTime.Now;
        }
         
        /// <summary>
        /// Handling for compare Delegate
        /// </summary>
        protected void FileHasChanged()
        {
            if (!_WriteInProgress)
            {
                // All ka_sperr files again, as at the start: the changed one alone would drop the
                // locks of the others.
                LoadFileInMemory();
            }
            else
            {
                _WriteInProgress = false;
            }
        }

        public class LockingInformation
        {
            public Boolean Locked;
            public DateTime LockingTime;
        }
    }


}
