using System;
using System.ComponentModel;
using System.Timers;

using MEFedMVVM.ViewModelLocator;
using MEFedMVVM.Common;
using Cinch;
using QuataLin.UI.Global;

namespace QuataLin.UI.ViewModel
{
    [ExportViewModel("ToolTipViewModel", true)]
    public class ToolTipViewModel : ViewModelBase, IDesignTimeAware
    {
        /// <summary>
        /// Registers with the Mediator and builds both commands before the design-mode check, so
        /// they exist in the designer too. The timer is only created at runtime, so at design time
        /// m_timer stays null and the timer methods below must not be called.
        /// </summary>
        public ToolTipViewModel()
        {
            //To listen out for our messages we need to register with our Messenger.
            Mediator.Instance.Register(this);

            //Create our Commands
            ChangeRunStateCommand = new SimpleCommand<object, object>(HaveClickedQuery);
            StopQueryCommand = new SimpleCommand<object, object>(HaveClickedStop);

            if (MEFedMVVM.Common.Designer.IsInDesignMode)
                return;

            // System.Timers.Timer raises Elapsed on a thread-pool thread every 1000 ms until
            // stopped, so ExecutionTime changes off the UI thread.
            m_timer = new Timer(1000);
            m_timer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
        }

        /// <summary>
        /// These are sample values for the designer only. ExecutionTime shows as 0:01:18.
        /// </summary>
        public void DesignTimeInitialization()
        {
            // Called automatically when view and viewmodel are in design-time
            ExecutionTime = new TimeSpan(0, 1, 18);
            CurrentFileProgress = 34;
        }

        #region public int ResultsCount has change listeners

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesnt change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ResultsCountChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.ResultsCount);

        int _resultsCount;

        /// <summary>
        /// Gets/sets the count of results
        /// Setter has property notification logic
        /// </summary>
        public int ResultsCount
        {
            get { return _resultsCount; }
            // This raises PropertyChanged on every set, even when the value is unchanged. Every
            // setter in this class behaves the same way.
            set
            {
                _resultsCount = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(ResultsCountChangedEventArgs);
            }
        }

