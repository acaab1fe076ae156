/*
 * Loads card actions from the lines of the files in one folder into memory, keyed by card id, and
 * reloads all of them whenever the folder changes. HasCardAction selects the list for one card and
 * resets a cursor; GetCardActions then returns that list's actions one per call. Booking appends a
 * line to a file in the same folder, and _WriteInProgress makes the change event raised by that
 * write skip one reload. Derived classes supply the line parser and the booking file name and
 * line.
 */
using CardReader.Files;
using CardReader.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace CardReader.Action
{
    public abstract class ActionDaoFiles : ActionDaoBase
    {
        #region protected member

        /// <summary>
        /// When empty, every file is loaded; otherwise only files whose lowercased name starts with
        /// this text, so an upper-case letter in it matches no file.
        /// </summary>
        protected String _FileNameToIgnore = string.Empty;
        protected FileMonitoring _PathMonitor;             // Dateimonitor für das angegebene Verzeichnis
        protected String _directory;                      // Directory zum monitoren
        /// <summary>
        /// Cursor into _actualActions; HasCardAction resets it to 0 and GetCardActions moves it on.
        /// </summary>
        protected int ActionIndex;                          // Aktueller Index der Action
        protected List<CardAction> _actualActions;                // gesammmelte Aktionen
        protected List<String> _AvailableCardsForAction;          // gesammmelte Modifikationen
        /// <summary>
        /// Maps a card id to its open actions in file and line order; _AvailableCardsForAction
        /// holds the same keys as a list.
        /// </summary>
        protected Dictionary<string, List<CardAction>> _AllActions;   // Alle Aktionen
        protected bool _WriteInProgress;                    //Ob gerade geschrieben wird
        #endregion

        #region Methoden

        public override void InitActionDao()
        {
            _PathMonitor = new FileMonitoring();
            _PathMonitor.InitMonitoring(_directory, "*.*");
            _PathMonitor.StartMonitoring(FileHasChanged);
            LoadActionFileInMemory();
        }
        /// <summary>
        /// Dateien vorbereiten
        /// </summary>
        protected void LoadActionFileInMemory()
        {
            //Verfügbare reiste ersezten
            _AvailableCardsForAction = new List<string>();
            // Both collections are replaced, so actions from deleted files or lines vanish on
            // reload. A list already picked by HasCardAction stays in _actualActions until the
            // next HasCardAction.
            _AllActions = new Dictionary<string, List<CardAction>>();

            if (Directory.Exists(_directory))
            {
                var FilesNeedtoParse = Directory.GetFiles(_directory);

                foreach (var f in FilesNeedtoParse)
                {
                    // An error on one file is logged, and the remaining files are still read.
                    try
                    {
                        string file = Path.GetFileName(f);
                        if (file != null)
                        {
                            if (_FileNameToIgnore == String.Empty || file.ToLower().StartsWith(_FileNameToIgnore))
                                AddFileToLists(f);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteError(ex, DebugLevel.None);
                    }
                }
            }

        }

        public override bool HasCardAction(String Keycard)
        {
            HasCardActionQuery = true;
            // _actualActions is set only on a true result, so GetCardActions needs a preceding
            // HasCardAction for the same card. A false result keeps the previous card's list and
            // cursor.
            if (_AvailableCardsForAction.Contains(Keycard))
            {
                ActionIndex = 0;
                _actualActions = _AllActions[Keycard];
                HasCardActionQuery = false;
                return true;
            }
            HasCardActionQuery = false;
            return false;
        }

        /// <summary>
        /// Aktionen holen und abarbeiten
        /// </summary>
        /// <param name="Keycard">Karteninhalt</param>
        /// <returns>Action</returns>
        public override CardAction GetCardActions(String Keycard)
        {
            // Keycard is not used; the list and cursor come from the last HasCardAction. For a
            // list of 2 actions the calls return the first, then the second, then null.
            if (_actualActions.Count <= ActionIndex)
                return null;
            var act = _actualActions[ActionIndex];
            ActionIndex++;

            return act;
        }

        protected abstract String GetBookingFileName();
        protected abstract String GetBookedLine(CardAction bookedAction);
        public abstract CardAction GetActionFromRow(string row);

        /// <summary>
        /// Datei in der internen Liste hinzufügen
        /// </summary>
        /// <param name="fileAndPath">Dateiname mit Pfad</param>
        protected void AddFileToLists(string FileAndPath)
        {
            if (!File.Exists(FileAndPath))
                return;

            // An IOException waits 30 seconds and retries. The counter is checked before it is
            // raised, so the sixth IOException ends the loop: at most six tries and three minutes
            // of waiting. Any other exception ends the loop at once.
            var runWhile = true;
            var SleepCounter = 0;
            Stopwatch sw;
            sw = new Stopwatch();
            sw.Start();
            while (runWhile)
            {
                try
                {
                    using (var sr = new StreamReader(FileAndPath, System.Text.Encoding.Default))
                    {

                        while (!sr.EndOfStream)
                        {
                            var Action = GetActionFromRow(sr.ReadLine());
                            // Only status 0 rows are kept. CYRETIX marks rows that failed to parse
                            // with -1, so they are dropped too.
                            if (Action != null && Action.Status == 0)
                            {
                                if (_AvailableCardsForAction.Contains(Action.CardId))
                                {
                                    _AllActions[Action.CardId].Add(Action);
                                }
                                else
                                {
                                    var NewActionList = new List<CardAction>();
                                    _AvailableCardsForAction.Add(Action.CardId);
                                    NewActionList.Add(Action);
                                    _AllActions.Add(Action.CardId, NewActionList);
                                }
                            }
                        }
                    }
                    runWhile = false;

                }
                catch (IOException)
                {
                    Thread.Sleep(30000);
                    if (SleepCounter >= 5)
                        runWhile = false;
                    SleepCounter++;
                }
                catch
                {
                    runWhile = false;
                }
            }
            sw.Stop();
            // After every file, the time spent on it, as minutes:seconds, overwrites debug.cc in
            // the working directory.
            File.WriteAllText("debug.cc", sw.Elapsed.Minutes + ":" + sw.Elapsed.Seconds);
        }

        /// <summary>
        /// Datei hat sich verändert
        /// </summary>
        protected void FileHasChanged()
        {
            // The first change after a booking write only clears the flag, so the append does not
            // trigger a reload; any later change reloads all files.
            if (!_WriteInProgress)
            {
                // All files are read again, so the actions of the other files are kept.
                LoadActionFileInMemory();
            }
            else
            {
                _WriteInProgress = false;
            }
        }


        public override bool ActionBooked(CardAction cardaction)
        {
            // Status 99 means already booked, so nothing is written and success is reported.
            if (cardaction.Status == 99)
            {
                return true;
            }

            var result = false;
            // Set before the write, so the change event the write raises is swallowed in
            // FileHasChanged.
            _WriteInProgress = true;
            try
            {
                var filename = Path.Combine(_directory, GetBookingFileName());
                // Appends to the file, creating it if absent. No line break is added, so
                // GetBookedLine has to supply it.
                using (StreamWriter sw = new StreamWriter(filename, true, System.Text.Encoding.Default))
                {
                    sw.Write(GetBookedLine(cardaction));
                }

                result = true;
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex, DebugLevel.None);
                // The flag is cleared, so the next change of the folder is read again.
                _WriteInProgress = false;
                result = false;
            }

            return result;
        }
        #endregion
    }
}
