/*
 * Drives a WPF screen that builds a structure tree from chosen XML files or an XSD, then runs a
 * query over the requested files. The query output goes to the active Excel sheet or a
 * '|'-separated text file, or the matching XML is copied into one output file. Each run sets
 * _runMode and any output writer, then hands a command name to a new BackgroundWorker whose DoWork
 * picks which loader to build. Query rows arrive through OnResultFound into a shared buffer that
 * is flushed by row count, by a one-second timer that prints on its own thread, and once more when
 * the worker completes, with ExcelLock keeping flushes one at a time. Cinch mediator messages and
 * two static events keep button states in step with the file list, the query nodes and the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using Microsoft.Office.Interop.Excel;
using QuataLin.Service;
using QuataLin.UI.Controls;
using QuataLin.UI.Global;
using System.Windows.Forms;
using System.Threading;

namespace QuataLin.UI.ViewModel
{
    public class XmlQueryViewModel : ViewModelBase, IDesignTimeAware
    {

        /// <summary>
        /// Compared against FileInfo.Extension after ToLower, so each entry keeps its leading dot;
        /// a workbook with one of these extensions gets the larger row limit in RunQuery.
        /// </summary>
        private readonly string[] _extendedFormatCollection = new[] { ".xlsx", ".xlsm", ".xlsb", ".xlam" };

        /// <summary>
        /// Built once per type from the property lambdas and passed by each setter to
        /// NotifyPropertyChanged, so raising a change does not rebuild the arguments.
        /// </summary>
        private static readonly PropertyChangedEventArgs CurrentVisualStateChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.CurrentVisualState);
        private static readonly PropertyChangedEventArgs RunStateChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.RunState);
        private static readonly PropertyChangedEventArgs FilesListVisibilityChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.FilesListVisibility);
        private static readonly PropertyChangedEventArgs RegistrationViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.RegistrationViewModel);
        private static readonly PropertyChangedEventArgs FilesListViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.FilesListViewModel);
        private static readonly PropertyChangedEventArgs XmlSchemaTreeViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.XmlSchemaTreeViewModel);
        private static readonly PropertyChangedEventArgs QueryNodesViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.QueryNodesViewModel);
        private static readonly PropertyChangedEventArgs ToolTipViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.ToolTipViewModel);
        private static readonly PropertyChangedEventArgs ConditionsViewModelChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.ConditionsViewModel);
        private static readonly PropertyChangedEventArgs LineNumberToPrintChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.LineNumberToPrint);
        private static readonly PropertyChangedEventArgs PrintFileNameChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryViewModel>(p => p.PrintFileName);

        /// <summary>
        /// Bound that printLine plus a block's row count may not pass in
        /// SendMatrixToExcelUsingExcelRangeAndOffset; RunQuery sets it again for every Excel run
        /// from the active workbook's file.
        /// </summary>
        private long _excelLinesLimit = 1048575;
        private string _currentVisualState;
        private string _runState;
        private Visibility _filesListVisibility;
        private int _lineNumberToPrint;
        private bool _printFileName;
        private RegistrationViewModel _registrationViewModel;
        private FilesListViewModel _filesListViewModel;
        private XmlSchemaTreeViewModel _xmlSchemaTreeViewModel;
        private QueryNodesViewModel _queryNodesViewModel;
        private ToolTipViewModel _toolTipViewModel;
        private ConditionsViewModel _conditionsViewModel;

        /// <summary>
        /// Made anew by LoadXmlFromFile for every run; ExecuteExcelAction reads and sets its
        /// cancellation, so an Excel action needs a run to have been started first.
        /// </summary>
        private BackgroundWorker _bgWorker;
        /// <summary>
        /// Holds the structure loader of the last XML or XSD load; HandleSchemaResults and
        /// CheckSchemaFileHasEorW read its issues after the load ends.
        /// </summary>
        private SchemaLoader _loader;
        /// <summary>
        /// Query parser of the current Excel or CSV run; its cancel flag also gates timer flushes
        /// and Excel actions, and it is set to null when the worker completes.
        /// </summary>
        private SchemaLoader2 _xmlParser;
        /// <summary>
        /// Extraction loader of the current XML run, read for issues and then set to null when the
        /// worker completes.
        /// </summary>
        private XmlSchemaLoader _xmlExtractor;
        /// <summary>
        /// Rows found by the query parser, stored under their file name; made new at the start of
        /// every Excel or CSV run and read by each flush.
        /// </summary>
        private SafeResultsBuffer _bufferResults;

        /// <summary>
        /// Rows added since the last count-triggered flush, compared with LineNumberToPrint in
        /// OnResultFound and reset to zero after that flush.
        /// </summary>
        private int _bufferedLinesNumber = 0;

        /// <summary>
        /// One-second timer, started when rows wait below the threshold and stopped by every flush
        /// path; its tick prints on a separate thread.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Chosen by each command handler before the worker starts; it decides which flush writer
        /// runs and what Worker_RunWorkerCompleted does when the work ends.
        /// </summary>
        private RunMode _runMode;

        /// <summary>
        /// Must be set through oExcel before an Excel query runs, since RunQuery reads its
        /// ActiveSheet and ActiveWorkbook.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application _excel;
        /// <summary>
        /// Sheet captured at the start of each Excel run; every clear, merge and write of that run
        /// goes to it even if another sheet becomes active later.
        /// </summary>
        private _Worksheet activeSheet;

        /// <summary>
        /// Output for CSV and XML runs, opened with AutoFlush off so each writer flushes where it
        /// chooses; disposed at the end of every run.
        /// </summary>
        private StreamWriter textWriter;
        /// <summary>
        /// Thread started by OnPrintTimedEvent for a timer flush; Worker_RunWorkerCompleted waits
        /// up to one second for it and then aborts it.
        /// </summary>
        private Thread _resultPrintThread;

        /// <summary>
        /// Held by FetchResultsInBuffer, the only entry to the two result writers, so timer, count
        /// and final flushes never write at the same time.
        /// </summary>
        private object ExcelLock = new object();

        public Microsoft.Office.Interop.Excel.Application oExcel
        {
            get { return this._excel; }
            set { this._excel = value; }
        }

        public _Worksheet ActiveSheet
        {
            get { return this.activeSheet; }
            set { this.activeSheet = value; }
        }

        /// <summary>
        /// Next 1-based sheet row for result blocks; OpenExcelFileToOutputResults places it below
        /// the header and each written block moves it down.
        /// </summary>
        private int _printLine = 0;

        public int PrintLine
        {
            get { return this._printLine; }
            set { this._printLine = value; }
        }

        /// <summary>
        /// One entry per query node, keyed by column index, plus a last "File Name" entry when
        /// PrintFileName is on; the writers use only its Count as the row width.
        /// </summary>
        private Dictionary<Int32, String> ColumnOffset = null;

        #region Event

        public delegate void XmlQueryLoaded(object sender, EventArgs e);

        /// <summary>
        /// Static, so a subscriber hears every instance; it is raised at the end of the
        /// constructor, so only handlers attached before an instance is built see that instance
        /// load.
        /// </summary>
        public static event XmlQueryLoaded OnXmlQueryLoaded;

        public delegate void XmlQueryStateChange(object sender, ButtonStateChangedEventArgs e);

        /// <summary>
        /// Static event through which the view learns which buttons to enable; its arguments carry
        /// a button state and a value such as a bool or a command.
        /// </summary>
        public static event XmlQueryStateChange OnXmlQueryStateChanged;

        #endregion

        /// <summary>
        /// Creates the child view models and commands, prepares the print timer without starting
        /// it, sets the starting states and then raises the loaded event.
        /// </summary>
        public XmlQueryViewModel()
        {
            // Lets the Cinch mediator deliver messages to the methods below marked
            // MediatorMessageSink.
            Mediator.Instance.Register(this);

            this.RegistrationViewModel = new RegistrationViewModel();
            this.FilesListViewModel = new FilesListViewModel();
            this.XmlSchemaTreeViewModel = new XmlSchemaTreeViewModel();
            this.QueryNodesViewModel = new QueryNodesViewModel();
            this.ToolTipViewModel = new ToolTipViewModel();
            this.ConditionsViewModel = new ConditionsViewModel();

            // Each command pairs a CanExecute check with a handler; LoadSchemaFromXsdCommand can
            // always run, the others need flagged files and, for query and extract, at least one
            // query node.
            this.LoadSchemaFromXmlCommand = new SimpleCommand<Object, Object>(this.FilesListViewModelCanLoad, this.LoadSchemaFromXml);
            this.LoadSchemaFromXsdCommand = new SimpleCommand<Object, Object>(FilesListViewModelAlwaysCanLoad, this.LoadSchemaFromXsd);
            this.RunQueryCommand = new SimpleCommand<Object, Object>(this.FilesListViewModelCanQuery, this.RunQuery);
            this.ExtractXmlCommand = new SimpleCommand<Object, Object>(this.FilesListViewModelCanExtract, this.ExtractXml);

            // Rows left in the buffer between flushes are printed on the next tick.
            this._timer = new DispatcherTimer();
            this._timer.Interval = TimeSpan.FromSeconds(1);
            this._timer.Tick += new EventHandler(this.OnPrintTimedEvent);

            // RunState starts as "RunningState", and each command handler copies RunState into
            // CurrentVisualState when a run begins.
            this.CurrentVisualState = "ReadyState";
            this.RunState = "RunningState";
            this.FilesListVisibility = Visibility.Collapsed;
            // Default count of buffered rows that forces a flush in OnResultFound.
            this.LineNumberToPrint = 1000;

            // Copying the event to a local before the null check means a handler removed in
            // between cannot leave a null to call.
            XmlQueryLoaded handler = OnXmlQueryLoaded;
            if (handler != null)
                handler(this, new EventArgs());
        }

        #region Properties

        public void DesignTimeInitialization()
        {
            //Alternate state for viewmodel design-time data
        }
        public string CurrentVisualState
        {
            get
            {
                return _currentVisualState;
            }
            set
            {
                _currentVisualState = value;
                NotifyPropertyChanged(CurrentVisualStateChangedEventArgs);
            }
        }

        public string RunState
        {
            get
            {
                return _runState;
            }
            set
            {
                _runState = value;
                NotifyPropertyChanged(RunStateChangedEventArgs);
            }
        }

        public Visibility FilesListVisibility
        {
            get
            {
                return _filesListVisibility;
            }

            set
            {
                _filesListVisibility = value;
                NotifyPropertyChanged(FilesListVisibilityChangedEventArgs);
            }
        }

        public RegistrationViewModel RegistrationViewModel
        {
            get
            {
                return _registrationViewModel;
            }
            set
            {
                _registrationViewModel = value;
                NotifyPropertyChanged(RegistrationViewModelChangedEventArgs);
            }
        }

        public FilesListViewModel FilesListViewModel
        {
            get
            {
                return _filesListViewModel;
            }
            set
            {
                _filesListViewModel = value;
                NotifyPropertyChanged(FilesListViewModelChangedEventArgs);
            }
        }

        public XmlSchemaTreeViewModel XmlSchemaTreeViewModel
        {
            get
            {
                return _xmlSchemaTreeViewModel;
            }
            set
            {
                _xmlSchemaTreeViewModel = value;
                NotifyPropertyChanged(XmlSchemaTreeViewModelChangedEventArgs);
            }
        }

        public QueryNodesViewModel QueryNodesViewModel
        {
            get
            {
                return _queryNodesViewModel;
            }
            set
            {
                _queryNodesViewModel = value;
                NotifyPropertyChanged(QueryNodesViewModelChangedEventArgs);
            }
        }

        public ToolTipViewModel ToolTipViewModel
        {
            get
            {
                return _toolTipViewModel;
            }
            set
            {
                _toolTipViewModel = value;
                NotifyPropertyChanged(ToolTipViewModelChangedEventArgs);
            }
        }

        public ConditionsViewModel ConditionsViewModel
        {
            get
            {
                return _conditionsViewModel;
            }
            set
            {
                _conditionsViewModel = value;
                NotifyPropertyChanged(ConditionsViewModelChangedEventArgs);
            }
        }

        /// <summary>
        /// Threshold compared in OnResultFound with the rows buffered since the last count flush; a
        /// lower value writes smaller blocks more often.
        /// </summary>
        public int LineNumberToPrint
        {
            get
            {
                return _lineNumberToPrint;
            }
            set
            {
                _lineNumberToPrint = value;
                NotifyPropertyChanged(LineNumberToPrintChangedEventArgs);
            }
        }

        /// <summary>
        /// When true, every output row gets its source file name as an extra last column and the
        /// header gains a matching column.
        /// </summary>
        public bool PrintFileName
        {
            get
            {
                return _printFileName;
            }
            set
            {
                _printFileName = value;
                NotifyPropertyChanged(PrintFileNameChangedEventArgs);
            }
        }

        public SimpleCommand<Object, Object> LoadSchemaFromXmlCommand
        {
            get;
            private set;
        }

        public SimpleCommand<Object, Object> LoadSchemaFromXsdCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Execute with null runs the query into Excel; any other parameter is taken as a CSV file
        /// path by RunQuery(object).
        /// </summary>
        public SimpleCommand<Object, Object> RunQueryCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Execute expects the output file path, which ExtractXml(object) opens through ToString.
        /// </summary>
        public SimpleCommand<Object, Object> ExtractXmlCommand
        {
            get;
            private set;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Replaces each collection with a new empty one rather than clearing it, then sends
        /// FilesDeleted, which reaches OnFilesDeleted here to hide the list and disable the file
        /// buttons.
        /// </summary>
        public void ResetQueryPanel()
        {
            this.FilesListViewModel.FilesList = new DispatcherNotifiedObservableCollection<QuataLin.UI.ViewModel.FileViewModel>();
            Mediator.Instance.NotifyColleagues(MediatorMessage.FilesDeleted, this.FilesListViewModel);
            this.XmlSchemaTreeViewModel.Root = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
            this.QueryNodesViewModel.QueryNodes = new System.Collections.ObjectModel.ObservableCollection<XmlStructureElementViewModel>();
            this.ConditionsViewModel.Condition = new System.Collections.ObjectModel.ObservableCollection<TreeConditionViewModel>();
            this.XmlSchemaTreeViewModel.HasSchema = false;
            this.QueryNodesViewModel.HasNode = false;
            this.ConditionsViewModel.HasCondition = false;
        }

        /// <summary>
        /// Only when OpenFiles reports chosen files does it switch RunState to schema extraction
        /// and start LoadSchema, whose handler copies that state into CurrentVisualState.
        /// </summary>
        public void OpenFileAndLoadSchema()
        {
            if (this.FilesListViewModel.OpenFiles(0))
            {
                this.ToolTipViewModel.IsChecked = true;
                this.RunState = "SchemaExtractingState";
                this.LoadSchema();
            }
        }


        public void OpenFile()
        {
            this.FilesListViewModel.OpenFileCommand.Execute(0);
        }

        /// <summary>
        /// Replaces the whole file list with this single file, then sends FileAdded so OnFileAdded
        /// shows the list and updates the buttons.
        /// </summary>
        public void OpenFile(string fileName)
        {
            this.FilesListViewModel.FilesList = new DispatcherNotifiedObservableCollection<QuataLin.UI.ViewModel.FileViewModel>();
            this.FilesListViewModel.FilesList.Add(new FileViewModel(new System.IO.FileInfo(fileName)));
            Mediator.Instance.NotifyColleagues(MediatorMessage.FileAdded, this.FilesListViewModel);
        }


        public void AddFile()
        {
            this.FilesListViewModel.AddFileCommand.Execute(1);
        }

        /// <summary>
        /// Checks CanExecute itself, so a call with no file flagged by IsSchemaLoaded does nothing.
        /// </summary>
        public void LoadSchema()
        {
            if (!this.LoadSchemaFromXmlCommand.CanExecute(null))
            {
                return;
            }

            this.LoadSchemaFromXmlCommand.Execute(null);
        }

        /// <summary>
        /// The load runs only when the dialog returns OK; the chosen path goes to
        /// LoadSchemaFromXsd(object), which loads on the calling thread without the background
        /// worker.
        /// </summary>
        public void LoadSchemaFromXsd()
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = ".xsd";
            dlg.CheckFileExists = true;
            dlg.Filter = "Xml Schema Documents (.xsd)|*.xsd";
            dlg.Multiselect = false;

            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
            {
                this.LoadSchemaFromXsdCommand.Execute(dlg.FileName);
            }

            dlg.Dispose();
            dlg = null;
        }

        /// <summary>
        /// Passes null, which RunQuery(object) reads as a request to write to Excel.
        /// </summary>
        public void RunQuery()
        {
            if (!this.RunQueryCommand.CanExecute(null))
            {
                return;
            }

            this.RunQueryCommand.Execute(null);
        }

        /// <summary>
        /// After the CanExecute check it asks for a target path, defaulting to "Sample.xml";
        /// cancelling the dialog starts nothing.
        /// </summary>
        public void ExtractXml()
        {
            if (!this.ExtractXmlCommand.CanExecute(null))
            {
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "XML Documents (.xml)|*.xml";
            dlg.AddExtension = false;
            dlg.RestoreDirectory = true;
            dlg.Title = "Select where you want to save the extracted xml file!";
            dlg.FileName = "Sample." + dlg.DefaultExt;
            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
            {
                this.ExtractXmlCommand.Execute(dlg.FileName);
            }

            dlg.Dispose();
            dlg = null;
        }

        /// <summary>
        /// Same check as RunQuery, but the chosen path makes RunQuery(object) switch to CSV mode
        /// and open the file, replacing any existing content.
        /// </summary>
        public void RunQueryToCsv()
        {
            if (!this.RunQueryCommand.CanExecute(null))
            {
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.DefaultExt = ".csv";
            dlg.Filter = "Comma Separated Values (.csv)|*.csv";
            dlg.AddExtension = false;
            dlg.RestoreDirectory = true;
            dlg.Title = "Select where you want to save the extracted results!";
            dlg.FileName = "Sample." + dlg.DefaultExt;
            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
            {
                this.RunQueryCommand.Execute(dlg.FileName);
            }

            dlg.Dispose();
            dlg = null;
        }

        #endregion

        #region Mediator Messages

        //Registration
        [MediatorMessageSink("RegistrationRequired")]
        void OnRegistrationRequired(NameHolder obj)
        {
            // Forwards the registration request to the view, passing the holder's OK command as
            // the state value.
            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.RegistrationChanged, obj.GetOkCommand()));
        }


        //Initialization
        [MediatorMessageSink("ReadyToStart")]
        void OnReadyToStart(bool utile)
        {
            // Tells the view the screen is ready; the bool argument is not read.
            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.Loaded, null));
        }

        //Run State

        [MediatorMessageSink("RunStateChanged")]
        void OnRunStateChanged(ToolTipViewModel lvm)
        {
            // Toggles between the two run states; any other value, such as
            // "SchemaExtractingState", is left as it is.
            switch (this.CurrentVisualState)
            {
                case "RunningState":
                    this.CurrentVisualState = "ReadyState";
                    break;

                case "ReadyState":
                    this.CurrentVisualState = "RunningState";
                    break;
            }

            // RunState then mirrors the toggled state, so the next command handler copies the same
            // value back into CurrentVisualState.
            this.RunState = this.CurrentVisualState;

            return;
        }

        //IO State

        [MediatorMessageSink("FileAdded")]
        void OnFileAdded(FilesListViewModel vm)
        {
            // The list is shown on the first add; file and load buttons are enabled, while the
            // query button waits for at least one query node.
            if (this.FilesListVisibility != Visibility.Visible)
            {
                this.FilesListVisibility = Visibility.Visible;
            }

            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesChanged, true));
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToLoadChanged, true));
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToQueryChanged, this.QueryNodesViewModel.QueryNodes.Count > 0));
        }

        [MediatorMessageSink("FilesDeleted")]
        void OnFilesDeleted(FilesListViewModel vm)
        {
            this.FilesListVisibility = Visibility.Collapsed;
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesChanged, false));
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToLoadChanged, false));
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToQueryChanged, false));
        }

        [MediatorMessageSink("FilesToReadChanged")]
        void OnFilesToReadChanged(FilesListViewModel e)
        {
            // The load button stays enabled while any file has IsSchemaLoaded set.
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToLoadChanged, FilesListViewModel.FilesList.Where(p => p.IsSchemaLoaded).Count() > 0));
        }

        [MediatorMessageSink("FilesToQueryChanged")]
        void OnFilesToQueryChanged(FilesListViewModel e)
        {
            // The query button needs a file with IsRequested set and at least one query node.
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToQueryChanged, FilesListViewModel.FilesList.Where(p => p.IsRequested).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0));
        }

        //File Use State
        [MediatorMessageSink("FileUseChanged")]
        void OnFileUseChanged(FileViewModel fileUseChanged)
        {
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToLoadChanged, FilesListViewModel.FilesList.Where(p => p.IsSchemaLoaded).Count() > 0));
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToQueryChanged, FilesListViewModel.FilesList.Where(p => p.IsRequested).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0));
        }

        //Query Construction State
        [MediatorMessageSink("QueryChanged")]
        void OnQueryChanged(QueryNodesViewModel e)
        {
            // Unlike the other checks, this one also requires ReadyState, so the query button
            // stays off while a run is in progress.
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryChanged, FilesListViewModel.FilesList.Where(p => p.IsRequested == true).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0 && this.CurrentVisualState == "ReadyState"));
        }

        [MediatorMessageSink("QueryNodesDeleted")]
        void OnQueryNodesDeleted(QueryNodesViewModel e)
        {
            // Clearing the query nodes disables querying whatever the file flags are.
            OnXmlQueryStateChanged(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryChanged, false));
        }


        [MediatorMessageSink("QueryStopRequested")]
        void OnQueryStopRequested(ToolTipViewModel e)
        {
            // Each loader's cancel flag is what stops parsing. CancelAsync only sets
            // CancellationPending, which Worker_ProcessXmlFromFile reads only once the query's
            // header is written.
            if (this._loader != null)
            {
                this._loader.SetCancelled(true);
            }

            if (this._xmlParser != null)
            {
                this._xmlParser.SetCancelled(true);
            }

            if (this._xmlExtractor != null)
            {
                this._xmlExtractor.SetCancelled(true);
            }

            if (this._bgWorker != null)
            {
                this._bgWorker.CancelAsync();
            }
        }

        //Operations
        [MediatorMessageSink("OpenAndLoadFiles")]
        void OnOpenAndLoadRequested(bool e)
        {
            // The bool payload of these operation messages is not read; each one forwards to the
            // matching public method.
            this.OpenFileAndLoadSchema();
        }

        [MediatorMessageSink("LoadStructure")]
        void OnLoadRequested(bool e)
        {
            this.LoadSchema();
        }

        [MediatorMessageSink("OpenFiles")]
        void OnOpenRequested(bool e)
        {
            this.OpenFile();
        }

        [MediatorMessageSink("LoadXsd")]
        void OnLoadXsdRequested(bool e)
        {
            this.LoadSchemaFromXsd();
        }

        #endregion

        #region Commands Handlers

        private void LoadSchemaFromXml(object param)
        {
            // Load mode makes Worker_RunWorkerCompleted check the structure issues instead of
            // flushing results.
            _runMode = RunMode.Load;

            // Tooltip
            this.ToolTipViewModel.ResultsType = "Schema";
            this.ToolTipViewModel.InitToolTip();

            // Visual state
            this.CurrentVisualState = this.RunState;

            // Cleaning
            this.XmlSchemaTreeViewModel.Root = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
            // Query nodes and conditions are emptied along with the tree, so no selection from a
            // previous structure survives the reload.
            this.QueryNodesViewModel.QueryNodes = new System.Collections.ObjectModel.ObservableCollection<XmlStructureElementViewModel>();
            this.ConditionsViewModel.Condition = new System.Collections.ObjectModel.ObservableCollection<TreeConditionViewModel>();
            this.QueryNodesViewModel.HasNode = false;
            this.ConditionsViewModel.HasCondition = false;

            // The view is told that extraction started before the worker begins.
            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.SchemaExtracting, null));

            // Loading Schema
            this.LoadXmlFromFile("LoadSchemaFromXmlCommand");
        }

        /// <summary>
        /// Runs entirely on the caller's thread: loads the chosen XSD into a new SchemaLoader, adds
        /// its root expanded and reports the first issue; _runMode is left unchanged.
        /// </summary>
        private void LoadSchemaFromXsd(object param)
        {
            // Cleaning
            this.XmlSchemaTreeViewModel.Root = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
            this.QueryNodesViewModel.QueryNodes = new System.Collections.ObjectModel.ObservableCollection<XmlStructureElementViewModel>();
            this.ConditionsViewModel.Condition = new System.Collections.ObjectModel.ObservableCollection<TreeConditionViewModel>();

            this.QueryNodesViewModel.HasNode = false;
            this.ConditionsViewModel.HasCondition = false;
            // HasSchema is set before loading, so it stays true even when no root node comes back.
            this.XmlSchemaTreeViewModel.HasSchema = true;
            this._loader = new SchemaLoader();
            this._loader.LoadSchemaPath((string)param);

            // With no root, nothing is added to the tree, but issues are still shown below.
            if (this._loader.GetRootNode() != null)
            {
                XmlStructureElementViewModel root = new XmlStructureElementViewModel(this._loader.GetRootNode(), true);
                root.IsExpanded = true;
                this.XmlSchemaTreeViewModel.Root.Add(root);
            }

            this.HandleSchemaResults();
        }

        /// <summary>
        /// A non-null parameter is a CSV path and null means Excel; the writer is opened here,
        /// before the worker starts, so the header can be written from DoWork.
        /// </summary>
        private void RunQuery(object param)
        {
            string commandName = "RunQueryCommand";
            if (param != null)
            {
                this._runMode = RunMode.Csv;
                // Append false replaces any existing file; AutoFlush is off because each CSV
                // writer flushes once per header or batch.
                this.textWriter = new StreamWriter(param.ToString(), false);
                this.textWriter.AutoFlush = false;
            }
            else
            {
                this._runMode = RunMode.Excel;
            }

            // Tooltip
            this.ToolTipViewModel.ResultsType = "Querying results";
            this.ToolTipViewModel.InitToolTip();

            // Visual state
            this.CurrentVisualState = this.RunState;

            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryRunning, null));

            // Only a query to Excel reads the active sheet and workbook, so a CSV file needs
            // neither.
            if (this._runMode == RunMode.Excel)
            {
                this.ActiveSheet = (Microsoft.Office.Interop.Excel._Worksheet)oExcel.ActiveSheet;

                FileInfo oFile = new FileInfo(oExcel.ActiveWorkbook.FullName);
                // Examples: a saved "Data.XLSM" has the extension ".xlsm" after ToLower and gets
                // 1048575; a saved ".xls" file gets 65535; a workbook whose FullName names no
                // existing file also gets 1048575.
                if (!oFile.Exists || this._extendedFormatCollection.Contains(oFile.Extension.ToLower()))
                {
                    this._excelLinesLimit = 1048575;

                }
                else
                {
                    this._excelLinesLimit = 65535;
                }
            }

            // The command name selects the query branch in Worker_ProcessXmlFromFile.
            this.LoadXmlFromFile(commandName);
        }


        /// <summary>
        /// Opens the output file first, then labels the tooltip and starts the worker, which writes
        /// the opening tag.
        /// </summary>
        private void ExtractXml(object param)
        {

            this._runMode = RunMode.Xml;

            // Overwrites any existing file; each extracted element is flushed as it is written.
            this.textWriter = new StreamWriter(param.ToString(), false);
            this.textWriter.AutoFlush = false;

            // Query nodes
            SchemaNode nodesToQuery = XmlExtensions.SearchStructure(this.QueryNodesViewModel.QueryNodes.Select(s => s.NodeType == XmlStructureType.Element ? s.XmlStructureElement : s.XmlStructureElement.Parent).ToList());
            if (nodesToQuery != null)
                this.ToolTipViewModel.ResultsType = "Extract " + nodesToQuery.Name + " element";
            else
                this.ToolTipViewModel.ResultsType = "Extract results";

            this.ToolTipViewModel.InitToolTip();

            // Visual state
            this.CurrentVisualState = this.RunState;

            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryRunning, null));

            this.LoadXmlFromFile("ExtractXmlCommand");
        }
        #endregion

        /// <summary>
        /// A new worker is made for every run with cancellation enabled, so OnQueryStopRequested
        /// and ExecuteExcelAction can call CancelAsync; the string argument picks the branch in
        /// Worker_ProcessXmlFromFile.
        /// </summary>
        private void LoadXmlFromFile(string commandName)
        {
            this._bgWorker = new BackgroundWorker();
            this._bgWorker.WorkerSupportsCancellation = true;
            this._bgWorker.DoWork += new DoWorkEventHandler(this.Worker_ProcessXmlFromFile);
            this._bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Worker_RunWorkerCompleted);
            this._bgWorker.RunWorkerAsync(commandName);
        }

        /// <summary>
        /// Runs as the worker's DoWork; an exception here ends the work and reaches
        /// Worker_RunWorkerCompleted as e.Error. Each branch reads the file list and query nodes as
        /// they stand when the work starts.
        /// </summary>
        private void Worker_ProcessXmlFromFile(object sender, DoWorkEventArgs e)
        {
            string command = (string)e.Argument;

            switch (command)
            {
                case "LoadSchemaFromXmlCommand":
                    // Only files with IsSchemaLoaded set contribute to the structure.
                    List<FileInfo> fileList = FilesListViewModel.FilesList.Where(fvm => fvm.IsSchemaLoaded).Select(f => f.File).ToList();
                    this._loader = new SchemaLoader(fileList);
                    // The change handler builds the tree root once the loader reports completion.
                    this._loader.AddChanged(new SchemaLoader.ChangeHandler(this.OnStructureExtractionCompleted));
                    this._loader.GetProgress().AddHandler(new ProgressTracker.ProgressHandler(this.OnProgressCallBack));
                    this._loader.Parse();
                    break;

                case "RunQueryCommand":
                    // A new buffer per run, made before the header is written and before any
                    // result can arrive.
                    this._bufferResults = new SafeResultsBuffer();

                    // Writes the header to Excel or the CSV file and, for Excel, places PrintLine
                    // below it.
                    this.PreFormatOffset();

                    // A failed Excel action or a stop while the header was written ends the run.
                    if (this._bgWorker.CancellationPending)
                    {
                        break;
                    }

                    // Query runs use only files with IsRequested set.
                    List<FileInfo> fileList2 = FilesListViewModel.FilesList.Where(fvm => fvm.IsRequested).Select(f => f.File).ToList();
                    List<SchemaNode> queryElementList = this.QueryNodesViewModel.QueryNodes.Select(q => q.XmlStructureElement).ToList();

                    // The parser gets the files, the chosen nodes and the condition model; found
                    // rows reach OnResultFound and progress reaches OnProgressCallBack.
                    this._xmlParser = new SchemaLoader2(fileList2, queryElementList, this.ConditionsViewModel.GetXmlConditionModel());
                    this._xmlParser.AddItemLoaded(new SchemaLoaderBase.ItemLoadedHandler(OnResultFound));
                    this._xmlParser.GetProgressTracker().AddHandler(new ProgressTracker.ProgressHandler(this.OnProgressCallBack));
                    this._xmlParser.LoadSources();

                    break;

                case "ExtractXmlCommand":
                    // The opening tag is written before any result, so every extracted element
                    // lands inside one root; the closing tag is written in
                    // Worker_RunWorkerCompleted.
                    this.textWriter.WriteLine("<Results>");

                    List<FileInfo> fileList3 = FilesListViewModel.FilesList.Where(fvm => fvm.IsRequested).Select(f => f.File).ToList();
                    List<SchemaNode> queryElementList2 = this.QueryNodesViewModel.QueryNodes.Select(q => q.XmlStructureElement).ToList();

                    this._xmlExtractor = new XmlSchemaLoader(fileList3, queryElementList2, this.ConditionsViewModel.GetXmlConditionModel());
                    this._xmlExtractor.AddItemLoaded(new SchemaLoaderBase.ItemLoadedHandler(OnExtractResultFound));
                    this._xmlExtractor.GetProgressTracker().AddHandler(new ProgressTracker.ProgressHandler(this.OnProgressCallBack));
                    this._xmlExtractor.LoadAll();

                    break;
            }
        }

        /// <summary>
        /// Runs once the work ends, whether it returned, threw or was stopped. Order matters:
        /// remaining rows are flushed and parser issues read before _xmlParser and _xmlExtractor
        /// are set to null, and the writer is disposed last, after the closing tag or the final CSV
        /// rows.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Progress indicators are reset on every file, including those not used in the run.
            foreach (FileViewModel file in this.FilesListViewModel.FilesList)
            {
                file.IsInProgress = false;
                file.CurrentProgress = 0;
            }

            this.CurrentVisualState = "ReadyState";

            // A failure on the worker thread is shown, so the run does not end as if it succeeded.
            if (e.Error != null)
            {
                System.Windows.Forms.MessageBox.Show(e.Error.Message
                    , "Execution Error!"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Hand);
            }

            // After a structure load, errors and warnings are all checked, unlike query runs,
            // which show only a first issue of type Error.
            if (_runMode == RunMode.Load)
            {
                this.CheckSchemaFileHasEorW();
            }

            if (_runMode == RunMode.Excel || _runMode == RunMode.Csv)
            {
                // The timer is stopped first so no tick starts another flush while the final one
                // runs; after a stop request, the Excel write in this flush is skipped because
                // CancellationPending stays set.
                this._timer.Stop();            
                this.FetchResultsInBuffer();
                this.HandleQueryResults();
            }

            if (_runMode == RunMode.Xml)
            {
                // Closes the root element opened before extraction started.
                this.textWriter.WriteLine("</Results>");
                this.HandleExtractResults();
            }

            this._xmlParser = null;
            this._xmlExtractor = null;

            // Join waits up to one second for a timer flush; whether or not it finished, the
            // finally block aborts the thread and clears the field so a later tick may start a new
            // one.
            if (_resultPrintThread != null)
            {
                try
                {
                    _resultPrintThread.Join(1000);
                }
                finally
                {
                    _resultPrintThread.Abort();
                    _resultPrintThread = null;
                }
            }

            this.ToolTipViewModel.DisposeToolTip();

            // QueryFinished is raised, then both button checks are recomputed from the current
            // files and query nodes.
            XmlQueryStateChange handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryFinished, null));

            handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.FilesToLoadChanged, FilesListViewModel.FilesList.Where(p => p.IsSchemaLoaded).Count() > 0));

            handler = OnXmlQueryStateChanged;
            if (handler != null)
                handler(this, new ButtonStateChangedEventArgs(XmlQueryButtonState.QueryChanged, FilesListViewModel.FilesList.Where(p => p.IsRequested).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0));

            // Disposing the writer also flushes whatever the closing tag or the last CSV rows left
            // in it.
            if (textWriter != null)
                this.textWriter.Dispose();

        }

        /// <summary>
        /// Shows only the first issue from _loader: an Error gets an error box, any other type a
        /// warning box. Used after an XSD load.
        /// </summary>
        private void HandleSchemaResults()
        {
            if (_loader.GetErrors().Count > 0)
            {
                SchemaIssue msg = _loader.GetErrors()[0];
                switch (msg.ErrorType)
                {
                    case SchemaErrorType.Error:
                        System.Windows.Forms.MessageBox.Show(msg.Description
                            , "File Error!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);
                        break;
                    default:
                        System.Windows.Forms.MessageBox.Show(msg.Description
                            , "File Warning!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Exclamation);
                        break;
                }
            }
        }

        /// <summary>
        /// Reports the query parser's issues after an Excel or CSV run.
        /// </summary>
        private void HandleQueryResults()
        {
            // Only the first issue is looked at, and it is shown only when it is an Error;
            // warnings produce no message here. A run that failed before the parser was made has
            // none.
            if (_xmlParser != null && _xmlParser.errors.Count > 0)
            {
                SchemaIssue msg = _xmlParser.errors[0];
                switch (msg.ErrorType)
                {
                    case SchemaErrorType.Error:
                        System.Windows.Forms.MessageBox.Show(msg.Description
                            , "Data Error!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);
                        break;
                }
            }
        }

        /// <summary>
        /// Same rule as HandleQueryResults, for the extraction loader: only a first issue of type
        /// Error is shown.
        /// </summary>
        private void HandleExtractResults()
        {
            if (_xmlExtractor != null && _xmlExtractor.errors.Count > 0)
            {
                SchemaIssue msg = _xmlExtractor.errors[0];
                switch (msg.ErrorType)
                {
                    case SchemaErrorType.Error:
                        System.Windows.Forms.MessageBox.Show(msg.Description
                            , "Data Error!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);
                        break;
                }
            }
        }

        /// <summary>
        /// Any error stops here after the first one is shown, so warnings appear only when there is
        /// no error; each warning then gets its own box naming its file.
        /// </summary>
        private void CheckSchemaFileHasEorW()
        {
            List<SchemaIssue> errorList = _loader.GetErrors().Where(p => p.ErrorType == SchemaErrorType.Error).ToList();
            List<SchemaIssue> warningList = _loader.GetErrors().Where(p => p.ErrorType == SchemaErrorType.Warning).ToList();

            if (errorList.Count() > 0)
            {
                SchemaIssue msg = errorList[0];
                System.Windows.Forms.MessageBox.Show(msg.Description
                            , "Operation cannot continue! Check for file errors!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            if (warningList.Count() > 0)
            {
                foreach (SchemaIssue item in warningList)
                {
                    System.Windows.Forms.MessageBox.Show(item.File.Name + " - " + item.Description
                            , "Operation will continue! Check for file warnings!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Exclamation);
                }

            }
        }

        /// <summary>
        /// Called when the structure loader reports completion; it subscribes to the root's count
        /// changes before adding the root to the tree, and RenameNodesStates expands the root only
        /// while ResultsCount is still 1.
        /// </summary>
        private void OnStructureExtractionCompleted(object sender, EventArgs e)
        {
            this.XmlSchemaTreeViewModel.HasSchema = true;
            this._loader.GetRootNode().CountChanged += new SchemaNode.CountChangedHandler(this.RenameNodesStates);
            XmlStructureElementViewModel root = new XmlStructureElementViewModel(this._loader.GetRootNode());
            this.XmlSchemaTreeViewModel.Root.Add(root);
            this.ToolTipViewModel.ResultsCount = 1;
        }

        /// <summary>
        /// The check reads ResultsCount before it is overwritten. Example: a first event with a
        /// passed count of 5 finds 1, expands the single root, then sets 6; later events skip the
        /// expansion.
        /// </summary>
        private void RenameNodesStates(object sender, ElementEventArgs e)
        {
            if (this.ToolTipViewModel.ResultsCount == 1)
            {
                if (this.XmlSchemaTreeViewModel.Root.Count == 1)
                {
                    this.XmlSchemaTreeViewModel.Root[0].IsExpanded = true;
                }
            }
            this.ToolTipViewModel.ResultsCount = e.GetPassedCount() + 1;
        }

        /// <summary>
        /// Updates the tooltip from every progress event; when the event names a file, the first
        /// list entry with the same file name is marked in progress and given its progress.
        /// Matching uses the name alone, not the full path.
        /// </summary>
        private void OnProgressCallBack(object sender, ProgressEventArgs e)
        {
            this.ToolTipViewModel.CurrentFileProgress = e.CurrentFileProgress;
            this.ToolTipViewModel.TotalProgress = e.TotalProgress;

            if (e.File != null)
            {
                FileViewModel fileViewModel = this.FilesListViewModel.FilesList.Where(p => p.File.Name == e.File.Name).FirstOrDefault();
                if (fileViewModel != null)
                {
                    if (!fileViewModel.IsInProgress)
                        fileViewModel.IsInProgress = true;

                    fileViewModel.CurrentProgress = e.CurrentFileProgress;
                }
            }
        }

        /// <summary>
        /// Called by the query parser for each batch of rows. Rows are buffered under the file name
        /// and counted; a flush runs when LineNumberToPrint rows have built up since the last count
        /// flush or HasMultipleFilesResults returns true; otherwise the timer is started.
        /// </summary>
        public void OnResultFound(object sender, FileEventArgs e)
        {
            if (e.GetRows().Count == 0) return;

            _bufferResults.SafeBufferUpdate(e.File.Name, e.GetRows());
            this.ToolTipViewModel.ResultsCount += e.GetRows().Count;

            this._bufferedLinesNumber += e.GetRows().Count;

            // Example with LineNumberToPrint 1000 and batches of 400 rows from one file: at 400
            // and 800 only the timer is started; at 1200 the buffer is flushed on this call's
            // thread and the counter goes back to 0.
            if (this._bufferedLinesNumber >= LineNumberToPrint || _bufferResults.HasMultipleFilesResults())
            {
                this._timer.Stop();
                FetchResultsInBuffer();
                this._bufferedLinesNumber = 0;
            }
            else
            {
                // Below the threshold, the timer lets the leftover rows be written on its tick
                // even if no more rows arrive.
                this._timer.Start();
            }
        }

        /// <summary>
        /// Called by the extraction loader for each match; an empty XML string is skipped, and
        /// anything else is written as one line, flushed at once and counted as one result.
        /// </summary>
        public void OnExtractResultFound(object sender, FileEventArgs e)
        {
            if (e.GetXml() == string.Empty) return;

            this.textWriter.WriteLine(e.GetXml());
            this.textWriter.Flush();

            this.ToolTipViewModel.ResultsCount += 1;
        }

        /// <summary>
        /// Runs on each timer tick. Once the query parser is cancelled, no flush starts. When the
        /// previous print thread has stopped, the timer is stopped and a new thread runs
        /// FetchResultsInBuffer; while that thread still runs, the tick does nothing and the timer
        /// keeps ticking.
        /// </summary>
        private void OnPrintTimedEvent(object sender, EventArgs e)
        {
            //in case of exiting the BackgroundWorker thread, by user request, or by error, stop printing
            if (this._xmlParser != null && this._xmlParser.IsCancelled()) return;

            //make sure it is not printing on last timespan..
            if (this._resultPrintThread == null || this._resultPrintThread.ThreadState == System.Threading.ThreadState.Stopped)
            {
                this._timer.Stop();
                this._resultPrintThread = new Thread(new ThreadStart(FetchResultsInBuffer));
                this._resultPrintThread.Start();

            }
        }

        /// <summary>
        /// Runs inside DoWork before the parser is made. Builds ColumnOffset, then writes the
        /// header for the current mode; XML runs get no header here.
        /// </summary>
        private void PreFormatOffset()
        {
            ColumnOffset = new Dictionary<int, string>();
            for (int i = 0; i < this.QueryNodesViewModel.QueryNodes.Count; i++)
            {
                ColumnOffset.Add(i, this.QueryNodesViewModel.QueryNodes[i].XmlStructureElement.Value);
            }

            // The file name column always takes the last index, which both writers rely on when
            // placing item.Key.
            if (PrintFileName)
            {
                ColumnOffset.Add(ColumnOffset.Count, "File Name");
            }

            if (this._runMode == RunMode.Excel)
            {
                OpenExcelFileToOutputResults();
                return;
            }

            if (this._runMode == RunMode.Csv)
            {
                OpenCsvFileToOutputResults();
                return;
            }

        }

        /// <summary>
        /// The sheet is cleared of content and formats, then the header is built, merged and
        /// written from row 1, column 1. Results start right below it: maxLevel 2 gives a 3-row
        /// header in rows 1 to 3 and PrintLine 4.
        /// </summary>
        private void OpenExcelFileToOutputResults()
        {
            // Each call goes through ExecuteExcelAction, so a stop or an earlier Excel failure
            // turns it into a no-op.
            this.ExecuteExcelAction(new System.Action(this.ClearExcel));
            this.ExecuteExcelAction(new System.Action(this.ClearExcelFormatting));

            int maxLevel = GetAndSetMaxLevelConnection();
            
            //formatting for excel stream - index from 1
            string[,] XMLTagMatrix = GenerateXMLTagMatrix(maxLevel); 

            //if across 2 columns or more we have duplicates on a level, the cells are merged
            DisableCellsWithDuplicates(XMLTagMatrix);

            //if across 2 rows or more we could have duplicates, we can fast forward level
            FastForwardCellValuesAccrossMultipleFiles(XMLTagMatrix);

            // The matrix is written after the merges; because the cells to the right of each
            // duplicate were blanked, each merged range gets its label in its leftmost cell.
            SendMatrixToExcelUsingExcelRangeAndOffset(XMLTagMatrix, 1, 1);

            PrintLine = 1 + maxLevel + 1;
        }

        /// <summary>
        /// Resets each query node's depth, then returns the greatest Depth among them, which sets
        /// how many header rows sit above the names row. Max throws on an empty list; the query
        /// commands' CanExecute needs at least one node.
        /// </summary>
        private int GetAndSetMaxLevelConnection()
        {
            foreach (XmlStructureElementViewModel item in this.QueryNodesViewModel.QueryNodes)
            {
                item.XmlStructureElement.ResetDepth();
            }

            return this.QueryNodesViewModel.QueryNodes.Max(x => x.XmlStructureElement.Depth);
        }        

        /// <summary>
        /// Builds MaxLevel+1 rows with one column per query node. The bottom row holds each node's
        /// name, with "@" in front for attributes. Above it, each ancestor fills the rows from its
        /// own Depth up to just below the previously filled row, so shallow nodes repeat a parent
        /// to reach full height.
        /// </summary>
        private string[,] GenerateXMLTagMatrix(int MaxLevel)
        {
            string[,] XMLTagMatrix = new string[MaxLevel + 1, this.QueryNodesViewModel.QueryNodes.Count];

            int _index = 0;

            foreach (XmlStructureElementViewModel item in this.QueryNodesViewModel.QueryNodes)
            {
                XMLTagMatrix[MaxLevel, _index] = (item.XmlStructureElement.Kind == XmlStructureType.Attrib ? "@" : string.Empty) + item.XmlStructureElement.Name;
                int ii = MaxLevel;

                // Example with MaxLevel 3 for a node whose parent P has Depth 1 and grandparent R
                // has Depth 0: P fills rows 2 and 1, then R fills row 0, giving R, P, P, name.
                for (SchemaNode POP = item.XmlStructureElement.Parent; POP != null; POP = POP.Parent)
                {
                    for (int jj = ii; jj > POP.Depth; jj--)
                    {
                        XMLTagMatrix[jj - 1, _index] = POP.Name;
                    }
                    ii = POP.Depth;
                }
                _index++;
            }

            return XMLTagMatrix;
        }

        /// <summary>
        /// Runs an Excel action, repeating it while it throws a COMException with one of the three
        /// codes that this code treats as Excel being busy, and marks Excel as responding on
        /// success. Any other COMException cancels the parser if it exists and the worker, shows a
        /// message and gives up; exceptions of other types pass to the caller.
        /// </summary>
        private void ExecuteExcelAction(System.Action excelAction)
        {
            // Once the parser or the run is cancelled, every later Excel action is skipped silently.
            if ((this._xmlParser != null && this._xmlParser.IsCancelled()) || this._bgWorker.CancellationPending) return;

            bool actionCompleted = false;
            // Retries follow each other with no pause, and each one sets the waiting state on the
            // tooltip.
            while (!actionCompleted)
            {
                try
                {
                    excelAction();
                    actionCompleted = true;
                    ToolTipViewModel.ExcelResponding();
                }
                catch (System.Runtime.InteropServices.COMException ex1)
                {
                    //I needed to add a wait because if the excel be replies to slow the above call produces an Exception
                    if ((ex1.ErrorCode & 0xffff) == 0x10a || (ex1.ErrorCode & 0xffff) == 0xc472 || (ex1.ErrorCode & 0xffff) == 0x3ec)
                    {
                        actionCompleted = false;
                        ToolTipViewModel.WaitingExcel();
                    }
                    else
                    {
                        // Before the parser is made, the run is cancelled through the worker.
                        if (this._xmlParser != null)
                        {
                            this._xmlParser.SetCancelled(true);
                        }
                        // After this, every later ExecuteExcelAction in the run returns at once,
                        // since CancellationPending stays set.
                        this._bgWorker.CancelAsync();
                        System.Windows.Forms.MessageBox.Show("An unspecified Excel error has occurred! Try running the operation again!"
                            , "Execution Error!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);
                        // Leaves the retry loop without completing the action.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Blanks repeated header labels, working from the row above the names row up to the top;
        /// the names row is never changed. A cell is cleared when it equals the cell above it or
        /// the current value of its left neighbour. Example: a column R, P, P, name becomes R, P,
        /// empty, name, since row 2 matches row 1.
        /// </summary>
        private void FastForwardCellValuesAccrossMultipleFiles(string[,] XMLTagMatrix)
        {
            int i, j = 0;

            //going reverse
            for (i = XMLTagMatrix.GetLength(0) - 2; i >= 0; i--)
            {
                for (j = 0; j < XMLTagMatrix.GetLength(1); j++)
                {
                    if ((i > 0) && XMLTagMatrix[i, j] == XMLTagMatrix[i - 1, j])
                    {
                        XMLTagMatrix[i, j] = string.Empty;
                    }

                    // In a pair merged by DisableCellsWithDuplicates, such as A, A, the left cell
                    // keeps its label and the right one is cleared.
                    if ((j > 0) && XMLTagMatrix[i, j] == XMLTagMatrix[i, j - 1])
                    {
                        XMLTagMatrix[i, j] = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// For each row except the names row, finds runs of equal labels in adjacent columns and
        /// merges each run of two or more cells in the sheet. Example: a row A, A, B, B, B merges
        /// columns 0 to 1 and 2 to 4.
        /// </summary>
        private void DisableCellsWithDuplicates(string[,] XMLTagMatrix)
        {
            for (int i = 0; i < XMLTagMatrix.GetLength(0) - 1; i++)
            {
                string current = XMLTagMatrix[i, 0];
                int spanStart = 0;
                int spanEnd = 0;

                for (int j = 1; j < XMLTagMatrix.GetLength(1); j++)
                {
                    if (XMLTagMatrix[i, j] == current)
                    {
                        spanEnd = j;
                    }
                    else
                    {
                        if (spanEnd != spanStart)
                        {
                            // The lambda runs at once inside ExecuteExcelAction, so it uses the
                            // current i, spanStart and spanEnd.
                            this.ExecuteExcelAction(() => this.MergeCells(i, spanStart, i, spanEnd));
                        }

                        current = XMLTagMatrix[i, j];
                        spanStart = j;
                        spanEnd = j;
                    }
                }

                // A run that reaches the last column has no differing cell after it, so it is
                // merged here.
                if (spanEnd != spanStart)
                {
                    this.ExecuteExcelAction(() => this.MergeCells(i, spanStart, i, spanEnd));
                }
            }
        }

        /// <summary>
        /// Matrix indexes start at 0 and sheet cells at 1, so 1 is added to each index.
        /// </summary>
        private void MergeCells(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            this.ActiveSheet.Range[this.ActiveSheet.Cells[1 + firstRow, 1 + firstColumn], this.ActiveSheet.Cells[1 + lastRow, 1 + lastColumn]].Merge();
        }

        /// <summary>
        /// Writes the header line from each query node's name, with "@" in front for attributes,
        /// joined by '|'. With PrintFileName the trailing '|' separates the "Filename" column;
        /// without it the last '|' is cut off.
        /// </summary>
        private void OpenCsvFileToOutputResults()
        {
            string writerLine = string.Empty;
            for (int i = 0; i < this.QueryNodesViewModel.QueryNodes.Count; i++)
            {
                writerLine += (this.QueryNodesViewModel.QueryNodes[i].NodeType == XmlStructureType.Attrib ? "@" : string.Empty) + this.QueryNodesViewModel.QueryNodes[i].NodeName;
                writerLine += '|';
            }

            if (PrintFileName)
            {
                writerLine += "Filename";
            }
            else
            {
                // Cutting one character assumes at least one query node, which the query command's
                // CanExecute requires.
                writerLine = writerLine.Substring(0, writerLine.Length - 1);
            }

            this.textWriter.WriteLine(writerLine);
            this.textWriter.Flush();
        }

        private void FetchResultsInBuffer()
        {
            //For CSV or specially in Excel, while printing on excel, the Timer keeps running, forcing another buffer
            //printing...The main thread and the Excel Task can interleave in this definition of atomic instruction
            //and to avoid this behavior, a lock helps synchronize the printing process, and wait until the first thread is
            //done...(behavior happens when two files are active)..

            lock (ExcelLock)
            {
                // XML runs write each element as it arrives, so nothing is done for them here.
                if (_runMode == RunMode.Excel)
                {
                    FetchResultsInBufferAndPrintToExcel();
                }
                else if (_runMode == RunMode.Csv)
                {
                    FetchResultsInBufferAndPrintToCSVFile();
                }
            }
        }

        /// <summary>
        /// Writes every buffered row as one '|'-joined line, leaving missing columns empty. Example
        /// with three query nodes and row {0:"a", 2:"c"}: "a||c" without a file name, or "a||c|"
        /// followed by the file name with PrintFileName.
        /// </summary>
        private void FetchResultsInBufferAndPrintToCSVFile()
        {
            foreach (KeyValuePair<string, List<Dictionary<int, string>>> item in _bufferResults.GetBufferValues())
            {
                List<Dictionary<int, string>> fileLists = item.Value.ToList();

                foreach (Dictionary<int, string> fileResult in fileLists)
                {
                    string xmlLine = string.Empty;
                    for (int jj = 0; jj < this.ColumnOffset.Count - (PrintFileName ? 1 : 0); jj++)
                    {
                        if (fileResult.ContainsKey(jj))
                        {
                            xmlLine += fileResult[jj];
                        }

                        xmlLine += '|';
                    }

                    if (PrintFileName)
                    {
                        xmlLine += item.Key;
                    }
                    else
                    {
                        xmlLine = xmlLine.Substring(0, xmlLine.Length - 1);
                    }

                    this.textWriter.WriteLine(xmlLine);
                }
            }

            // One flush per call, after all buffered rows.
            this.textWriter.Flush();
        }

        /// <summary>
        /// Writes each file's buffered rows to the sheet in blocks of at most 1000; each block
        /// starts at PrintLine, which then moves down by the block's size.
        /// </summary>
        private void FetchResultsInBufferAndPrintToExcel()
        {
            int maxLines = 1000;

            foreach (KeyValuePair<string, List<Dictionary<int, string>>> item in _bufferResults.GetBufferValues())
            {
                List<Dictionary<int, string>> fileLists = item.Value.ToList();

                //max 1000 results at a time
                int requiredIterations = Convert.ToInt32(Math.Floor(Convert.ToDouble(fileLists.Count() / maxLines)));

                // The integer division already drops the remainder, so a partial block adds one
                // more. Example: 2500 rows gives 2, then 3; the blocks are rows 0 to 999, 1000 to
                // 1999 and 2000 to 2499, the last one holding 500.
                if (requiredIterations * maxLines < fileLists.Count())
                {
                    requiredIterations++;
                }

                for (int idx = 1; idx <= requiredIterations; idx++)
                {
                    int first = (idx - 1) * maxLines;
                    int last = Math.Min((idx * maxLines), item.Value.Count) - 1;

                    int howmanylines = last - first + 1;

                    // The width is ColumnOffset.Count, so the keys in each row must stay below it;
                    // cells for missing keys stay null.
                    string[,] excelResultsArray = new string[howmanylines, this.ColumnOffset.Count];

                    int ii = 0;
                    for (int i = first; i <= last; i++)
                    {
                        Dictionary<int, string> FileResult = fileLists[i];

                        foreach (int jj in FileResult.Keys)
                        {
                            excelResultsArray[ii, jj] = FileResult[jj];
                        }

                        if (this.PrintFileName)
                        {
                            // The file name goes in the last column, the index PreFormatOffset
                            // gave to "File Name".
                            excelResultsArray[ii, this.ColumnOffset.Count - 1] = item.Key;
                        }

                        ii++;
                    }

                    SendMatrixToExcelUsingExcelRangeAndOffset(excelResultsArray, PrintLine, 1);

                    PrintLine += howmanylines;
                }
            }
        }

        /// <summary>
        /// Writes the whole matrix in one COM call by setting Value2 on a range that starts at
        /// printLine and printColumn and has the matrix's size; the row limit is checked first.
        /// </summary>
        private void SendMatrixToExcelUsingExcelRangeAndOffset(string[,] excelResultsArray, int printLine, int printColumn)
        {
            Microsoft.Office.Interop.Excel.Range _excelRange_ResultCells = null;

            // Going over _excelLinesLimit cancels the parser and writes nothing for this block.
            // Example: limit 65535, printLine 65000 and a 1000-row block gives 66000, which is
            // over the limit, so the run stops.
            if (printLine + excelResultsArray.GetLength(0) > _excelLinesLimit)
            {
                this._xmlParser.SetCancelled(true);

                System.Windows.Forms.MessageBox.Show("Results are larger than the maximum allowed by this Excel Version! Save results to csv...!"
                            , "Too Many Results!"
                            , System.Windows.Forms.MessageBoxButtons.OK
                            , System.Windows.Forms.MessageBoxIcon.Hand);

                return;
            }

            // Through ExecuteExcelAction, the write is retried while Excel is busy and skipped
            // after a stop.
            this.ExecuteExcelAction(() =>
            {
                _excelRange_ResultCells = this.ActiveSheet.Range[this.ActiveSheet.Cells[printLine, printColumn], this.ActiveSheet.Cells[(printLine + excelResultsArray.GetLength(0) - 1), printColumn + excelResultsArray.GetLength(1) - 1]];
                _excelRange_ResultCells.Value2 = excelResultsArray;
            });
        }

        /// <summary>
        /// Load needs at least one file with IsSchemaLoaded set.
        /// </summary>
        private bool FilesListViewModelCanLoad(object param)
        {
            return FilesListViewModel.FilesList.Where(p => p.IsSchemaLoaded == true).Count() > 0;
        }

        /// <summary>
        /// XSD loading needs no listed file, since the schema path comes from the dialog.
        /// </summary>
        private static bool FilesListViewModelAlwaysCanLoad(object param)
        {
            return true;
        }

        /// <summary>
        /// The same rule backs the query and extract commands: a file with IsRequested set and at
        /// least one query node.
        /// </summary>
        private bool FilesListViewModelCanQuery(object param)
        {
            return FilesListViewModel.FilesList.Where(p => p.IsRequested == true).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0;
        }

        private bool FilesListViewModelCanExtract(object param)
        {
            return FilesListViewModel.FilesList.Where(p => p.IsRequested == true).Count() > 0 && this.QueryNodesViewModel.QueryNodes.Count > 0;
        }

        /// <summary>
        /// Clears the values and formulas of every cell on the captured sheet and leaves formats to
        /// ClearExcelFormatting.
        /// </summary>
        private void ClearExcel()
        {
            ActiveSheet.Cells.ClearContents();
        }

        /// <summary>
        /// Removes the formatting from every cell on the captured sheet.
        /// </summary>
        private void ClearExcelFormatting()
        {
            ActiveSheet.Cells.ClearFormats();
        }

    }
}