        static PropertyChangedEventArgs ResultsTypeChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.ResultsType);

        string m_resultsType;
        public string ResultsType
        {
            get { return m_resultsType; }
            set
            {
                m_resultsType = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(ResultsTypeChangedEventArgs);
            }
        }
        #endregion

        #region public TimeSpan ExecutionTime has change listeners
        static PropertyChangedEventArgs ExecutionTimeChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.ExecutionTime);

        TimeSpan m_executionTime;

        public TimeSpan ExecutionTime
        {
            get { return m_executionTime; }
            set
            {
                m_executionTime = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(ExecutionTimeChangedEventArgs);
            }
        }
        #endregion

        #region public int CurrentFileProgress has change listeners

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesnt change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs CurrentFileProgressChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.CurrentFileProgress);

        int _currentFileProgress;

        /// <summary>
        /// Gets/sets the progress of current file
        /// Setter has property notification logic
        /// </summary>
        public int CurrentFileProgress
        {
            get { return _currentFileProgress; }
            set
            {
                _currentFileProgress = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(CurrentFileProgressChangedEventArgs);
            }
        }
        #endregion

        #region public int TotalProgress has change listeners

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesnt change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs TotalProgressChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.TotalProgress);

        int _totalProgress;

        /// <summary>
        /// Gets/sets the progress of all files
        /// Setter has property notification logic
        /// </summary>
        public int TotalProgress
        {
            get { return _totalProgress; }
            set
            {
                _totalProgress = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(TotalProgressChangedEventArgs);
            }
        }
        #endregion
        #region public bool IsWaiting has change listeners

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesnt change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs IsWaitingChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.IsWaiting);

        bool _isWaiting;

        /// <summary>
        /// Gets/sets if excel is waiting
        /// Setter has property notification logic
        /// </summary>
        public bool IsWaiting
        {
            get { return _isWaiting; }
            set
            {
                _isWaiting = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(IsWaitingChangedEventArgs);
            }
        }
        #endregion
        #region public bool IsChecked has change listeners

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesnt change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs IsCheckedChangedEventArgs =
                    ObservableHelper.CreateArgs<ToolTipViewModel>(x => x.IsChecked);

        bool _isChecked;

        /// <summary>
        /// Gets/sets if we are pause or unpause the execution of query
        /// Setter has property notification logic
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                //Raise INotifyPropertyChanged
                NotifyPropertyChanged(IsCheckedChangedEventArgs);
            }
        }
        #endregion
        
        #region ChangeRunStateCommand

        /// <summary>
        /// Gets the ChangeRunStateCommand which is bound to the UI
        /// </summary>
        public SimpleCommand<object, object> ChangeRunStateCommand { get; private set; }
        #endregion
        
        #region StopQueryCommand

        /// <summary>
        /// Gets the StopQueryCommand which is bound to the UI
        /// </summary>
        public SimpleCommand<object, object> StopQueryCommand { get; private set; }
        #endregion

        #region ToolTip Execution Event Handling

        /// <summary>
        /// The message is sent asynchronously, so the receiver runs later and gets this instance.
        /// The command itself never changes IsChecked. XmlQueryViewModel.OnRunStateChanged receives
        /// it.
        /// </summary>
        private void HaveClickedQuery(object obj)
        {
            Mediator.Instance.NotifyColleaguesAsync<ToolTipViewModel>(MediatorMessage.RunStateChanged, this);
        }

        private void HaveClickedStop(object obj)
        {
            // The message is sent asynchronously; XmlQueryViewModel.OnQueryStopRequested receives
            // it.
            Mediator.Instance.NotifyColleaguesAsync<ToolTipViewModel>(MediatorMessage.QueryStopRequested, this);
        }
        #endregion

        #region Init, Start and Stop query calculations

        /// <summary>
        /// Calls when query is starting
        /// It starts the timer that counts the execution of the query
        /// </summary>
        public void InitToolTip()
        {
            //Init ToolTip
            ResultsCount = 0;
            // The counters are reset before the timer starts, so the first tick counts up from
            // zero. ResultsType and IsWaiting are left as they were.
            CurrentFileProgress = 0;
            TotalProgress = 0;
            ExecutionTime = new TimeSpan(0, 0, 0);

            //Init timer
            m_timer.Enabled = true;
            m_timer.Start();
        }

        private Timer m_timer;

        /// <summary>
        /// Elapsed time is counted in ticks, not read from a clock. Each tick adds one second, so
        /// 78 ticks show 0:01:18, and time while the timer is stopped is never counted.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            ExecutionTime = ExecutionTime.Add(new TimeSpan(0, 0, 1));
        }

        /// <summary>
        /// Calls when excel is busy, to display a progress bar
        /// </summary>
        public void WaitingExcel()
        {
            // The guard makes repeated calls harmless: only the first call while busy stops the
            // timer, and ExcelResponding restarts it only after this has run.
            if (!IsWaiting)
            {
                //Stop timer
                IsWaiting = true;

                // Stop keeps ExecutionTime. A later Start begins a full new 1000 ms interval, so
                // the part of a second already elapsed is not counted.
                m_timer.Stop();
            }
        }

        /// <summary>
        /// Calls when excel is not busy, to stop progress bar
        /// </summary>
        public void ExcelResponding()
        {
            if (IsWaiting)
            {
                //Start timer
                IsWaiting = false;

                m_timer.Start();
            }
        }

        /// <summary>
        /// This resets only the progress values and the wait for Excel and stops the timer, so
        /// ResultsCount and ExecutionTime keep their final values. The timer object is kept, so
        /// InitToolTip can start it again.
        /// </summary>
        public void DisposeToolTip()
        {
            CurrentFileProgress = 0;
            TotalProgress = 0;
            IsWaiting = false;

            m_timer.Stop();
            m_timer.Enabled = false;
        }
        #endregion
    }
}
