/*
 * Drives a registration dialog where the user either continues a trial or enters an organization
 * name and a five-part key. The constructor loads stored state through NameHolder, copies name,
 * key, remaining days and validity into bindable properties, and wires five commands. Every edit
 * to the organization or a key part builds a candidate NameHolder and refreshes
 * ValidRegistrationCode, which in turn gates the validate and register commands. Successful
 * validation, or continuing the trial, is announced to other colleagues through the Cinch mediator
 * with RegistrationChanged and ReadyToStart messages.
 */
namespace QuataLin.UI.ViewModel
{
    // Importing MEFedMVVM library classes for implementing MVVM pattern
    using MEFedMVVM.ViewModelLocator;

    // Importing Cinch library for MVVM support
    using Cinch;
    using QuataLin.UI.Global;

    // Importing System classes for basic operations
    using System;
    using System.ComponentModel;
    using System.Diagnostics;

    // ViewModel for handling product registration and license management
    [ExportViewModel("RegistrationViewModel", true)]
    public class RegistrationViewModel : ViewModelBase, IDesignTimeAware
    {
        // Holds the product registration information
        private NameHolder _registrationInfo;
        
        // Stores the registration key and the registered name
        private String _mKey;
        /// <summary>
        /// Backing field of Name, not of Key; the registered name is copied here from NameHolder.
        /// </summary>
        private String _mString;
        // Tracks remaining days for trial period
        public int remainingDays;
        // Flags to track registration status and UI state
        private bool _isValid = false;
        /// <summary>
        /// _continueTrial and _isValid together decide ShowRegistration, and both setters recompute
        /// it so the three flags stay in step.
        /// </summary>
        private bool _continueTrial = false;
        private bool _showRegistration = false;
        private bool _inputRegistrationCode = false;
        private bool _validRegistrationCode = false;
        
        // Properties for organization and key parts
        private String _organization;
        /// <summary>
        /// The five key fields start null; LicenseParametersChange joins them with dashes, and C#
        /// concatenation treats a null part as an empty string.
        /// </summary>
        private String _keyPart1;
        private String _keyPart2;
        private String _keyPart3;
        private String _keyPart4;
        private String _keyPart5;

