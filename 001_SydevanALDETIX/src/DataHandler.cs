/*
 * Runs regular-expression rules against a growing text buffer fed by chunks from an IDataSource,
 * and records what happened for each chunk. The source's DataReceived event calls
 * DataHandler.HandleData, which works under a lock. It appends the chunk to BufferWindow, then
 * lets each DataHandlerRule match from just past its own previous match. For each match a rule
 * stores the named groups in the shared R dictionary, runs its compiled action and yields a
 * DataHandlerRuleMatch. After any match the buffer start moves past the smallest latest-match end
 * of all rules. A DataHandling snapshot then goes into a size-capped collection, DataHandled
 * fires, and the buffer is trimmed to BufferMaxSize. DataHandlerTemplate holds the configuration
 * and builds DataHandler instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using Sydevan.SydevanLibrary.PelvoTo;
namespace Sydevan.ALDETIX
{
    /// <summary>
    /// Class representing a window on a cyclic stream of data
    /// </summary>

    public class DataHandling : EventArgs
    {
        private DateTime timeStamp;
        /// <summary>
        /// The chunk that arrived, placed at its absolute stream position.
        /// </summary>
        private DataWindow dataWindow;
        /// <summary>
        /// The buffer as it was before this chunk was appended.
        /// </summary>
        private DataWindow bufferWindowBefore;
        /// <summary>
        /// The buffer after appending and after any forward move caused by matches, but before the
        /// size trim in CheckBufferSize.
        /// </summary>
        private DataWindow bufferWindowAfter;
        private Collection<DataHandlerRuleMatch> matchEvents;

        private DataHandling() { }

        public DataHandling(DateTime timeStamp, DataWindow dataWindow, DataWindow bufferWindowBefore, DataWindow bufferWindowAfter, Collection<DataHandlerRuleMatch> matchEvents)
        {
            this.matchEvents = matchEvents;
            this.bufferWindowAfter = bufferWindowAfter;
            this.bufferWindowBefore = bufferWindowBefore;
            this.dataWindow = dataWindow;
            this.timeStamp = timeStamp;
        }

        public DateTime TimeStamp
        {
            get
            {

                return timeStamp;
            }
            set
            {

                timeStamp = value;
            }
        }

        public DataWindow DataWindow
        {
            get
            {

                return dataWindow;
            }
            set
            {

                dataWindow = value;
            }
        }

        public DataWindow BufferWindowBefore
        {
            get
            {

                return bufferWindowBefore;
            }
            set
            {

                bufferWindowBefore = value;
            }
        }

        public DataWindow BufferWindowAfter
        {
            get
            {

                return bufferWindowAfter;
            }
            set
            {

                bufferWindowAfter = value;
            }
        }

        public Collection<DataHandlerRuleMatch> MatchEvents
        {
            get
            {

                return matchEvents;
            }
            set
            {

                matchEvents = value;
            }
        }

        /// <summary>
        /// Computed properties are left out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool HasMatchEvents
        {
            get
            {
                // Reads Count directly, so a null MatchEvents assigned through the setter makes
                // this throw.
                return matchEvents.Count > 0;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool HasActionError
        {
            get
            {
                // True as soon as any match's action recorded an error string.
                return MatchEvents.Any(m => m.HasActionError);
            }
        }

        public override string ToString()
        {
            return this.DataWindow.ToString();
        }
    }

    /// <summary>
    /// Helperclass for DataHandler
    /// </summary>

    public class DataHandler : INotifyPropertyChanged, IDisposable
    {
        private IDataSource source;
        private DataWindow bufferWindow;
        private DataHandlerTemplate dataHandlerTemplate;
        /// <summary>
        /// Upper bound on the number of DataHandling records kept, enforced by LogDataHandling.
        /// </summary>
        private int maxNumDataHandlingsInMemory;
        /// <summary>
        /// Guards the buffer and the handling sequence. HandleData, Reset and the BufferWindow
        /// setter all take it. C# locks are re-entrant, so the setter can run inside HandleData's
        /// lock on the same thread.
        /// </summary>
        readonly object thisLock = new object();
        private bool isHandling;
        private FileDataLogger fileDataLogger;
        private BindableObservableCollection<DataHandling> dataHandlings;

        /// <summary>
        /// Builds one rule per enabled rule template, in template order, which is also the order in
        /// which rules are matched. It starts with an empty buffer at position 0.
        /// </summary>
        public DataHandler(GlobalVariableDictionary G, int bufferMaxSize, IDataSource source, Logger logger, DataHandlerTemplate dataHandlerTemplate, int maxNumDataHandlingsInMemory)
        {
            R = new RegExVariableDictionary();
            this.maxNumDataHandlingsInMemory = maxNumDataHandlingsInMemory;
            this.source = source;
            // Goes through the Source property, which reads the field set on the previous line, so
            // that assignment must come first.
            this.Source.DataReceived += new DataReceivedEvent(HandleData);
            // The logger is optional. When it is null, no file logging is wired to DataHandled.
            this.fileDataLogger = (logger != null) ? logger.Create(this) : null;
            if (this.FileDataLogger != null)
                this.DataHandled += this.FileDataLogger.LogData;
            this.dataHandlerTemplate = dataHandlerTemplate;
            this.Rules = new List<DataHandlerRule>();
            // Templates with Enable false get no DataHandlerRule and never take part in matching.
            List<DataHandlerRuleTemplate> list = dataHandlerTemplate.DataHandlerRuleTemplates.Where(rt => rt.Enable).ToList();
            foreach (DataHandlerRuleTemplate o in list)
            {
                // Each action is given G, R and the source. R is the same dictionary that
                // SaveMatchValuesInR fills just before the action runs.
                IAction action = (IAction)Compiler.InstanciateDynamicClass(o.ActionCompiled, G, R, this.Source);
                DataHandlerRule item = new DataHandlerRule(o, o.RegExCompiled, action);
                this.Rules.Add(item);
            }

            this.BufferWindow = new DataWindow(0, string.Empty);

            this.BufferMaxSize = bufferMaxSize;
            this.dataHandlings = new BindableObservableCollection<DataHandling>();
            // Any add, remove or clear on DataHandlings raises a change for DataHandlingsWindow,
            // which is computed from it.
            this.dataHandlings.CollectionChanged += dataHandlings_CollectionChanged;

            this.Enabled = true;
            // Runs after any logger subscription, because handlers added to an event are invoked
            // in subscription order.
            this.DataHandled += DebugWrite;
        }

        private string GenerateLoggerFileNameBase(string sourceName, string dataHandlerName)
        {
            // For example, "COM1" and "H" give "COM1_H".
            return string.Format("{0}_{1}", sourceName, dataHandlerName);
        }

        public ICollection<DataHandlerRule> Rules { get; set; }
        public RegExVariableDictionary R { get; set; }
        public bool Enabled { get; set; }
        public int BufferMaxSize { get; set; }
        /// <summary>
        /// Reads through to the source's Info. IsHandling raises a change for it, so bindings
        /// refresh whenever handling starts and ends.
        /// </summary>
        public string Info
        {
            get
            {
                return (source != null)? source.Info : string.Empty;
            }
            set
            {
                OnPropertyChanged("Info");
            }
        }

        /// <summary>
        /// True while HandleData is inside its lock. It is set back to false even when the chunk
        /// was ignored.
        /// </summary>
        public bool IsHandling
        {
            get
            {
                return isHandling;
            }

            set
            {
                isHandling = value;
                OnPropertyChanged("IsHandling");
                OnPropertyChanged("Info");
            }
        }

        public FileDataLogger FileDataLogger
        {
            get
            {
                return fileDataLogger;
            }
        }


        public BindableObservableCollection<DataHandling> DataHandlings
        {
            get
            {
                return dataHandlings;
            }
        }

        public DataHandlerTemplate DataHandlerTemplate
        {
            get
            {
                return dataHandlerTemplate;
            }
        }

        public IDataSource Source
        {
            get
            {
                return source;
            }
        }

        /// <summary>
        /// This is the total window of data read so far.
        /// This window only increases till a DataHandlingAction occurred somewhere in this window.
        /// Sources such as Files can be kept buffered for matches with distant begin and end tags
        /// </summary>
        public DataWindow BufferWindow
        {
            get
            {
                return bufferWindow;
            }

            // Every update in this class assigns a new DataWindow rather than changing the old
            // one, so windows already held by earlier DataHandling records are not altered.
            set
            {
                lock (thisLock)
                {
                    bufferWindow = value;
                    OnPropertyChanged("BufferWindow");
                }
            }
        }

        /// <summary>
        /// Concatenates the data of all retained handlings in order and places the result at the
        /// first retained chunk's begin position. For example, "ab" at 5 followed by "cd" gives a
        /// window at 5 holding "abcd". Returns null when nothing is retained.
        /// </summary>
        public DataWindow DataHandlingsWindow
        {
            get
            {
                if ((this.dataHandlings != null) && (this.dataHandlings.Count != 0))
                {
                    var txt = new StringBuilder();
                    this.dataHandlings.ToList().ForEach(dh =>
                    {
                        txt.Append(dh.DataWindow.Data);
                    });
                    return new DataWindow(this.dataHandlings.First().DataWindow.BeginPosition,txt.ToString());
                }
                else
                {
                    return null;
                }
            }
        }

        #region Bufferwindow management
        /// <summary>
        /// Empties the buffer, continuing after its current end position
        /// </summary>
        private void ClearBuffer()
        {
            // Starts the empty buffer just after the old end, so absolute positions keep counting
            // instead of restarting.
            BufferWindow = new DataWindow(bufferWindow.EndPosition + 1, string.Empty);
        }

        #endregion


        #region Data handling methods
        /// <summary>
        /// Handles data that arrived in this cyclical queue
        /// </summary>
        /// <param name="data"></param>
        public void HandleData(String data)
        {
            // Checked before taking the lock. When the licence is inactive, a message box is shown
            // and the chunk is dropped unrecorded.
            if (!this.CheckProductLicenseActive())
                return;

            // lock is used so that no new data can enter the system while handling the current buffer for this trial
            lock (thisLock)
            {
                this.IsHandling = true;
                // Store the begin and end position of the buffer window at time of receiving new data

                if (this.Enabled && !string.IsNullOrEmpty(data))
                {
                    // The chunk's absolute position is taken from the buffer end before appending,
                    // so it lines up with where the data lands in the buffer.
                    var dataWindow = new DataWindow(bufferWindow.EndPosition + 1, data);

                    // Captured before AppendData, which replaces bufferWindow, so this still
                    // refers to the pre-append window.
                    DataWindow bufferWindowBefore = this.bufferWindow;
                    AppendData(data);
                    // Rule actions run synchronously here, inside the lock, so new data waits
                    // until every action has returned.
                    Collection<DataHandlerRuleMatch> matchEvents = TryMatchRules();
                    DataHandling h = new DataHandling(DateTime.Now, dataWindow, bufferWindowBefore, this.bufferWindow, matchEvents);

                    // Logged before DataHandled fires, so event handlers already find h in
                    // DataHandlings.
                    this.LogDataHandling(h);
                    this.OnDataHandled(h);

                    // Trimming comes last, so a match that spans older data can still be found
                    // before that data is dropped.
                    CheckBufferSize();
                }
                this.IsHandling = false;
            }
        }

        private bool CheckProductLicenseActive()
        {
            // When inactive, the message box appears once for every chunk that arrives.
            bool result = ProductLicenseActivation.Default.IsActive;
            if (!result)
                System.Windows.MessageBox.Show(Sydevan.ALDETIX.Properties.Resources.ProductLicenseIsNotActive);

            return result;
        }

        /// <summary>
        /// Appends the new data to the buffer
        /// </summary>
        /// <param name="data"></param>
        private void AppendData(String data)
        {
            // Keeps the begin position and extends the data, so the buffer grows until a match or
            // the size limit moves it forward.
            BufferWindow = new DataWindow(bufferWindow.BeginPosition , bufferWindow.Data + data);
        }

        /// <summary>
        /// Tries to match this DataHandler's rules against the buffer.
        /// If matches were found, the buffer is moved forward
        /// past the data used by the rules.
        /// </summary>
        private Collection<DataHandlerRuleMatch> TryMatchRules()
        {
            // All rules match against the same buffer in Rules order. R collects group values from
            // every rule, so a later rule's action sees values set by earlier ones.
            Collection<DataHandlerRuleMatch> matchEvents = new Collection<DataHandlerRuleMatch>();
            foreach (DataHandlerRule r in this.Rules)
            {
                r.TryMatch(BufferWindow, R, matchEvents);
            }

            if (matchEvents.Count > 0)
            {
                // Uses the smallest latest-match end across all rules, so data another rule has
                // not yet consumed is kept. Example: ends at 20 and 35 with the buffer at 10 give
                // a new start of 21. A rule that has never matched reports -1, which gives 0, and
                // no move happens. Min cannot see an empty Rules here, because a match implies at
                // least one rule.
                int newBufferBeginPosition = 1 + this.Rules.Min(r => r.LatestMatchEndPosition);
                MoveBufferWindowForward(newBufferBeginPosition);
            }
            return matchEvents;
        }

        private void CheckBufferSize()
        {
            // Example: begin 100, length 150 and maximum 100 give a new begin of 150, keeping the
            // last 100 characters. This can cut off the start of a partly received match.
            if (bufferWindow.Data.Length > BufferMaxSize)
            {
                MoveBufferWindowForward(this.bufferWindow.BeginPosition + bufferWindow.Data.Length - BufferMaxSize);
            }
        }

        #endregion 

        /// <summary>
        /// Cuts the characters before newBufferBeginPosition and shifts the begin position to
        /// match. Example: begin 10 with "abcdefgh" moved to 13 gives begin 13 with "defgh".
        /// Targets at or before the current begin leave the buffer as it is.
        /// </summary>
        private void MoveBufferWindowForward(int newBufferBeginPosition)
        {
            int offsetUntilDataUsed = newBufferBeginPosition - this.bufferWindow.BeginPosition;
            if (offsetUntilDataUsed > 0)
            {
                BufferWindow = new DataWindow(this.bufferWindow.BeginPosition + offsetUntilDataUsed, this.bufferWindow.Data.Substring(offsetUntilDataUsed));
            }
        }

        public override string ToString()
        {
            return this.BufferWindow.ToString();
        }

        #region Events
        /// <summary>
        /// Data handled event
        /// </summary>
        public event EventHandler<DataHandling> DataHandled;

        /// <summary>
        /// Raises DataHandled for each piece of handled data
        /// </summary>
        private void OnDataHandled(DataHandling dataHandling)
        {
            // Handlers run on whichever thread raised DataReceived, while the lock is still held.
            if (DataHandled != null)
                DataHandled.Invoke(this, dataHandling);
        }

        private void DebugWrite(object sender, DataHandling dataHandling)
        {
        }
        #endregion

        /// <summary>
        /// OnPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                // Because the BufferWindow setter calls this inside the lock, PropertyChanged
                // handlers also run while the lock is held.
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        void dataHandlings_CollectionChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("DataHandlingsWindow");
        }

        public void Reset()
        {
            // Taken so that a reset cannot interleave with a chunk being handled.
            lock (thisLock)
            {
                this.ClearBuffer();
                this.dataHandlings.Clear();
            }
        }

        public void Dispose()
        {
            // After this the source no longer calls HandleData. The logger, if any, is disposed.
            this.Source.DataReceived -= HandleData;
            if (this.FileDataLogger != null)
            {
                this.FileDataLogger.Dispose();
            }
        }

        private void LogDataHandling(DataHandling dataHandling)
        {
            // Drops the oldest record before adding once the cap is reached. Example: cap 3 with 3
            // records removes index 0, then adds, leaving 3. A cap of at least 1 is expected,
            // because RemoveAt(0) on an empty collection throws.
            if (this.dataHandlings.Count + 1 > maxNumDataHandlingsInMemory)
            {
                this.dataHandlings.RemoveAt(0);
            }
            this.dataHandlings.Add(dataHandling);
        }
    }

    /// <summary>
    /// Pairs a compiled regex with an action and remembers where its latest match lay. Its next
    /// search resumes after that match, even after the buffer moves or gains new data.
    /// </summary>
    public class DataHandlerRule
    {
        private Regex RegEx;
        private IAction Action;
        /// <summary>
        /// The Match object's Index is relative to the buffer text it was taken from.
        /// </summary>
        private Match latestMatch;
        /// <summary>
        /// The buffer begin at the moment of the match. Added to latestMatch.Index, it gives the
        /// match's absolute position.
        /// </summary>
        private int latestMatchBufferBeginPosition;
        private DataHandlerRuleTemplate dataHandlerRuleTemplate;
        
        public DataHandlerRule(DataHandlerRuleTemplate dataHandlerRuleTemplate, Regex regEx, IAction action)
        {
            Action = action;
            RegEx = regEx;
            this.dataHandlerRuleTemplate = dataHandlerRuleTemplate;
            Reset();
        }

        public DataHandlerRuleTemplate DataHandlerRuleTemplate
        {
            get
            {
                return this.dataHandlerRuleTemplate;
            }
        }

        public int LatestMatchEndPosition
        {
            get
            {
                // Inclusive absolute end. Example: buffer at 100 with a match at index 5 of length
                // 4 gives begin 105 and end 108. With no match the result is -1, and a zero-length
                // match gives begin - 1.
                return (latestMatch != null) ? this.LatestMatchBeginPosition + this.LatestMatch.Length - 1 : -1;
            }

        }

        public int LatestMatchBeginPosition
        {
            get
            {
                return (latestMatch != null) ? this.latestMatchBufferBeginPosition + this.LatestMatch.Index : -1;
            }
        }

        public Match LatestMatch
        {
            get
            {
                return this.latestMatch;
            }
        }

        public void TryMatch(DataWindow bufferWindow, RegExVariableDictionary R, ICollection<DataHandlerRuleMatch> ruleMatches)
        {
            // Starts just past this rule's previous match, converted to an index in the current
            // buffer.
            Match match = RegEx.Match(bufferWindow.Data, RelativeMatchStartPostion(bufferWindow.BeginPosition));
            while (match.Success)
            {
                // Both fields are set before the DataHandlerRuleMatch is built, because
                // LatestMatchBeginPosition reads them.
                this.latestMatch = match;
                this.latestMatchBufferBeginPosition = bufferWindow.BeginPosition;
                
                var ruleMatch = new DataHandlerRuleMatch(this.DataHandlerRuleTemplate.DataHandlerName, this.DataHandlerRuleTemplate.RegEx, new DataWindow(this.LatestMatchBeginPosition, this.LatestMatch.Value));
                ruleMatches.Add(ruleMatch);

                // Order matters: group values go into R first, then the action runs and can read
                // them, and only then do MatchFound handlers see the result.
                this.SaveMatchValuesInR(R, match);
                this.PerformAction(ruleMatch);
                OnMatchFound(ruleMatch);

                // Repeats until no further match, so one chunk can give several matches for one
                // rule. After an empty match NextMatch moves on one character, so it cannot match
                // at the same index again.
                match = (match.Length == 0) ? match.NextMatch() : RegEx.Match(bufferWindow.Data, RelativeMatchStartPostion(bufferWindow.BeginPosition));
            }
        }

        private int RelativeMatchStartPostion(int bufferBeginPosition)
        {
            // Example: previous end 108 and buffer begin 100 give index 9. When the buffer has
            // moved past the old match, or there is no previous match, the difference is negative
            // and is clamped to 0, so the search starts at the buffer's start.
            return Math.Max(1+ this.LatestMatchEndPosition - bufferBeginPosition, 0);
        }

        /// <summary>
        /// Any exception, including a failed cast to IDynamicBase, is stored as ActionError text
        /// rather than rethrown. One failing action therefore does not stop matching or the other
        /// rules.
        /// </summary>
        private void PerformAction(DataHandlerRuleMatch ruleMatch)
        {
            try
            {
                ((IDynamicBase)Action).RuleMatch = ruleMatch;
                Action.Action();
            }
            catch (Exception e)
            {
                ruleMatch.ActionError = e.ToString();
            }
        }


        private void SaveMatchValuesInR(RegExVariableDictionary R, Match match)
        {

            // Skip(1) drops group "0", the whole match, which GetGroupNames lists first. Numbered
            // groups such as "1" are stored like named ones. A group that did not take part gives
            // an empty string, and a name already in R is overwritten.
            foreach (String s in RegEx.GetGroupNames().Skip(1))
            {
                // set variablevalues in R
                R[s] = latestMatch.Groups[s].Value;
            }
        }

        public override string ToString()
        {
            return this.RegEx.ToString();
        }

        public event EventHandler<DataHandlerRuleMatch> MatchFound;

        protected void OnMatchFound(DataHandlerRuleMatch ruleMatch)
        {
            if (MatchFound != null)
                MatchFound.Invoke(this, ruleMatch);
        }

        /// <summary>
        /// Make the datahandling start again at position 0
        /// </summary>
        public void Reset()
        {
            // The constructor calls this, so a new rule starts with LatestMatchEndPosition -1.
            latestMatch = null;
            latestMatchBufferBeginPosition = 0;
        }
    }

    /// <summary>
    /// One match of one rule: which handler and regex produced it, where it lies in the stream, and
    /// what its action output or threw.
    /// </summary>
    public class DataHandlerRuleMatch : EventArgs
    {
        private DataWindow matchWindow;
        private string dataHandlerName;
        private string regEx;
        private Collection<ActionOutput> actionOutputs;
        private string actionError;

        public override string ToString()
        {
            return string.Format("Match (Regex={0}, Value={1})", RegEx, matchWindow.Data); 
        }

        private DataHandlerRuleMatch() { }

        public DataHandlerRuleMatch(string dataHandlerName, string regEx, DataWindow matchWindow)
        {
            this.matchWindow = matchWindow;
            this.dataHandlerName = dataHandlerName;
            this.regEx = regEx;
            this.actionOutputs = new Collection<ActionOutput>();
        }

        public DataWindow MatchWindow
        {
            get
            {
                return matchWindow;
            }
            set
            {
                matchWindow = value;
            }
        }

        public string DataHandlerName
        {
            get
            {
                return dataHandlerName;
            }
            set
            {
                dataHandlerName = value;
            }
        }

        public string RegEx
        {
            get
            {
                return regEx;
            }
            set
            {
                regEx = value;
            }
        }

        public Collection<ActionOutput> ActionOutputs
        {
            get
            {
                return actionOutputs;
            }
            set
            {
                actionOutputs = value;
            }
        }

        public string TotalActionOutput
        {
            get
            {
                // Joins each ActionOutput's "destination: data" text with commas, e.g. "A: x,B:
                // y". Empty outputs give an empty string.
                return string.Join(",", this.actionOutputs);
            }
        }

        public string ActionError
        {
            get
            {
                return actionError;
            }
            set
            {
                actionError = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool HasActionError
        {
            get
            {
                return !string.IsNullOrEmpty(this.ActionError);
            }
        }

        public void LogActionOutput(string destination, string data)
        {
            // Appended in call order, which is the order TotalActionOutput shows.
            this.actionOutputs.Add(new ActionOutput(destination, data));
        }
    }

    /// <summary>
    /// Configuration shared by DataHandler instances: rule templates, buffer size, name, the G
    /// dictionary handed to actions, and the cap on retained handlings.
    /// </summary>
    public class DataHandlerTemplate
    {
        private GlobalVariableDictionary g;
        private ICollection<DataHandlerRuleTemplate> dataHandlerRuleTemplates;
        private int bufferSize;
        private string name;
        private readonly int maxNumDataHandlingsInMemory;

        public DataHandlerTemplate(GlobalVariableDictionary g, ICollection<DataHandlerRuleTemplate> dataHandlerRuleTemplates, int bufferSize, string name, int maxNumDataHandlingsInMemory)
        {
            this.bufferSize = bufferSize;
            this.dataHandlerRuleTemplates = dataHandlerRuleTemplates;
            this.g = g;
            this.name = name;
            this.maxNumDataHandlingsInMemory = maxNumDataHandlingsInMemory;
        }

        public ICollection<DataHandlerRuleTemplate> DataHandlerRuleTemplates
        {
            get
            {
                return dataHandlerRuleTemplates;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public DataHandler CreateInstance(IDataSource source, Logger logger)
        {
            // Passes itself as the template, so the new handler reads its enabled rule templates
            // from here.
            return new DataHandler(this.g, bufferSize, source, logger, this, this.maxNumDataHandlingsInMemory);
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public class ActionOutput
    {
        private string destination;
        private string data;

        private ActionOutput() { }

        public ActionOutput(string destination, string data){
            this.data = data;
            this.destination = destination;
        }

        public string Destination
        {
            get
            {
                return destination;
            }
            set
            {
                destination = value;
            }
        }

        public string Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        public override string ToString()
        {
            // For example, destination "COM1" and data "on" give "COM1: on".
            return string.Format("{0}: {1}", this.destination, this.data);
        }


    }
}
