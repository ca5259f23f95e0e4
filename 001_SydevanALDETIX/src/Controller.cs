/*
 * Loads settings, global variables, source handling templates and data handler rules from XML
 * under the program data folder, activates the product license, then builds the runtime objects in
 * a fixed order: variable types, G from the global variables, an assembly compiled from the
 * Functions folder, data handler templates grouped by handler name, and sources wired to those
 * templates. Starting is deferred: a one-second timer waits until the license event has set
 * ReadyToStart and no step has set ConfigurationHasErrors, then starts the sources and the daily
 * log cleanup. Property setters raise PropertyChanged and set IsModified, which SaveModified uses
 * to offer SaveSettings. Dispose stops the timers and disposes the disposable values in G and
 * every data handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows;
using System.Collections;
using System.ComponentModel;
using Sydevan.ALDETIX.Properties;
using System.Windows.Forms;
using Sydevan.SydevanLibrary.PelvoTo; 
using MessageBox = System.Windows.MessageBox;


namespace Sydevan.ALDETIX
{
    /// <summary>
    /// All setup runs inside the constructor, so sources and data handlers exist when it returns,
    /// but no source is started until the start timer sees the controller ready.
    /// </summary>
    public class Controller : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Moves from ControllerOff to ReadyToStart only in OnCodeMeterFound, and from ReadyToStart
        /// to IsStarted only in Start; the numeric values are never used, only compared.
        /// </summary>
        enum StartedMode { ControllerOff = -1, ReadyToStart , IsStarted };
        /// <summary>
        /// Filled by InitializeG and looked up by name to find sources and loggers; Dispose
        /// disposes each of its values that implements IDisposable.
        /// </summary>
        GlobalVariableDictionary G;
        #region Private Fields
        // Source
        TCPIPServerSource serverSource;
        // DataHandling
        BindableObservableCollection<DataHandler> dataHandlers = new BindableObservableCollection<DataHandler>();
        /// <summary>
        /// Holds one handler per enabled template whose source is an IDataSource;
        /// RefreshDataHandlers copies these into dataHandlers together with the handlers of the
        /// server source.
        /// </summary>
        ICollection<DataHandler> staticDataHandlers = new Collection<DataHandler>();
        /// <summary>
        /// A source named by several templates is added once, so StartSources and StopSources reach
        /// it once.
        /// </summary>
        ObservableCollection<ISource> ActiveSources = new ObservableCollection<ISource>();
        /// <summary>
        /// Keyed by DataHandlerName; a name gets an entry only when at least one of its enabled
        /// rules compiled without error.
        /// </summary>
        IDictionary<string, DataHandlerTemplate> DataHandlingTemplatesDictionary = new Dictionary<string, DataHandlerTemplate>();
        #endregion
        private List<Type> globalVariableTypes;
        private System.Reflection.Assembly dynamicAssembly;

        /// <summary>
        /// Keyed by the path of each file in the Functions folder, ignoring letter case; every file
        /// gets an entry, empty when it compiled cleanly.
        /// </summary>
        IDictionary<string, ICollection<System.CodeDom.Compiler.CompilerError>> functionCompilerErrors;

        string programDataPath;
        public XMLSettings xmlSettings;

        // Autostart
        System.Timers.Timer deleteDataLogsTimer;
        /// <summary>
        /// Polls every second until Start stops it.
        /// </summary>
        System.Timers.Timer WaitToStart;
        /// <summary>
        /// Starts at ControllerOff, so nothing runs unless the license event fires with AutoStart
        /// set.
        /// </summary>
        StartedMode startstatus = StartedMode.ControllerOff;
        public const string AppLicenseID = "ALDETIX";

        #region Public Constructors and Destructor

        // Initialize
        public Controller(String programDataPath)
        {
            IsModified = false;
            this.programDataPath = programDataPath;
            this.ConfigurationHasErrors = false;
            // Must exist before ReadConfiguration and ActivateProductLicense, which read the
            // license path and other values from it.
            xmlSettings = new XMLSettings(this.SettingsFilePath);
            // Configuration is read before the license is activated and before Initialize, because
            // InitializeG builds G from GlobalVariables and the later steps use the templates read
            // here.
            ReadConfiguration();
            // Runs before Initialize because InitializeSourcesAndDataHandlers reads the allowed
            // module count from ProductLicenseActivation.Default.
            ActivateProductLicense();
            Initialize();
            // The loading steps assign GlobalVariables, DataHandlerRuleTemplates,
            // SourceHandlingTemplates, GlobalVariableTypes and FunctionCompilerErrors through
            // setters that set IsModified; resetting it here keeps a freshly loaded controller
            // from asking to save.
            IsModified = false;
        }
        #endregion

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every notifying setter goes through here, so any assignment, even one repeating the
        /// current value, marks the settings as modified.
        /// </summary>
        private void OnPropertyChanged(String propertyName)
        {
            IsModified = true;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion



        public bool AutoStart
        {
            get
            {
                // bool.Parse accepts only "true" or "false" in any letter case, so another stored
                // value throws a FormatException here.
                return bool.Parse(xmlSettings.GetSetting("System/AutoStart", "false"));
            }
        }

        public String ProductLicense
        {
            get
            {
                return xmlSettings.GetSetting("System/ProductLicense", "");
            }
        }

        public String Language
        {
            get
            {
                return xmlSettings.GetSetting("System/UICultureCode", "");
            }
        }      

        #region License
        /// <summary>
        /// The private setter is used only by AskLicenseFile; it changes the in-memory settings,
        /// which reach disk through SaveSystemSettings.
        /// </summary>
        public String LicenseFilePath
        {
            get
            {
                return this.xmlSettings.GetSetting("System/LicenseFilePath", "");
            }
            private set
            {
                this.xmlSettings.PutSetting("System/LicenseFilePath", value);
            }
        }

        /// <summary>
        /// Returns true and stores the chosen path when the user confirms; returns false on cancel
        /// and leaves LicenseFilePath unchanged.
        /// </summary>
        private Boolean AskLicenseFile()
        {

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = "alx";
            dlg.Filter = "Sydevan license files (*.alx)|*.alx";
            dlg.Multiselect = false;

            // Display OpenFileDialog by calling ShowDialog method 
            DialogResult result = dlg.ShowDialog();
            // Store the selected file name
            if ((result == DialogResult.OK) && (dlg.CheckFileExists))
            {
                LicenseFilePath = dlg.FileName;
                return true;
            }
            return false;
        }

        private void ActivateProductLicense()
        {
            // With no stored path the user is asked once; if they cancel, activation below runs
            // with the still empty path.
            if (String.IsNullOrEmpty(LicenseFilePath))
                AskLicenseFile();
            // Creates the shared activation object from the license file, the application ID, the
            // stored product license and the entry assembly's compile date; the checks below read
            // it through Default.
            Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.
                CreateProductLicenseActivation(this.LicenseFilePath,
                                               AppLicenseID,
                                               this.ProductLicense,
                                               SoftwareVersionDate);
            if (Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default != null)
            {
                // When the activation needs a product license and none is stored, the first
                // available ID is activated without asking; with no available IDs nothing is
                // activated.
                if (Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.NeedsAskProductLicense &&
                    String.IsNullOrEmpty(this.ProductLicense))
                {
                    String PN = Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.AvailableProductLicenseIDs.FirstOrDefault();
                    if (!String.IsNullOrEmpty(PN))
                        Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.ActivateProductLicense(PN);
                }
                // A valid license puts the activation in NonActiveMode until Start clears it, and
                // subscribes the handler that can move the controller to ReadyToStart.
                if (Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.IsValid)
                {
                    Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.NonActiveMode = true;
                    Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.CodeMeterFound += OnCodeMeterFound;
                }
            }
        }
        #endregion

        public static DateTime SoftwareVersionDate
        {
            get { return Sydevan.SydevanLibrary.PelvoTo.PelvoTo.CompileDateFromEntryAssembly; }            
        }

        public System.Reflection.Assembly DynamicAssembly
        {
            get { return dynamicAssembly; }
        }

        public IDictionary<string, ICollection<System.CodeDom.Compiler.CompilerError>> FunctionCompilerErrors
        {
            get
            {
                return this.functionCompilerErrors;
            }
            set
            {
                this.functionCompilerErrors = value;
                OnPropertyChanged("FunctionCompilerErrors");
            }
        }

        /// <summary>
        /// Uses the stored culture code only if the license allows it: an allowed "de" gives
        /// CultureInfo("de"), while an empty or disallowed code gives "en". Reading it requires
        /// ProductLicenseActivation.Default to be set.
        /// </summary>
        public System.Globalization.CultureInfo UICulture
        {
            get
            {
                String cultureName = xmlSettings.GetSetting("System/UICultureCode", "");
                if (Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.AllowedLanguages.Contains(cultureName))
                    return new System.Globalization.CultureInfo(cultureName);
                else
                    return new System.Globalization.CultureInfo("en");
            }
        }

        public XMLSettings XmlSettings
        {
            get
            {
                return xmlSettings;
            }
        }

        public string ProgramDataPath
        {
            get
            {
                return programDataPath;
            }
        }

        public string TodayAsText
        {
            get
            {
                // Two-digit year, month and day with no separators.
                return DateTime.Now.ToString("yyMMdd");
            }
        }

        public string NowAsText
        {
            get
            {
                // Adds an underscore and the 24-hour time to the second, so names built from it
                // change at most once per second.
                return DateTime.Now.ToString("yyMMdd_HHmmss");
            }
        }

        public string ProgramSettingsFolder
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Settings");
            }
        }

        public string BackupSettingsPath
        {
            get
            {
                // Each backup name carries NowAsText, so two backups in the same second write to
                // the same file.
                return System.IO.Path.Combine(ProgramDataPath, "Settings\\BackupSettings_" + NowAsText + ".zip");
            }
        }

        public string DataHandlersPath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Settings\\DataHandlers");
            }
        }

        public string GlobalVariablesFilePath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Settings\\GlobalVariables.xml");
            }
        }

        public string SourceHandlingFilePath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Settings\\SourceHandling.xml");
            }
        }

        public string DataLoggingPath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "DataLogging");
            }
        }

        public string SettingsFilePath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Settings\\Settings.xml");
            }
        }

        public string FunctionsPath
        {
            get
            {
                return System.IO.Path.Combine(ProgramDataPath, "Functions");
            }
        }
        /// <summary>
        /// Set by any failing setup step and reset only in the constructor; while it is true
        /// StartIfReady never starts the controller.
        /// </summary>
        public bool ConfigurationHasErrors
        {
            get;
            set;
        }

        /// <summary>
        /// RefreshDataHandlers rebuilds this collection with Clear followed by Adds, so bound views
        /// see a reset and then one add per handler.
        /// </summary>
        public ObservableCollection<Sydevan.ALDETIX.DataHandler> DataHandlers
        {
            get { return this.dataHandlers; }
        }

        #region Settings

        private ObservableCollection<GlobalVariable> globalVariables;
        /// <summary>
        /// Replaced as a whole on reading; the setter notifies and marks the settings modified.
        /// </summary>
        public ObservableCollection<GlobalVariable> GlobalVariables
        {
            get
            {
                return this.globalVariables;
            }
            set
            {
                this.globalVariables = value;
                OnPropertyChanged("GlobalVariables");
            }
        }

        private ObservableCollection<DataHandlerRuleTemplate> dataHandlerRuleTemplates;
        public ObservableCollection<DataHandlerRuleTemplate> DataHandlerRuleTemplates
        {
            get
            {
                return this.dataHandlerRuleTemplates;
            }
            set
            {
                this.dataHandlerRuleTemplates = value;
                OnPropertyChanged("DataHandlerRuleTemplates");
            }
        }

        public List<Type> GlobalVariableTypes
        {
            get
            {
                return this.globalVariableTypes;
            }
            set
            {
                this.globalVariableTypes = value;
                OnPropertyChanged("GlobalVariableTypes");
            }
        }

        private List<SourceHandlingTemplate> sourceHandlingTemplates;
        public List<SourceHandlingTemplate> SourceHandlingTemplates
        {
            get
            {
                return this.sourceHandlingTemplates;
            }
            set
            {
                this.sourceHandlingTemplates = value;
                OnPropertyChanged("SourceHandlingTemplates");
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Sets Globals, compiles functions, creates sources and data handlers and initializes timers
        /// </summary>
        public void Initialize()
        {
            // Fills GlobalVariableTypes from the executing assembly and a fixed set of system
            // types.
            IntializeGlobalVariableTypes();
            // Creates the log folder so the log cleanup finds it.
            CreateDirectory(this.DataLoggingPath);
            // Depends on ReadConfiguration
            InitializeG();

            // Leaves DynamicAssembly null when the Functions folder is missing or compilation
            // fails; rule templates are then compiled against that null assembly.
            CompileDynamicBase();

            // Depends on G, DynamicAssembly
            InitializeDataHandlingTemplatesDictionary();

            // Depends on G, InitializeDataHandlingTemplatesDictionary()
            InitializeSourcesAndDataHandlers();
            // Fills the public list from the handlers created just above; server handlers appear
            // later through the CollectionChanged subscription.
            RefreshDataHandlers();
            // Runs last so the start poll cannot fire before sources and handlers exist.
            InitializeTimers();

        }

        /// <summary>
        /// Runs on a timer thread from StartIfReady. Setting IsStarted and stopping WaitToStart
        /// first means a later tick no longer sees ReadyToStart, so the sources are started once.
        /// </summary>
        private void Start()
        {
            // License checks Ok, switch to real start modus  
            Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.NonActiveMode = false;
            startstatus = StartedMode.IsStarted;
            WaitToStart.Stop();
            StartSources();
            UpdateDataHandlerInfo();
 
            this.StartTimers();
        }

        private void UpdateDataHandlerInfo()
        {
            this.DataHandlers.ToList().ForEach(dh=> dh.Info = "Update");
        }
        private void StartTimers()
        {
            // Runs one cleanup pass now; the timer then repeats it once a day.
            DeleteOldDataLogFiles(null, null);
            deleteDataLogsTimer.Start();
        }

        private void ReadConfiguration()
        {
            this.ReadGlobalVariablesConfiguration();
            this.ReadDataHandlerRuleTemplateConfiguration();
            this.ReadSourceHandlingTemplateConfiguration();

        }

        private void ReadSourceHandlingTemplateConfiguration()
        {            
            // When SourceHandling.xml is missing, the templates are read from the
            // SourceHandlingTemplates section of Settings.xml; the literal below, whose single
            // template is disabled, is passed to FromXMLFile as default content.
            string filePath = FileExists(SourceHandlingFilePath) ? SourceHandlingFilePath : SettingsFilePath;
            this.SourceHandlingTemplates = XMLSerialisation.FromXMLFile<SourceHandlingTemplate>(filePath, "SourceHandlingTemplates",
@"
<SourceHandlingTemplates>
  <SourceHandlingTemplate>
    <SourceName>SCANNER_I</SourceName>
    <DataHandlerName>ShowData</DataHandlerName>
    <Enable>false</Enable>
    <Comment>Barcode scanner input is passed to ASMS DataHandler</Comment>
  </SourceHandlingTemplate>
</SourceHandlingTemplates>");
        }

        private void ReadGlobalVariablesConfiguration()
        {
            // The literal is passed as default content: a serial port variable, a source variable
            // that names that port, and two pattern strings.
            this.GlobalVariables = new ObservableCollection<GlobalVariable>(
                XMLSerialisation.FromXMLFile<GlobalVariable>(GlobalVariablesFilePath, "GlobalVariables",
@"
<GlobalVariables>
  <GlobalVariable>
    <Name>SCANNER</Name>
    <Type>SerialPort</Type>
    <Value>COM1 ; 9600 ; None ; 8 ; One ; Windows-1252</Value>
    <Comment>Barcode scanner COM-port connection</Comment>
  </GlobalVariable>
  <GlobalVariable>
    <Name>SCANNER_I</Name>
    <Type>ComSource</Type>
    <Value>SCANNER</Value>
  </GlobalVariable>
  <GlobalVariable>
    <Name>REG_ASMS</Name>
    <Type>String</Type>
    <Value>(?&lt;data&gt;\d{1,4};#\w#.+[\r\n]+)</Value>
    <Comment>Send all ""#a#"" matching codes to ASMS</Comment>
  </GlobalVariable>
  <GlobalVariable>
    <Name>REG_ALL</Name>
    <Type>String</Type>
    <Value>(?&lt;data&gt;.+[\r\n]+)</Value>
  </GlobalVariable>
</GlobalVariables>
")
            );
        }

        public void SaveGlobalVariablesConfiguration()
        {
            try
            {
                // Variables with a blank name, such as an empty row added in an editor, are left
                // out of the saved file.
                XMLSerialisation.ToXMLFile<GlobalVariable>(
                    this.GlobalVariables.Where(gv => !String.IsNullOrWhiteSpace(gv.Name)).ToList(), "GlobalVariables", GlobalVariablesFilePath);
            }
            catch (Exception e)
            {
                // The error is shown and not rethrown, so SaveSettings goes on with the remaining
                // parts.
                MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSaving,"GlobalVariables",e.ToString()));
            }
        }

        public void SaveSourceHandlingTemplateConfiguration()
        {
            try
            {
                XMLSerialisation.ToXMLFile(SourceHandlingTemplates, "SourceHandlingTemplates", SourceHandlingFilePath);
            }
            catch(Exception e)
            {
                MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSaving, "SourceHandling", e.ToString()));
            }
        }

        /// <summary>
        /// The backup runs last so the zip holds the files just written.
        /// </summary>
        public void SaveSettings()
        {
            SaveSystemSettings();
            SaveDataHandlerRuleTemplateConfiguration();
            this.SaveGlobalVariablesConfiguration();
            this.SaveSourceHandlingTemplateConfiguration();
            BackupSettings();
        }
        private void BackupSettings()
        {
            try
            {
                // Disposing the archive at the end of the using block finishes the zip. Only
                // top-level *.xml files of Settings are added, so earlier .zip backups are not
                // included, and handler files come from their own folder.
                using (DevExpress.Utils.Zip.InternalZipArchive zip = new DevExpress.Utils.Zip.InternalZipArchive(BackupSettingsPath))
                {
                    Directory.GetFiles(this.ProgramSettingsFolder, "*.xml").ToList().ForEach(fn => zip.Add(fn));
                    if (DirectoryExists(DataHandlersPath))
                        Directory.GetFiles(DataHandlersPath, "*.xml").ToList().ForEach(fn => zip.Add(fn));                        
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSaving,"backup settings",e.ToString()));
            }
        }

        /// <summary>
        /// An existing Settings.xml keeps every section except System, whose inner XML is replaced
        /// from the in-memory settings; without the file, the whole in-memory document is saved
        /// once the folder exists. Any failure, such as a missing System node, is shown in a
        /// message box.
        /// </summary>
        private void SaveSystemSettings()
        {
            try
            {
                if (Controller.FileExists(this.SettingsFilePath))
                {
                    System.Xml.XmlDocument settingsXmlDoc = new System.Xml.XmlDocument();
                    settingsXmlDoc.Load(this.SettingsFilePath);
                    settingsXmlDoc.SelectSingleNode("ALDETIXSettings/System").InnerXml = this.XmlSettings.XmlDoc.SelectSingleNode("ALDETIXSettings/System").InnerXml;
                    settingsXmlDoc.Save(this.SettingsFilePath);
                }
                else
                    if (Controller.CreateDirectory(this.ProgramSettingsFolder))
                        this.XmlSettings.XmlDoc.Save(this.SettingsFilePath);
            }
            catch (Exception exc)
            {
                MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSaving,"System Settings",exc.ToString())); 
            }
        }

        private void StartSources()
        {
            // Each source is started on its own, so one failure does not stop the others; the
            // error is recorded on the global variable with the source's name and blocks the start
            // poll.
            foreach (ISource source in ActiveSources)
                try
                {
                    source.Start();
                }
                catch (Exception e)
                {
                    GlobalVariables.Where(gv => gv.Name == source.Name).First().Error = e.ToString();
                    ConfigurationHasErrors = true;
                }
        }

        public void StopSources()
        {
            // Works on a copy of the list and stops every active source.
            ActiveSources.ToList().ForEach(s => s.Stop());
        }

        #endregion
        #region Private Methods

        private void InitializeTimers()
        {
            // One day is 86,400,000 ms; this timer is only started by StartTimers after a
            // successful Start.
            deleteDataLogsTimer = new System.Timers.Timer(new TimeSpan(1, 0, 0, 0).TotalMilliseconds);
            deleteDataLogsTimer.Elapsed += DeleteOldDataLogFiles;

            // AutoReset is left at its default of true, so StartIfReady is called every second
            // until Start stops the timer.
            WaitToStart = new System.Timers.Timer(1000);
            WaitToStart.Elapsed += StartIfReady;
            WaitToStart.Start();
        }

        private void StartIfReady(object source, ElapsedEventArgs e)
        {       
            // Both conditions are needed: the license event must have set ReadyToStart and no
            // setup step may have reported an error.
            if (startstatus == StartedMode.ReadyToStart && !this.ConfigurationHasErrors)
            {
                this.Start();
            }
        }

        private void InitializeSourcesAndDataHandlers()
        {
            int i = 0;
            // The license value is unboxed as int. With a limit of 2 and three enabled templates,
            // the first two are set up and the third gets the exceeded-limit error and sets
            // ConfigurationHasErrors; disabled templates are not counted.
            int maxModules = (int)Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default["SourceHandling"];
            foreach (SourceHandlingTemplate sourceHandlingTemplate in SourceHandlingTemplates.Where(sht => sht.Enable))
            {
                i++;
                if (i <= maxModules)
                    InitialiseSourceAndDataHandlerFromSourceHandlingTemplate(sourceHandlingTemplate);
                else
                {
                    sourceHandlingTemplate.Error = String.Format(Sydevan.ALDETIX.Properties.Resources.MaxNumModuleExceeded,
                                                                 "SourceHandling",
                                                                 maxModules);
                    ConfigurationHasErrors = true;
                }
            }            
        }
        /// <summary>
        /// Returns false with the exception message when the variable reports its limit as
        /// exceeded, otherwise true with an empty message.
        /// </summary>
        private bool CheckMaxSources(string sourcename, out string errmsg)
        {
            errmsg = String.Empty;
            GlobalVariable gvar = GlobalVariables.Where(gv => gv.Name == sourcename).First();
            if (gvar != null)
                try
                {
                    gvar.CheckMaxNumberExceeded();
                }
                catch (Exception e)
                {
                    errmsg = e.Message;
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Each failing check assigns sht.Error; objects are created and linked only when HasError
        /// is false afterwards, otherwise ConfigurationHasErrors is set.
        /// </summary>
        private void InitialiseSourceAndDataHandlerFromSourceHandlingTemplate(SourceHandlingTemplate sht)
        {
            string sourceName = sht.SourceName;
            string dataHandlerName = sht.DataHandlerName;
            string loggerName = sht.Logger;
            // The source must be a key of G whose value implements ISource; only then is its
            // module limit checked.
            if ((sourceName == null) || !(G.ContainsKey(sourceName) && G[sourceName] is ISource))
                sht.Error = String.Format(Sydevan.ALDETIX.Properties.Resources.X0NotFoundX1, "Source", sourceName);
            else
            {
                string errmsg;
                if (!CheckMaxSources(sourceName, out errmsg))
                    sht.Error = errmsg;
            }
            if ((dataHandlerName == null) || !this.DataHandlingTemplatesDictionary.ContainsKey(dataHandlerName))
                sht.Error = String.Format(Sydevan.ALDETIX.Properties.Resources.X0NotFoundX1, "Datahandler", dataHandlerName);
            // A logger is optional: an empty name means no logger, but a given name must resolve
            // in G to a Logger.
            if (!String.IsNullOrEmpty(loggerName) && !(G.ContainsKey(loggerName) && G[loggerName] is Logger))
                sht.Error = String.Format(Sydevan.ALDETIX.Properties.Resources.X0NotFoundX1, "Logger", loggerName);
            if (!sht.HasError)
            {
                ISource source = (ISource)G[sourceName];
                if (!ActiveSources.Contains(source))
                    ActiveSources.Add(source);
                // The lookup cannot fail here, since the name was checked against the dictionary
                // above.
                DataHandlerTemplate dht = this.DataHandlingTemplatesDictionary[dataHandlerName];

                Logger logger = String.IsNullOrEmpty(loggerName) ? null : (Logger)G[loggerName];
                             
                // An IDataSource gets its single handler now; any other source is treated as a
                // TCPIPServerSource that creates handlers per client from the templates added to
                // it.
                if ((source) is IDataSource)
                {
                    DataHandler dhv = dht.CreateInstance((IDataSource)source, logger);
                    this.staticDataHandlers.Add(dhv);
                }

                else
                {
                    // The field keeps the server source set up most recently, and
                    // RefreshDataHandlers reads handlers only from that one.
                    serverSource = (TCPIPServerSource)source;                    
                    serverSource.DataHandlerTemplates.Add(dht);
                    serverSource.Logger = logger;
                    // DataHandlers of TCPServers are added when clients connect
                    serverSource.DataHandlers.CollectionChanged += DataHandlers_CollectionChanged;
                }
            }
            else ConfigurationHasErrors = true;
        }

        private void InitializeDataHandlingTemplatesDictionary()
        {
            // The query is evaluated lazily and runs twice, so the grouping below sees the
            // HasError state left by TryCompile.
            IEnumerable<DataHandlerRuleTemplate> ruleTemplates = DataHandlerRuleTemplates.Where(rt => rt.Enable);
            // Compile
            foreach (DataHandlerRuleTemplate rt in ruleTemplates)         
                if (!rt.TryCompile(this.G, this.DynamicAssembly))
                    this.ConfigurationHasErrors = true;
            // For handler "A" with rules r1 compiled and r2 failing, the template is built from r1
            // alone; if all of a handler's rules fail, it gets no entry and templates naming it
            // report it as not found.
            foreach(var g in ruleTemplates.GroupBy(rt => rt.DataHandlerName))
            {
                string dataHandlerName = g.Key;
                ICollection<DataHandlerRuleTemplate> rlist = g.Where(rt => !rt.HasError).ToList();
                if (rlist.Count > 0)
                {
                    // The buffer size defaults to 1000 and the number of handlings kept in memory
                    // to 100 when the settings lack them.
                    DataHandlerTemplate dataHandlerTemplate = new DataHandlerTemplate(
                                                this.G,
                                                rlist,XmlSettings.GetSetting("System/DataHandlerBufferSize", 1000),
                                                dataHandlerName,
                                                XmlSettings.GetSetting("System/MaxNumDataHandlingsInMemory", 100));
                    DataHandlingTemplatesDictionary[dataHandlerName] = dataHandlerTemplate;
                }
            }
        }

        private void InitializeG()
        {
            // Built from this controller's GlobalVariables, so ReadConfiguration must run first.
            G = GlobalVariableDictionary.FromGlobalVariableList(this);         
        }

        private void IntializeGlobalVariableTypes()
        {
            List<Type> types = new List<Type>();

            // Get all the loaded Sydevan Source and DataHandler Types
            var IOTypes = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().Where(t => GlobalVariable.IsIOType(t));            
            types.AddRange(IOTypes.ToList());

            // Add some system Types
            types.Add(typeof(string));
            types.Add(typeof(int));
            types.Add(typeof(double));
            types.Add(typeof(SerialPort));
            types.Add(typeof(Logger));
            types.Add(typeof(ArrayList));

            // Sort by name
            types.Sort((x, y) => x.Name.CompareTo(y.Name));
            GlobalVariableTypes = types;
        }

        void OnCodeMeterFound(Object obj, EventArgs args)
        {
            // Subscribed only when the license is valid; it moves ControllerOff to ReadyToStart
            // only if AutoStart is set, otherwise the controller is never started automatically.
            if (AutoStart && (startstatus == StartedMode.ControllerOff))
                startstatus = StartedMode.ReadyToStart;
        }

        /// <summary>
        /// Shuts down controller, disposes all objects
        /// </summary>
        public void ShutDown()
        {
            Dispose();
        }
        #endregion

        /// <summary>
        /// Rules from every *.xml file in the DataHandlers folder are joined in enumeration order;
        /// when the folder is missing or has no such file, the single disabled rule below is used.
        /// </summary>
        public void ReadDataHandlerRuleTemplateConfiguration()
        {
            List<DataHandlerRuleTemplate> rt = new List<DataHandlerRuleTemplate>();
            bool fileTypeRead = false;
            if (DirectoryExists(this.DataHandlersPath))
                foreach(string fileName in Directory.EnumerateFiles(this.DataHandlersPath, "*.xml"))
                {
                    fileTypeRead = true;
                    rt.AddRange(XMLSerialisation.FromXMLFile<DataHandlerRuleTemplate>(fileName, "DataHandlerRuleTemplates"));
                }
            if (!fileTypeRead)
                rt.AddRange(XMLSerialisation.FromXml<DataHandlerRuleTemplate>(
@"
<DataHandlerRuleTemplates>
  <DataHandlerRuleTemplate>
    <DataHandlerName>ShowData</DataHandlerName>
    <RegEx>G[""REG_ALL""]</RegEx>
    <Action>string data = R[""data""].ToString().Trim();
MessageBox.Show(""Data ="" + data );
</Action>
    <Enable>false</Enable>
  </DataHandlerRuleTemplate>
</DataHandlerRuleTemplates>
", "DataHandlerRuleTemplates"));
            DataHandlerRuleTemplates = new ObservableCollection<DataHandlerRuleTemplate>(rt);
        }

        public void SaveDataHandlerRuleTemplateConfiguration()
        {
            // Grouping comes first, then every existing handler file is deleted, so a renamed or
            // removed handler leaves no file that the reader would load again; each group is then
            // written to a file named after its handler.
            IEnumerable<IGrouping<string,DataHandlerRuleTemplate>> dhr = this.DataHandlerRuleTemplates.GroupBy(rt => rt.DataHandlerName);
            try
            {
                if (DirectoryExists(this.DataHandlersPath))
                    foreach (FileInfo fi in Directory.GetFiles(this.DataHandlersPath, "*.xml").Select(fn => new FileInfo(fn)).ToList())
                        fi.Delete();
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSaving, "DataHandler backup", e.ToString()));
            }
            // The folder may not exist on first save, or deleting may have failed; creating it
            // first lets the writes below proceed.
            CreateDirectory(this.DataHandlersPath);
            foreach (IGrouping<string, DataHandlerRuleTemplate> rt in dhr)
                try
                {
                    // Each handler is written in its own try, so one failed write does not stop
                    // the others.
                    XMLSerialisation.ToXMLFile<DataHandlerRuleTemplate>(rt.ToList(),
                                                                        "DataHandlerRuleTemplates",
                                                                        System.IO.Path.Combine(this.DataHandlersPath, rt.Key + ".xml"));
                }
                catch (Exception exc)
                { MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorSavingX0X1NX2, "DataHandler",rt.Key, exc.Message)); }
            
        }

        /// <summary>
        /// Static handlers come first, then those of the server source; clearing first avoids
        /// duplicates across repeated calls.
        /// </summary>
        public void RefreshDataHandlers()
        {
            dataHandlers.Clear();
            foreach (DataHandler dh in staticDataHandlers)
                dataHandlers.Add(dh);
            if (serverSource != null)
                foreach (DataHandler dh in serverSource.DataHandlers)
                    dataHandlers.Add(dh);
        }

        public void DataHandlers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshDataHandlers();
        }

        public void DeleteOldDataLogFiles(object source, ElapsedEventArgs e)
        {
            try
            {
                // With a retention of 30 days, a file last written 31 days ago gives a date before
                // today and is deleted, while one written 30 days ago at 10:00 gives today at
                // 10:00, which is not before midnight today, so it is kept.
                Directory.EnumerateFiles(this.DataLoggingPath, "*.log").Select(fn => new FileInfo(fn)).Where(fi => fi.LastWriteTime.AddDays(this.XmlSettings.GetSetting("System/DataLoggingRetentionDays", 30)) < DateTime.Today).ToList().ForEach(fi => fi.Delete());
            }
            catch (Exception)
            {
            }
        }


        #region Destructors

        /// <summary>
        /// Timers go first so no start or cleanup tick runs during teardown; each failing dispose
        /// is shown and the loop goes on. The final sleep blocks the caller for one second.
        /// </summary>
        public void Dispose()
        {
            WaitToStart?.Dispose();
            deleteDataLogsTimer?.Dispose();
            foreach (IDisposable disposable in this.G.Values.Where(obj => obj is IDisposable).Select(obj => obj as IDisposable))
                try
                {
                    disposable.Dispose();
                }
                catch (Exception e)
                {
                    MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorDisposingObjectX0NX1, disposable, e));
                }
            foreach (DataHandler datahandler in this.DataHandlers)
                try
                {
                    datahandler.Dispose();
                }
                catch (Exception e)
                {
                    MessageBox.Show(String.Format(Sydevan.ALDETIX.Properties.Resources.ErrorDisposingObjectX0NX1, datahandler, e));
                }
            System.Threading.Thread.Sleep(1000);
        }
        #endregion
        public static bool DirectoryExists(string dirpath)
        {
            // Null or empty gives false instead of an exception.
            return !String.IsNullOrEmpty(dirpath) ? new DirectoryInfo(dirpath).Exists : false;
        }

        public static bool FileExists(string fpath)
        {
            return !String.IsNullOrEmpty(fpath) ? new FileInfo(fpath).Exists : false;
        }
        /// <summary>
        /// Null or empty is treated as nothing to create and returns true; Create also makes
        /// missing parent folders, and a failure is shown and returns false.
        /// </summary>
        public static Boolean CreateDirectory(String dirpath)
        {
            if (String.IsNullOrEmpty(dirpath))
                return true;
            DirectoryInfo dirInfo = new DirectoryInfo(dirpath);
            try
            {
                if (dirInfo.Exists)
                    return true;
                dirInfo.Create();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Every file in the Functions folder, whatever its extension, is compiled together in a
        /// single call, so one error keeps all of them out of DynamicAssembly.
        /// </summary>
        private void CompileDynamicBase()
        {
            if (DirectoryExists(this.FunctionsPath))
            {
                // The comparer ignores letter case, so an error whose file name differs from the
                // enumerated path only in case still finds its entry.
                this.FunctionCompilerErrors = new Dictionary<string, ICollection<System.CodeDom.Compiler.CompilerError>>(StringComparer.InvariantCultureIgnoreCase);
                IEnumerable<String> fileNames = Directory.EnumerateFiles(this.FunctionsPath);
                foreach (String fileName in fileNames)
                    this.FunctionCompilerErrors.Add(fileName, new Collection<System.CodeDom.Compiler.CompilerError>());
                System.CodeDom.Compiler.CompilerResults cr = Compiler.Compile(fileNames.ToArray(), null);
                if (cr.Errors.HasErrors)
                {
                    foreach (System.CodeDom.Compiler.CompilerError error in cr.Errors)
                        this.functionCompilerErrors[error.FileName].Add(error);

                    this.ConfigurationHasErrors = true;
                }
                else
                    this.dynamicAssembly = cr.CompiledAssembly;
            }
        }

        /// <summary>
        /// Set by any notifying setter and cleared only in the constructor.
        /// </summary>
        public bool IsModified
        {
            get;
            private set;
        }

        /// <summary>
        /// Offers to save only when something changed, and returns true whether the user answers
        /// yes or no.
        /// </summary>
        public Boolean SaveModified()
        {
            if (this.IsModified)
            {
                if (MessageBox.Show(Sydevan.ALDETIX.Properties.Resources.AskSaveSettings, Sydevan.ALDETIX.Properties.Resources.SaveSettings + "?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    this.SaveSettings();
                }
            }
            return true;
        }
    }
}