        // Cached property change arguments created with ObservableHelper
        private static readonly PropertyChangedEventArgs NameChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.Name);
        /// <summary>
        /// Each args object is built once per type from a lambda, so every setter reuses it instead
        /// of creating a new one per change.
        /// </summary>
        private static readonly PropertyChangedEventArgs KeyChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.Key);
        private static readonly PropertyChangedEventArgs IsValidChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.IsValid);
        private static readonly PropertyChangedEventArgs ContinueTrialChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.ContinueTrial);
        private static readonly PropertyChangedEventArgs ShowRegistrationChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.ShowRegistration);
        private static readonly PropertyChangedEventArgs RemainingDaysChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.RemainingDays);
        private static readonly PropertyChangedEventArgs InputRegistrationCodeChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.InputRegistrationCode);
        private static readonly PropertyChangedEventArgs ValidRegistrationCodeChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.ValidRegistrationCode);
        private static readonly PropertyChangedEventArgs OrganizationChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.Organization);
        private static readonly PropertyChangedEventArgs KeyPart1ChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.KeyPart1);
        private static readonly PropertyChangedEventArgs KeyPart2ChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.KeyPart2);
        private static readonly PropertyChangedEventArgs KeyPart3ChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.KeyPart3);
        private static readonly PropertyChangedEventArgs KeyPart4ChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.KeyPart4);
        private static readonly PropertyChangedEventArgs KeyPart5ChangeArgs = ObservableHelper.CreateArgs<RegistrationViewModel>(x => x.KeyPart5);

        // Constructor that initializes the view model and registers with Cinch mediator
        public RegistrationViewModel()
        {
            // Registers this instance with the Cinch mediator before the notification that may be
            // sent further down.
            Mediator.Instance.Register(this);
            _registrationInfo = new NameHolder();
            // Read is called before any getter below is used, so Name, Key, remaining days and
            // validity come from what Read produced rather than from a fresh object's defaults.
            _registrationInfo.Read();
            Name = _registrationInfo.Name;
            Key = _registrationInfo.Key();
            RemainingDays = _registrationInfo.GetRemainingDays();
            // Set after Name and Key; its setter also sets ShowRegistration, which here is true
            // unless the registration is valid, since ContinueTrial is still false.
            IsValid = _registrationInfo.IsValid();
            
            // Initialize commands for handling user interactions
            OrderOnlineCommand = new SimpleCommand<object, EventToCommandArgs>((t) => ExecuteOrderOnlineCommand(t));
            // Register, ContinueTrial and ValidateRegistration take a can-execute check;
            // OrderOnline and CancelRegistration are always enabled.
            RegisterCommand = new SimpleCommand<object, EventToCommandArgs>((t) => CanExecuteRegister(t), (t) => ExecuteRegister(t));
            ContinueTrialCommand = new SimpleCommand<object, EventToCommandArgs>((t) => CanExecuteContinueTrial(t), (t) => ExecuteContinueTrial(t));
            ValidateRegistrationCommand = new SimpleCommand<object, EventToCommandArgs>((t) => CanExecuteValidateRegistration(t), (t) => ExecuteValidateRegistration(t));
            CancelRegistrationCommand = new SimpleCommand<object, EventToCommandArgs>((t) => ExecuteCancelRegistration(t));
            
            // If registration is invalid, notify the mediator
            if (!IsValid)
            {
                // Sent asynchronously with the current NameHolder, so colleagues learn of an
                // unregistered state at startup; a valid registration sends nothing here.
                Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.RegistrationChanged, _registrationInfo);
            }

            // If remaining days is 0, show registration code input
            if (RemainingDays == 0)
            {
                // Only exactly zero opens key entry at once; in that state ContinueTrial is
                // disabled, because CanExecuteContinueTrial needs more than zero days.
                InputRegistrationCode = true;
            }
        }

        // Sample values shown in the designer
        public void DesignTimeInitialization()
        {
            // Designer values: 30 days left and the key entry panel shown.
            RemainingDays = 30;
            InputRegistrationCode = true;
        }

        // Property with change notification
        public String Name
        {
            get { return _mString; }
            set
            {
                _mString = value;
                NotifyPropertyChanged(NameChangeArgs);
            }
        }

        // Property with change notification
        public String Key
        {
            get { return _mKey; }
            set
            {
                _mKey = value;
                NotifyPropertyChanged(KeyChangeArgs);
            }
        }

        // Property with change notification
        public bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
                // Example: not valid and trial not continued gives ShowRegistration true; setting
                // either flag to true hides it.
                ShowRegistration = !_continueTrial && !_isValid;
                NotifyPropertyChanged(IsValidChangeArgs);
            }
        }

        // Property with change notification
        public bool ContinueTrial
        {
            get { return _continueTrial; }
            set
            {
                _continueTrial = value;
                // Same formula as in IsValid, so the order in which the two flags are set does not
                // change the result.
                ShowRegistration = !_continueTrial && !_isValid;
                NotifyPropertyChanged(ContinueTrialChangeArgs);
            }
        }

        // Property with change notification
        public bool ShowRegistration
        {
            get { return _showRegistration; }
            set
            {
                _showRegistration = value;
                NotifyPropertyChanged(ShowRegistrationChangeArgs);
            }
        }

        // Property with change notification
        public int RemainingDays
        {
            // Backed by the public field remainingDays; writing that field directly skips the
            // change notification.
            get { return remainingDays; }
            set
            {
                remainingDays = value;
                NotifyPropertyChanged(RemainingDaysChangeArgs);
            }
        }

        // Property with change notification
        public bool InputRegistrationCode
        {
            get { return _inputRegistrationCode; }
            set
            {
                _inputRegistrationCode = value;
                NotifyPropertyChanged(InputRegistrationCodeChangeArgs);
            }
        }

        // Property with change notification
        public bool ValidRegistrationCode
        {
            get { return _validRegistrationCode; }
            set
            {
                _validRegistrationCode = value;
                // Set only by LicenseParametersChange; CanExecuteRegister and
                // CanExecuteValidateRegistration read it.
                NotifyPropertyChanged(ValidRegistrationCodeChangeArgs);
            }
        }

        // Property with change notification
        public String Organization
        {
            get { return _organization; }
            set
            {
                _organization = value;
                // Validity is recomputed before this property's own notification, so listeners
                // already see the updated ValidRegistrationCode.
                LicenseParametersChange();
                NotifyPropertyChanged(OrganizationChangeArgs);
            }
        }

        // Property with change notification
        public String KeyPart1
        {
            get { return _keyPart1; }
            set
            {
                _keyPart1 = value;
                // Same order as Organization: recompute validity first, then notify.
                LicenseParametersChange();
                NotifyPropertyChanged(KeyPart1ChangeArgs);
            }
        }

        // Property with change notification
        public String KeyPart2
        {
            get { return _keyPart2; }
            set
            {
                _keyPart2 = value;
                LicenseParametersChange();
                NotifyPropertyChanged(KeyPart2ChangeArgs);
            }
        }

        // Property with change notification
        public String KeyPart3
        {
            get { return _keyPart3; }
            set
            {
                _keyPart3 = value;
                LicenseParametersChange();
                NotifyPropertyChanged(KeyPart3ChangeArgs);
            }
        }

        // Property with change notification
        public String KeyPart4
        {
            get { return _keyPart4; }
            set
            {
                _keyPart4 = value;
                LicenseParametersChange();
                NotifyPropertyChanged(KeyPart4ChangeArgs);
            }
        }

        // Property with change notification
        public String KeyPart5
        {
            get { return _keyPart5; }
            set
            {
                _keyPart5 = value;
                LicenseParametersChange();
                NotifyPropertyChanged(KeyPart5ChangeArgs);
            }
        }

        // Commands bound by the view
        public SimpleCommand<object, EventToCommandArgs> OrderOnlineCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> RegisterCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> ContinueTrialCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> ValidateRegistrationCommand { get; private set; }
        public SimpleCommand<object, EventToCommandArgs> CancelRegistrationCommand { get; private set; }

        // Command execution methods that handle user interactions
        private bool CanExecuteRegister(object param)
        {
            // In key entry mode Register is enabled only for a valid code; outside it Register is
            // always enabled and opens key entry.
            if (InputRegistrationCode)
            {
                return ValidRegistrationCode;
            }

            return true;
        }

        private void ExecuteRegister(EventToCommandArgs eventArgs)
        {
            // Toggles key entry: from the trial view it shows the input, and pressed again while a
            // valid code is shown it hides the input without saving anything.
            InputRegistrationCode = !InputRegistrationCode;
        }

        /// <summary>
        /// Example: RemainingDays 0 disables continuing the trial, while 1 enables it.
        /// </summary>
        private bool CanExecuteContinueTrial(object param) { return RemainingDays > 0; }
        private void ExecuteContinueTrial(EventToCommandArgs eventArgs)
        {
            // Setting ContinueTrial hides the registration view through the shared
            // ShowRegistration rule before ReadyToStart is sent.
            ContinueTrial = true;
            Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.ReadyToStart, true);
        }

        // Opens the online order page
        public void ExecuteOrderOnlineCommand(EventToCommandArgs args)
        {
            // Launches the order address through the operating system shell.
            Process.Start("https://www.vendor.example/order.htm");
        }

        private bool CanExecuteValidateRegistration(object param)
        {
            // Same gate as Register in key entry mode; ValidRegistrationCode is kept current by
            // every organization and key part change.
            return ValidRegistrationCode;
        }

        private void ExecuteValidateRegistration(EventToCommandArgs eventArgs)
        {
            // Rebuilt in the same format as LicenseParametersChange, e.g. parts A, B, C, D, E give
            // A-B-C-D-E, so this check repeats the one that enabled the command.
            string mKey = KeyPart1 + "-" + KeyPart2 + "-" + KeyPart3 + "-" + KeyPart4 + "-" + KeyPart5;
            NameHolder registrationInfo = new NameHolder(Organization, mKey);
            // An invalid combination leaves every property and the stored registration unchanged.
            if (registrationInfo.IsValid())
            {
                // Written before the in-memory object is replaced; Name, Key and IsValid are then
                // refreshed from it, and IsValid true also sets ShowRegistration false.
                registrationInfo.Write();
                _registrationInfo = registrationInfo;
                Name = _registrationInfo.Name;
                Key = _registrationInfo.Key();
                IsValid = true;
                // RegistrationChanged carries the new NameHolder; ReadyToStart follows it, the
                // same message the trial path sends.
                Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.RegistrationChanged, _registrationInfo);
                Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.ReadyToStart, true);
            }
        }

        private void ExecuteCancelRegistration(EventToCommandArgs eventArgs)
        {
            // Only leaves key entry mode; the typed key parts and ValidRegistrationCode keep their
            // values for the next time.
            InputRegistrationCode = false;
        }

        // Handles license parameter changes and validation
        public void LicenseParametersChange()
        {
            // Runs on every set of Organization or a key part; with only KeyPart1 set to ABCD the
            // candidate key is ABCD---- since null parts concatenate as empty.
            string mKey = KeyPart1 + "-" + KeyPart2 + "-" + KeyPart3 + "-" + KeyPart4 + "-" + KeyPart5;
            NameHolder registrationInfo = new NameHolder(Organization, mKey);
            // Only the flag is kept; the candidate NameHolder is discarded here and never written.
            ValidRegistrationCode = registrationInfo.IsValid();
        }
    }
}
