/*
 * Main window of a desktop tool built on the App's shared Controller, which serves as DataContext
 * and source of all configuration and runtime state. Its tabs form a settings view (global
 * variables, data handlers, source handling, function editor and function list) and an operation
 * view (monitoring and logging), and the menu switches between them. The constructor hooks
 * controller collections to refresh the foreign-key column choices, pushes controller state into
 * resources and grids, and then picks the first view. Monitoring shows a data handler's incoming
 * data and highlights selected windows of it. Logging reads dated log files back and can stage
 * them for a manual replay. The function editor manages the files in the controller's functions
 * folder, and closing the window always asks the controller to save what was modified.
 */
using Sydevan.SydevanLibrary.PelvoTo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

 public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Same object as DataContext, cast once in the constructor; it is set before
        /// InitializeComponent, so it is not null for any later handler.
        /// </summary>
        Controller controller;

        private FunctionVM functionVM;

        /// <summary>
        /// Raises PropertyChanged on every set, so XAML bindings to FunctionVM follow the new
        /// instance that RefreshFromController creates.
        /// </summary>
        public FunctionVM FunctionVM
        {
            get { return functionVM; }
            set
            {
                functionVM = value;
                OnPropertyChanged("FunctionVM");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Order matters: the DataContext and the controller field come first, then the XAML is
        /// built, and only then are the named controls (grid columns, combo boxes, tabs) filled and
        /// the view chosen.
        /// </summary>
        public MainWindow()
        {
            this.DataContext = ((App)Application.Current).Controller;
            this.controller = (Controller)this.DataContext;

            InitializeComponent();

            // Adding or removing global variables or rule templates re-runs SetFKItemSources;
            // edits to existing rows raise no CollectionChanged and are handled by the
            // RowEditEnding handlers further down.
            controller.GlobalVariables.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(SetFKItemSources);
            controller.DataHandlerRuleTemplates.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(SetFKItemSources);
            // Initial fill; the handler ignores its arguments, so null for both is fine.
            SetFKItemSources(null, null);

            // The language list depends on whatever product license cbxProductLicense holds at
            // this point.
            SetAvailableLanguagesItemSource();

            RefreshFromController();
            SetInitialView();
        }

        /// <summary>
        /// Configuration errors win: the warning is shown and the settings view opens. With no
        /// error but no enabled source handling template, settings also opens. Only otherwise does
        /// the operation view start.
        /// </summary>
        private void SetInitialView()
        {
            if (controller.ConfigurationHasErrors)
            {
                ShowConfigurationErrorWarning();
                mnuSettings_Click(null,null);
                return;
            }

            // An empty collection also counts as nothing enabled and leads to settings.
            if (controller.SourceHandlingTemplates.Where(sh => sh.Enable).Count() == 0)
            {
                mnuSettings_Click(null,null);
                return;
            }
            mnuOperation_Click(null,null);
        }

        private void RefreshFromController()
        {
            // Sets the XAML language from the controller's UI culture, so bound values are
            // formatted in that culture.
            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(controller.UICulture.TwoLetterISOLanguageName);
            ((FunctionHasErrorConverter)this.Resources["FunctionHasErrorConverter"]).FunctionCompilerErrors = controller.FunctionCompilerErrors;
            this.dgcTypeFK.ItemsSource = controller.GlobalVariableTypes;

            SetFuncionViewItemSource();

            (this.Resources["settingsXmlDocument"] as System.Windows.Data.XmlDataProvider).Document = controller.XmlSettings.XmlDoc;
            // A fresh FunctionVM over the current compiler errors replaces the old one, and the
            // setter notifies bindings.
            FunctionVM = new FunctionVM(controller.FunctionCompilerErrors); 

        }

        private void ShowConfigurationErrorWarning()
        {
            MessageBox.Show(Properties.Resources.ALDETIXHasConfigurationErrorsPleaseFix,Properties.Resources.ALDETIXConfigurationError);
        }


        /// <summary>
        /// Rebuilds the choice lists of three foreign-key columns. Handler names are made distinct
        /// because several rule templates can share a DataHandlerName. Sources are typed variables
        /// with IOType "I". Loggers are variables of Type "Logger" plus an empty string, so a
        /// logger can be left blank; Union also drops duplicate names.
        /// </summary>
        private void SetFKItemSources(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.dgcDataHandlerFK.ItemsSource = controller.DataHandlerRuleTemplates.Select(dhr => dhr.DataHandlerName).Distinct();
            dgcSourceFK.ItemsSource = controller.GlobalVariables.Where(v => v.Type != null && v.IOType == "I").Select(v => v.Name);            
            dgcLoggerFK.ItemsSource = controller.GlobalVariables.Where(v => v.Type != null && v.Type == "Logger").Select(v => v.Name).Union(new string[] { "" });
        }

        /// <summary>
        /// Settings view: shows the six configuration tabs, hides monitoring and logging, and
        /// selects the global variables tab. It ignores its arguments, which is why SetInitialView
        /// calls it with nulls.
        /// </summary>
        private void mnuSettings_Click(object sender, RoutedEventArgs e)
        {
            tabSystem.Visibility = System.Windows.Visibility.Visible;
            tabGlobalVariables.Visibility = System.Windows.Visibility.Visible;
            tabDataHandlers.Visibility = System.Windows.Visibility.Visible;
            tabSourceHandling.Visibility = System.Windows.Visibility.Visible;
            tabFunctionEditor.Visibility = System.Windows.Visibility.Visible;
            tabFunctionView.Visibility = System.Windows.Visibility.Visible;

            tabMonitoring.Visibility = System.Windows.Visibility.Collapsed;
            tabLogging.Visibility = System.Windows.Visibility.Collapsed;
            
            tabGlobalVariables.IsSelected = true;

        }

        /// <summary>
        /// Operation view, the mirror image of mnuSettings_Click: only monitoring and logging are
        /// shown, and monitoring is selected.
        /// </summary>
        private void mnuOperation_Click(object sender, RoutedEventArgs e)
        {
            tabSystem.Visibility = System.Windows.Visibility.Collapsed;
            tabGlobalVariables.Visibility = System.Windows.Visibility.Collapsed;
            tabDataHandlers.Visibility = System.Windows.Visibility.Collapsed;
            tabSourceHandling.Visibility = System.Windows.Visibility.Collapsed;
            tabFunctionEditor.Visibility = System.Windows.Visibility.Collapsed;
            tabFunctionView.Visibility = System.Windows.Visibility.Collapsed;

            tabMonitoring.Visibility = System.Windows.Visibility.Visible;
            tabLogging.Visibility = System.Windows.Visibility.Visible;
            tabMonitoring.IsSelected = true;
        }

        /// <summary>
        /// txtIn's DataContext must be a BindableObservableCollection&lt;DataHandling&gt; or null,
        /// because both casts are direct. The handler moves the change subscription from the old
        /// collection to the new one, so a replaced collection stops redrawing txtIn, and then it
        /// redraws at once.
        /// </summary>
        private void txtIn_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BindableObservableCollection<DataHandling> oldCollection =  (BindableObservableCollection<DataHandling> )e.OldValue;
            if (oldCollection != null)
            {
                // A new delegate instance still removes the earlier one, since delegates with the
                // same target and method compare equal.
                oldCollection.CollectionChanged -= 
                    new System.Collections.Specialized.NotifyCollectionChangedEventHandler(dataHandlings_CollectionChanged);
            }
            BindableObservableCollection<DataHandling> newCollection =  (BindableObservableCollection<DataHandling> )e.NewValue;
            if (newCollection != null)
            {
                newCollection.CollectionChanged += 
                    new System.Collections.Specialized.NotifyCollectionChangedEventHandler(dataHandlings_CollectionChanged);
            }
            setTxtIn();
            SetTxtInDetailFromSelectedDataHandling();
        }

        private void dataHandlings_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            setTxtIn();
            SetTxtInDetailFromSelectedDataHandling();
        }

        /// <summary>
        /// Rebuilds txtIn from scratch with one Run per DataHandling, holding its DataWindow.Data.
        /// The colour is toggled before each run, so with three handlings the runs are red, black,
        /// red and neighbouring chunks stay apart. txtIn's parent must be a ScrollViewer, which is
        /// scrolled to the bottom right so the newest data is visible.
        /// </summary>
        private void setTxtIn()
        {
            ICollection<DataHandling> dataHandlings = (ICollection<DataHandling>)txtIn.DataContext;

            txtIn.Inlines.Clear();

            Brush fg = Brushes.Black;
            if (dataHandlings != null)
            {
                foreach (DataHandling dh in dataHandlings)
                {
                    fg = (fg == Brushes.Black) ? Brushes.Red : Brushes.Black;
                    Run run = new Run(dh.DataWindow.Data);
                    run.Foreground = fg;
                    txtIn.Inlines.Add(run);
                }
            }
            ScrollViewer sv = (ScrollViewer)txtIn.Parent;
            sv.ScrollToRightEnd();
            sv.ScrollToEnd();
        }

        private void btnClearBuffer_Click(object sender, RoutedEventArgs e)
        {
            // Reset is called on whichever DataHandler txtBuffer is bound to; with no handler
            // nothing happens.
            DataHandler dh = (DataHandler)txtBuffer.DataContext;
            if (dh != null)
            {
                dh.Reset();
            }
        }

        private void txtBuffer_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moves the caret to the end and scrolls to its rectangle, so the latest buffer text
            // stays in view as the buffer grows.
            txtBuffer.CaretIndex = txtBuffer.Text.Length;
            Rect crt = txtBuffer.GetRectFromCharacterIndex(txtBuffer.CaretIndex);
            txtBuffer.ScrollToHorizontalOffset(crt.Right);
            txtBuffer.ScrollToVerticalOffset(crt.Bottom);
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            DataHandler dh = (DataHandler)txtManual.DataContext;
            if (dh != null)
            {
                // Only this button passes the text through StringUtilities.ParseEscapeCode; the
                // caret-based buttons below send raw characters.
                dh.HandleData(StringUtilities.ParseEscapeCode(txtManual.Text));
            }
        }

        private void btnSendBefore_Click(object sender, RoutedEventArgs e)
        {
            DataHandler dh = (DataHandler)txtManual.DataContext;
            if (dh != null)
            {
                // Sends the raw text before the caret. With the caret at 0 it sends an empty
                // string.
                dh.HandleData(txtManual.Text.Substring(0, txtManual.CaretIndex));
                txtManual.Focus();
            }
        }

        private void btnSendIncremental_Click(object sender, RoutedEventArgs e)
        {
            DataHandler dh = (DataHandler)txtManual.DataContext;
            // Sends one character at the caret and then moves the caret on. With text "ABC" and
            // the caret at 1, it sends "B" and the caret goes to 2. At the end of the text nothing
            // is sent.
            if (dh != null&& txtManual.CaretIndex<txtManual.Text.Length)
            {
                string c = txtManual.Text.Substring(txtManual.CaretIndex,1);
                dh.HandleData(c);
                txtManual.CaretIndex++;
                txtManual.Focus();
            }
        }

        

        /// <summary>
        /// Auto-send fires only while the box has focus and cbAutoSend is checked, so setting the
        /// text from code, as the replay button does, sends nothing unless the box is focused. Each
        /// change sends just its added text, read from the new Text at the change offset, while
        /// deletions send nothing.
        /// </summary>
        private void txtManual_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataHandler dh = (DataHandler)txtManual.DataContext;
            if (dh != null && txtManual.IsFocused && cbAutoSend.IsChecked == true)
            {
                foreach (TextChange tch in e.Changes)
                {
                    if (tch.AddedLength > 0)
                    {
                        string c = txtManual.Text.Substring(tch.Offset, tch.AddedLength);
                        dh.HandleData(c);
                    }
                }
            }
        }

        private void dgDataHandlings_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Adds a descending TimeStamp sort to the default view, so the newest handling is
            // listed first, and then redraws the detail view.
            System.Windows.Data.CollectionViewSource.GetDefaultView(dgDataHandlings.Items).SortDescriptions.Add(new SortDescription("TimeStamp",ListSortDirection.Descending));
            SetTxtInDetailFromSelectedDataHandling();
        }

        /// <summary>
        /// Fills inlines with the container window's data and highlights the part covered by
        /// highLightWindow. Both windows use absolute positions, so offsets are taken relative to
        /// containerWindow.BeginPosition, and EndPosition counts as inclusive, hence the +1.
        /// Example: a container that begins at 100 with "ABCDEFGH" and a highlight from 102 to 104
        /// give offsets 2 and 5, so "CDE" turns yellow.
        /// </summary>
        private void PerformHighLighting(InlineCollection inlines, DataWindow containerWindow, DataWindow highLightWindow)
        {
            inlines.Clear();
            if (containerWindow != null)
            {
                inlines.Add(new Run(containerWindow.Data));
                if (highLightWindow != null)
                {
                    TextPointer btStart = inlines.FirstInline.ContentStart;
                    TextPointer hBegin = btStart.GetPositionAtOffset(highLightWindow.BeginPosition - containerWindow.BeginPosition);
                    TextPointer hEnd = btStart.GetPositionAtOffset(1 + (highLightWindow.EndPosition - containerWindow.BeginPosition));
                    // A highlight beyond the run's text gives a null pointer, and then the text is
                    // shown without a highlight.
                    if (hBegin != null && hEnd != null)
                    {
                        // The Span constructor moves the content between the two pointers into the
                        // new span inside the existing inline tree, so it needs no Add.
                        Span span = new Span(hBegin, hEnd);
                        span.Background = Brushes.Yellow;
                    }
                }
            }
            else
            {
                // With no selected handler an empty Run is added.
                inlines.Add(new Run());
            }
        }

        /// <summary>
        /// The container is the selected handler's DataHandlingsWindow, and the highlight comes
        /// from the handling and rule-match selection.
        /// </summary>
        private void SetTxtInDetailFromSelectedDataHandling()
        {
            DataWindow highLightWindow = getHighLightWindowFromDataHandlingSelection();
            DataWindow containerWindow = getDataHandlingsDataWindowFromSelectedDataHandler();
            PerformHighLighting(txtInDetail.Inlines, containerWindow, highLightWindow);
            ((ScrollViewer)txtInDetail.Parent).ScrollToRightEnd();
        }

        /// <summary>
        /// A selected DataHandling highlights its own DataWindow, and a rule match selected in that
        /// row's details grid overrides it with the match's MatchWindow. With no selected handling
        /// it returns null, so nothing is highlighted.
        /// </summary>
        private DataWindow getHighLightWindowFromDataHandlingSelection()
        {
            DataWindow highLightWindow = null;
            DataHandling dh = dgDataHandlings.SelectedItem as DataHandling;
            if (dh != null)
            {
                highLightWindow = dh.DataWindow;

                DataGrid rulesMatchGrid = getSelectedSubDataGrid(dgDataHandlings);
                if(rulesMatchGrid != null)
                {
                    DataHandlerRuleMatch match = rulesMatchGrid.SelectedItem as DataHandlerRuleMatch;
                    if (match != null)
                    {
                        highLightWindow = match.MatchWindow;
                    }
                }
            }
            return highLightWindow; 
        }

        /// <summary>
        /// Finds the rule-match grid inside the details of the selected row. It returns null when
        /// no row container exists for the selected item (nothing selected or the row not
        /// generated) or when the details presenter has no template. Otherwise it looks up the
        /// element named "dgDataHandlerRuleMatches" in that template.
        /// </summary>
        private static DataGrid getSelectedSubDataGrid(DataGrid dg)
        {
            DataGridRow row = (DataGridRow)dg.ItemContainerGenerator.ContainerFromItem(dg.SelectedItem);
            if (row != null)
            {                
                System.Windows.Controls.Primitives.DataGridDetailsPresenter dgdp = UIHelper.FindVisualChild<System.Windows.Controls.Primitives.DataGridDetailsPresenter>(row);
                DataTemplate dataTemplate = dgdp.ContentTemplate;
                if (dataTemplate != null)
                {
                    return dataTemplate.FindName("dgDataHandlerRuleMatches", dgdp) as DataGrid;
                }
                return null;
            }
            return null;
        }

        public DataWindow getDataHandlingsDataWindowFromSelectedDataHandler()
        {
            DataHandler dh = dgDataHandlers.SelectedItem as DataHandler;
            if (dh != null)
            {
                return dh.DataHandlingsWindow;
            }
            return null;
        }

        /// <summary>
        /// Each time the monitoring tab loads with handlers but no selection, the first handler is
        /// selected.
        /// </summary>
        private void tabMonitoring_Loaded(object sender, RoutedEventArgs e)
        {
            if (dgDataHandlers.HasItems && dgDataHandlers.SelectedIndex == -1)
            {
                dgDataHandlers.SelectedIndex = 0; 
            }
        }

        /// <summary>
        /// matchGrid must not be null; a selection that is not a DataHandlerRuleMatch gives null.
        /// </summary>
        public DataWindow getMatchWindowFromSelectedMatch(DataGrid matchGrid)
        {
            DataHandlerRuleMatch match = matchGrid.SelectedItem as DataHandlerRuleMatch;
            if (match != null)
            {
                return match.MatchWindow;
            }
            return null;
        }

        /// <summary>
        /// Like SetTxtInDetailFromSelectedDataHandling, except that the highlight comes straight
        /// from the given match grid and not from the selected row.
        /// </summary>
        private void SetTxtInDetailFromSelectedMatch(DataGrid matchGrid)
        {
            DataWindow highLightWindow = getMatchWindowFromSelectedMatch(matchGrid);
            DataWindow containerWindow = getDataHandlingsDataWindowFromSelectedDataHandler();
            PerformHighLighting(txtInDetail.Inlines, containerWindow, highLightWindow);
            ((ScrollViewer)txtInDetail.Parent).ScrollToRightEnd();
        }

        /// <summary>
        /// Opening or closing a row's details clears that details grid's match selection, so the
        /// highlight falls back to the handling's own window.
        /// </summary>
        private void dgDataHandlings_RowDetailsVisibilityChanged(object sender, DataGridRowDetailsEventArgs e)
        {

            DataGrid dg = UIHelper.FindVisualChild<DataGrid>(e.DetailsElement);
            if (dg != null)
            {
                dg.SelectedIndex = -1; //clear selection in DataHandlerRuleMatches DataGrid
            }

            SetTxtInDetailFromSelectedDataHandling();    
        }

        private void dgDataHandlerRuleMatches_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            if (dg != null)
            {
              SetTxtInDetailFromSelectedMatch(dg);
            }
            
        }

        private void dgGlobalVariables_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the clicked link's absolute URI through Process.Start.
            Process.Start((e.OriginalSource as Hyperlink).NavigateUri.AbsoluteUri);
        }

        private void dpFromDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            SetDgDataHandlersLoggingItemsSourceAndSelectionView();
        }

        private void dpToDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            SetDgDataHandlersLoggingItemsSourceAndSelectionView();
        }

        /// <summary>
        /// Reloads the logged handlings of the selected logging handler within the date range, or
        /// clears the list when no handler is selected. The selection view is then rebuilt, because
        /// the new items source replaces the old selection.
        /// </summary>
        private void SetDgDataHandlersLoggingItemsSourceAndSelectionView()
        {
            string fileNameBase;

            DataHandler dh = dgDataHandlersLogging.SelectedItem as DataHandler;
            DateTime? fromDate = dpFromDate.SelectedDate;
            DateTime? toDate = dpToDate.SelectedDate;

            if (dh != null)
            {
                fileNameBase = FileDataLogger.GenerateDataLoggerFileNameBase(dh);
                dgDataHandlingsLogging.ItemsSource = ReadDataHandlingsFromFile(fileNameBase, fromDate, toDate);
            }
            else
            {
                dgDataHandlingsLogging.ItemsSource = null; 
            }
            setSelectionView();
        }

        /// <summary>
        /// A missing date leaves that side open (MinValue or MaxValue). Log files are matched by
        /// the valid-file-name form of the base plus " *.log", and each file's date comes from its
        /// name and is compared with both bounds inclusively. Every matching file is read as XML
        /// with the root "DataHandlings", and the results are appended in directory enumeration
        /// order.
        /// </summary>
        private ICollection<DataHandling> ReadDataHandlingsFromFile(string fileNameBase, DateTime? fromDate, DateTime? toDate)
        {
            DateTime fromFilterDate = fromDate ?? DateTime.MinValue;
            DateTime toFilterDate = toDate ?? DateTime.MaxValue;

            List<DataHandling> filteredDataHandlings = new List<DataHandling>();

            foreach (FileInfo fi in Directory.EnumerateFiles(controller.DataLoggingPath, FileDataLogger.ToValidFileName(fileNameBase) + " *.log").Select(fn => new FileInfo(fn)).Where(fi =>
                            FileDataLogger.ParseFileNameDate(fi.Name) >= fromFilterDate && 
                            FileDataLogger.ParseFileNameDate(fi.Name) <= toFilterDate)
                    )
            {
                filteredDataHandlings.AddRange(XMLSerialisation.FromXMLFile<DataHandling>(fi.FullName, "DataHandlings", null));
            }

            return filteredDataHandlings;
        }

        private void dgDataHandlersLogging_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetDgDataHandlersLoggingItemsSourceAndSelectionView();
        }

        /// <summary>
        /// Ascending TimeStamp order, whatever order the rows were clicked in.
        /// </summary>
        private IEnumerable<DataHandling> GetSelectedDataHandlings()
        {
            return dgDataHandlingsLogging.SelectedItems.Cast<DataHandling>().OrderBy(dh => dh.TimeStamp);
        }

        /// <summary>
        /// Shows the buffer as it was before the earliest selected handling, then the selected
        /// input chunks in alternating red and black, as in setTxtIn. With nothing selected, both
        /// displays are cleared.
        /// </summary>
        private void setSelectionView()
        {
            IEnumerable<DataHandling> selectedDataHandlings = GetSelectedDataHandlings();
            if (selectedDataHandlings.Count() > 0)
            {
                txtBufferBeforeLogging.Text = selectedDataHandlings.First().BufferWindowBefore.Data;

                txtInLogging.Inlines.Clear();

                Brush fg = Brushes.Black;
                if (selectedDataHandlings != null)
                {
                    foreach (DataHandling dh in selectedDataHandlings)
                    {
                        fg = (fg == Brushes.Black) ? Brushes.Red : Brushes.Black;
                        Run run = new Run(dh.DataWindow.Data);
                        run.Foreground = fg;
                        txtInLogging.Inlines.Add(run);
                    }
                }
                ScrollViewer svLC = (ScrollViewer)txtInLogging.Parent;
                svLC.ScrollToRightEnd();
            }
            else
            {
                txtBufferBeforeLogging.Text = String.Empty;
                txtInLogging.Inlines.Clear();
            }
        }

        private void dgDataHandlingsLogging_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setSelectionView();
        }

        /// <summary>
        /// Stages a replay and needs a logging handler and at least one logged handling. The
        /// handler is reset, and its buffer is replaced by the content before the earliest selected
        /// handling, keeping the BeginPosition it has after Reset. The logged input, which is the
        /// text of all runs joined, goes into the manual box, where it is not auto-sent because the
        /// box is not focused. The same handler is then selected in monitoring and that tab opens,
        /// so the user can send the text.
        /// </summary>
        private void btnManualReplay_Click(object sender, RoutedEventArgs e)
        {
            if (dgDataHandlersLogging.SelectedItems.Count > 0 && dgDataHandlingsLogging.SelectedItems.Count > 0)
            {
                DataHandler dh = (DataHandler)dgDataHandlersLogging.SelectedItem;
                dh.Reset();
                dh.BufferWindow = new DataWindow(
                    dh.BufferWindow.BeginPosition,
                    GetSelectedDataHandlings().First().BufferWindowBefore.Data
                    );
                
                txtManual.Text = txtInLogging.Text;
                dgDataHandlers.SelectedItem = dgDataHandlersLogging.SelectedItem;
                this.tabMonitoring.IsSelected = true;
            }
        }

        /// <summary>
        /// Each time the logging tab loads, both pickers are set to today, and their change
        /// handlers reload the list.
        /// </summary>
        private void tabLogging_Loaded(object sender, RoutedEventArgs e)
        {
            dpFromDate.SelectedDate = DateTime.Today;
            dpToDate.SelectedDate = DateTime.Today;
        }

        private void btnForceLog_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is archived while no handler, or one without a logger, is selected.
            (dgDataHandlersLogging.SelectedItem as DataHandler)?.FileDataLogger?.PerformArchivation();
            // Reloads afterwards, so that data just archived shows up in the list.
            SetDgDataHandlersLoggingItemsSourceAndSelectionView();
        }

        /// <summary>
        /// Lists the public instance methods of the first type in the compiled function assembly.
        /// Inherited object members and property accessors are removed by substring match on the
        /// name, so a user function whose name contains, for example, "Equals" or "get_" is hidden
        /// as well. While no assembly is compiled, the grid keeps its earlier source.
        /// </summary>
        private void SetFuncionViewItemSource()
        {
            if (controller.DynamicAssembly != null)
            {
                IEnumerable<MethodInfo> methods = controller.DynamicAssembly.GetTypes()[0].GetMethods(BindingFlags.Public | BindingFlags.Instance).AsEnumerable().Where(delegate(MethodInfo mi) {
                    return !mi.Name.Contains("get_") && !mi.Name.Contains("set_") && !mi.Name.Contains("ToString") && !mi.Name.Contains("GetType") && !mi.Name.Contains("GetHashCode") && !mi.Name.Contains("Equals"); 
                });
                dgFunctions.ItemsSource = methods; 
            }
        }

        private void dgFunctions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MethodInfo mi = dgFunctions.SelectedItem as MethodInfo;
            this.txtMethodDescription.Text = getFunctionDescription(mi);
        }

        /// <summary>
        /// A LocalizedDescriptionAttribute is used first. After that, a DescriptionAttribute counts
        /// only when its Culture equals the controller's UI culture. Otherwise the result is an
        /// empty string. Any exception becomes the localized error text, filled with its message
        /// and a sample of the expected attribute form.
        /// </summary>
        private string getFunctionDescription(MethodInfo mi)
        {
            try
            {
                object[] attributes = mi.GetCustomAttributes(typeof(LocalizedDescriptionAttribute), true);
                if (attributes.Length > 0)
                {
                    return ((LocalizedDescriptionAttribute)attributes[0]).DisplayName;
                }

                attributes = mi.GetCustomAttributes(typeof(DescriptionAttribute), true);
                if (attributes.Length > 0)
                {
                    DescriptionAttribute descr = (DescriptionAttribute)attributes[0];
                    if (descr.Culture.Equals(controller.UICulture))
                    {
                        return descr.DisplayName;
                    }
                }

            }
            catch (Exception e)
            {
                return String.Format(Properties.Resources.ErrorInFunctionDescription, e.Message, "[Description(\"en\",\"my in-file english description\")]");
            }
            return String.Empty;
        }

        /// <summary>
        /// New rule templates start enabled.
        /// </summary>
        private void dgDataHandlerRuleTemplates_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            ((DataHandlerRuleTemplate)e.NewItem).Enable = true; 
        }

        /// <summary>
        /// New source handling templates also start enabled, which affects the check in
        /// SetInitialView at the next start.
        /// </summary>
        private void dgSourceHandling_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            ((SourceHandlingTemplate)e.NewItem).Enable = true; 
        }


        /// <summary>
        /// The grid gets a deferred query over every file in the folder, not only .cs files.
        /// Refreshing its default view enumerates it again, which is how RefreshFunctionFilesGrid
        /// picks up created, copied, renamed or deleted files. If the folder does not exist, the
        /// grid keeps its earlier source.
        /// </summary>
        private void SetFunctionFilesItemSource()
        {
            if (Controller.DirectoryExists(controller.FunctionsPath))
            {
                IEnumerable<FileInfo> fi = Directory.EnumerateFiles(controller.FunctionsPath).Select(fn => new FileInfo(fn));
                dgFunctionFiles.ItemsSource = fi; 
            }
        }

        private void tabFunctionEditor_Loaded(object sender, RoutedEventArgs e)
        {
            SetFunctionFilesItemSource();
            dgFunctionFiles.SelectedIndex=0;
        }

        private void btnSaveFunction_Click(object sender, RoutedEventArgs e)
        {
            SaveFunction();
        }

        /// <summary>
        /// FunctionVM.Text is written only when the editor was marked dirty.
        /// </summary>
        private void SaveFunction()
        {
            if (FunctionVM != null && FunctionVM.FunctionEditorTextDirty)
            {
                FunctionVM.Text = txtFunctionEditor.Text;
            }
        }

        private void btnDiscardFunction_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the editor from its binding source and drops unsaved typing; the dirty flag
            // stays as it is.
            txtFunctionEditor.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
        }

        /// <summary>
        /// Text input and key presses both mark the text dirty; PreviewKeyDown also catches keys
        /// such as Backspace and Delete, which produce no text input. Navigation keys mark it too.
        /// </summary>
        private void txtFunctionEditor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            this.FunctionVM.FunctionEditorTextDirty = true;
        }

        private void txtFunctionEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            this.FunctionVM.FunctionEditorTextDirty = true;
        }

        private void btnNewFunction_Click(object sender, RoutedEventArgs e)
        {
            // Cancel or blank input trims to empty, and nothing is created.
            string newFunctionName = (Microsoft.VisualBasic.Interaction.InputBox(Properties.Resources.EnterFunctionName, Properties.Resources.NewFunction)).Trim();
            if (!string.IsNullOrWhiteSpace(newFunctionName))
            {
                // The new file is the template resource with every "FunctionTemplate" replaced by
                // the given name.
                string fileName = newFunctionName + ".cs";
                string filePath = Path.Combine(controller.FunctionsPath, fileName);
                try
                {
                    // CreateNew throws if the file exists, so an existing function is never
                    // overwritten, and the error is shown.
                    using (StreamWriter tw = new StreamWriter(new FileStream(filePath, FileMode.CreateNew)))
                    {
                        string template = Properties.Resources.FunctionTemplate;
                        tw.Write(template.Replace("FunctionTemplate", newFunctionName));
                    }
                    RefreshFunctionFilesGrid();
                    // After the refresh, the new file is selected through SelectedValue.
                    dgFunctionFiles.SelectedValue = filePath;

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void RefreshFunctionFilesGrid()
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(dgFunctionFiles.ItemsSource).Refresh();
        }

        /// <summary>
        /// The clone is a byte copy of the selected file under the new name. File.Copy does not
        /// overwrite, so an existing target, like having no file selected, ends in the message box.
        /// </summary>
        private void mnuCloneFile_Click(object sender, RoutedEventArgs e)
        {
            FileInfo fi = dgFunctionFiles.SelectedItem as FileInfo;

            string fileName;
            string filePath;
            string cloneFunctionName = (Microsoft.VisualBasic.Interaction.InputBox(Properties.Resources.EnterFunctionName, Properties.Resources.NewFunction)).Trim();
            if (!string.IsNullOrWhiteSpace(cloneFunctionName))
            {
                fileName = cloneFunctionName + ".cs";
                filePath = Path.Combine(controller.FunctionsPath, fileName);
                try
                {
                    File.Copy(fi.FullName, filePath);

                    RefreshFunctionFilesGrid();
                    dgFunctionFiles.SelectedValue = filePath; 
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletion needs FunctionVM.CanDelete and a confirmation. Afterwards the old index is
        /// selected again, so the file that moved into that position becomes selected.
        /// </summary>
        private void mnuDeleteFile_Click(object sender, RoutedEventArgs e)
        {
             try
             {
                 if (!FunctionVM.CanDelete)
                     return;
                 int index = dgFunctionFiles.SelectedIndex;
                 FileInfo fi = dgFunctionFiles.SelectedItem as FileInfo;
                 if (MessageBox.Show(String.Format(Properties.Resources.DeleteX0, fi.Name), Properties.Resources.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                 {
                      fi.Delete();
                     RefreshFunctionFilesGrid();
                     dgFunctionFiles.SelectedIndex=index;
                 }
             }
             catch(Exception ex)
             {
                 MessageBox.Show(ex.Message);
             }
        }

        

        private void mnuRenameFile_Click(object sender, RoutedEventArgs e)
        {
            FileInfo fi = dgFunctionFiles.SelectedItem as FileInfo;
            if (fi == null)
                return;
            // The name is the part before the first ".cs", or the whole name when it has none.
            int csIndex = fi.Name.IndexOf(".cs");
            string oldFunctionName = (csIndex < 0) ? fi.Name : fi.Name.Substring(0, csIndex);
            // The dialog starts with the current name. The comparison is case-sensitive, so
            // changing only the case still attempts a move; MoveTo throws if the target exists,
            // and the message is shown.
            string newFunctionName = (Microsoft.VisualBasic.Interaction.InputBox(Properties.Resources.EnterFunctionName, Properties.Resources.RenameFile,  oldFunctionName)).Trim();
            if (!string.IsNullOrWhiteSpace(newFunctionName) && newFunctionName != oldFunctionName)
            {
                string fileName;
                string filePath;
               
                fileName = newFunctionName + ".cs";
                filePath = Path.Combine(controller.FunctionsPath, fileName);

                try
                {
                    fi.MoveTo(filePath);
                    RefreshFunctionFilesGrid();

                    //select renamed file in dgFunctionFiles  
                    dgFunctionFiles.SelectedValue = filePath; 
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void mnuRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The index is kept across the refresh, so the same position stays selected.
            int index = dgFunctionFiles.SelectedIndex;
            RefreshFunctionFilesGrid();
            dgFunctionFiles.SelectedIndex = index;
        }

        /// <summary>
        /// Editing an existing variable, such as its Type or IOType, raises no CollectionChanged,
        /// so the choice lists are rebuilt here.
        /// </summary>
        private void dgGlobalVariables_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            SetFKItemSources(null, null);
        }

        private void dgDataHandlerRuleTemplates_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            SetFKItemSources(null, null);
        }

        /// <summary>
        /// The restart flag is set before Close, and OnClosing still saves modified data.
        /// </summary>
        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            ((App)App.Current).RestartOnShutDown = true;
            this.Close();
        }

        private void mnuExportFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                // Copies the selected function file into the chosen folder and overwrites any file
                // of the same name there. An empty SelectedPath skips the copy.
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.ShowDialog();
                if (!string.IsNullOrEmpty(dialog.SelectedPath))
                {
                    FileInfo selectedFileInfo = (FileInfo)dgFunctionFiles.SelectedItem;
                    selectedFileInfo.CopyTo(Path.Combine(dialog.SelectedPath, selectedFileInfo.Name), true);  
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void mnuImportFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object selctedItem = dgFunctionFiles.SelectedValue;
                System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
                dialog.Filter = "cs files (*.cs)|*.cs|All files (*.*)|*.*";
                dialog.Multiselect = true;
                dialog.ShowDialog();
                // Canceling the dialog leaves FileNames empty. Each chosen file is copied into the
                // functions folder and overwrites an existing file only after confirmation. The
                // previous selection is then restored by value.
                if (dialog.FileNames.Length > 0)
                {
                    IEnumerable<FileInfo> fileInfos = dialog.FileNames.Select(fn => new FileInfo(fn));
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        FileInfo newFileInfo = new FileInfo(Path.Combine(controller.FunctionsPath, fileInfo.Name));
                        if (!newFileInfo.Exists || (MessageBox.Show(String.Format(Properties.Resources.OverwriteFile, newFileInfo.Name), Properties.Resources.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK))
                        {
                            fileInfo.CopyTo(newFileInfo.FullName, true);
                        }
                    }
                }
                RefreshFunctionFilesGrid();
                dgFunctionFiles.SelectedValue = selctedItem;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void mnuImportDH_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
                dialog.Filter = "DataHandler files (*.xml)|*.xml|All files (*.*)|*.*";
                dialog.Multiselect = true;
                dialog.ShowDialog();
                // Data handler files are copied into the data handlers folder under the same
                // confirmation rule. The rule templates are then reread from the controller, even
                // when no file was chosen.
                if (dialog.FileNames.Length > 0)
                {
                    IEnumerable<FileInfo> fileInfos = dialog.FileNames.Select(fn => new FileInfo(fn));
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        FileInfo newFileInfo = new FileInfo(Path.Combine(controller.DataHandlersPath, fileInfo.Name));
                        if (!newFileInfo.Exists || (MessageBox.Show(String.Format(Properties.Resources.OverwriteFile, newFileInfo.Name), Properties.Resources.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK))
                        {
                            fileInfo.CopyTo(newFileInfo.FullName, true);
                        }
                    }
                }
                controller.ReadDataHandlerRuleTemplateConfiguration();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void mnuUserManual_Click(object sender, RoutedEventArgs e)
        {
            // The manual is a PDF beside the executable. Any failure to start it is shown as
            // file-not-found with the full path.
            string filePath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "Documentation\\ALDETIX Manual.pdf");
            try
            {
                Process.Start(filePath);
            }
            catch (Exception )
            {
                MessageBox.Show(String.Format(Properties.Resources.FileNotFoundX0,filePath));
            }
        }

        private void mnuRemoteAssistance_Click(object sender, RoutedEventArgs e)
        {
            // A helper program is started from a folder beside the executable, with the same
            // file-not-found message on any failure.
            string filePath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "External Applications\\TeamViewerQS.exe");
            try
            {
                Process.Start(filePath);
            }
            catch (Exception )
            {
                MessageBox.Show(String.Format(Properties.Resources.FileNotFoundX0, filePath));
            }
        }

        private void SetAvailableLanguagesItemSource()
        {
            // The selected license is cast to string, and it is null when nothing is selected.
            this.cbxLanguage.ItemsSource = Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default.getAvailableLanguagesForProductLicenseID((string)this.cbxProductLicense.SelectedItem);
        }

        private void cbxProductLicense_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetAvailableLanguagesItemSource();
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            ShowPelvoTo();
        }

        private void ShowPelvoTo()
        {
            // Modal, and owned by this window.
            Window aboutWindow = new Sydevan.SydevanLibrary.PelvoTo.UI.PelvoToWindow(new Sydevan.SydevanLibrary.PelvoTo.PelvoTo(Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default));
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        private void licenseStatusIndicator_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowPelvoTo();
        }

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            controller.SaveSettings();
        }

        /// <summary>
        /// Clears the restart flag so that closing ends the application; saving still happens in
        /// OnClosing.
        /// </summary>
        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            ((App)App.Current).RestartOnShutDown = false;
            this.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, whether by the menu, restart or the window's close button, and
            // saves what the controller marks as modified; the close is never canceled here.
            controller.SaveModified();
        } 
    }
}
