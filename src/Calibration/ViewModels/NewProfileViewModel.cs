/*
 * View model for the new-profile dialog. It holds the typed name and validates it, and on apply it
 * checks the name against the existing profiles before raising Completed. Init must supply the
 * flow configuration before Start, which reports the view as opened and may prefill the name.
 * CleanupAfterCompletion reports the view as closed. The host listens to Completed, Canceled and
 * CloseWindow, and ErrorMessage holds the text for the latest failed check.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Common.Localization;

    using Common.Presentation;
    using Common;
    using InteractionEngine;

    using Tobii.Common.Logging;

    using ValidationResult = System.Windows.Controls.ValidationResult;

    public class NewProfileViewModel : PropertyChangedBase
    {
        private string _name;
        private string _errorMessage;
        /// <summary>
        /// Set by Init. Start throws without it, and both the uniqueness check and the default-name
        /// logic read its Profiles list.
        /// </summary>
        private CalibrationFlowConfiguration _calibrationFlowConfiguration;

        private readonly INewProfileViewOpenNotifier _newProfileViewOpenNotifier;

        public NewProfileViewModel(INewProfileViewOpenNotifier newProfileViewOpenNotifier)
        {
            Name = string.Empty;

            _newProfileViewOpenNotifier = newProfileViewOpenNotifier;

            // Cancel is always enabled; it raises CloseWindow first and Canceled after.
            CancelCommand = new Command(_ => { Cancel(); }, _ => true);
        }

        public event EventHandler Completed;
        public event EventHandler Canceled;
        public event EventHandler CloseWindow;

        public bool CanApply
        {
            get
            {
                // False for null, empty or whitespace-only text such as "   "; any other character
                // makes it true.
                return !String.IsNullOrEmpty(Name) &&
                       !Name.All(Char.IsWhiteSpace);
            }
        }


        public string Name
        {
            get { return _name; }
            set
            {
                // Any real change clears the previous error and raises a change notice for
                // CanApply as well, because CanApply depends on Name.
                if (_name != value)
                {
                    _name = value;

                    ErrorMessage = String.Empty;

                    NotifyPropertyChanged(() => Name);
                    NotifyPropertyChanged(() => CanApply);
                }
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            protected set
            {
                // Skipping equal values avoids redundant change notifications.
                if (_errorMessage == value)
                {
                    return;
                }

                _errorMessage = value;

                NotifyPropertyChanged(() => ErrorMessage);
            }
        }

        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// On failure it shows the validator's message, and on success it clears the message; it
        /// returns the same verdict to the caller.
        /// </summary>
        public bool ValidateTextInput(string textInput)
        {
            var validationResult = Validate(textInput);
            if (validationResult != ValidationResult.ValidResult)
            {
                ErrorMessage = validationResult.ErrorContent != null ? (string)validationResult.ErrorContent : String.Empty;
                return false;
            }

            ErrorMessage = String.Empty;
            return true;
        }

        public void ClearErrorMessage()
        {
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// The checks run in order: blank name, duplicate, then the reserved guest name. The first
        /// failure sets its message and stops. Only a name that passes all three raises Completed,
        /// and the dialog is not closed here.
        /// </summary>
        public bool TryApply()
        {
            if (!CanApply)
            {
                ErrorMessage = LanguageResources.NewProfile_MessageBody_ErrorEmptyUserProfile;
                return false;
            }

            // The name is first combined with CorrectiveLens.None through CreateProfileName, so
            // the lookup compares the combined name, not the raw text, against Profiles.
            if (!ProfileNameIsUnique(Name, CorrectiveLens.None))
            {
                ErrorMessage = LanguageResources.NewProfile_MessageBody_ErrorDuplicatedUserProfile;
                return false;
            }

            // Compares the raw name with ordinal, case-sensitive string equality.
            if (Name == CalibrationHelper.GuestCalibrationProfileName)
            {
                ErrorMessage = LanguageResources.NewProfile_MessageBody_ErrorGuestReservedName;
                return false;
            }

            RaiseCompleted();
            
            return true;
        }

        public void Cancel()
        {
            Close();
            RaiseCancel();
        }

        public void Init(CalibrationFlowConfiguration calibrationFlowConfiguration)
        {
            _calibrationFlowConfiguration = calibrationFlowConfiguration;
        }

        /// <summary>
        /// Precondition: Init has been called; otherwise it throws before sending any notification.
        /// </summary>
        public void Start()
        {
            this.LogDebug("NewProfileViewModel: Start");

            if (_calibrationFlowConfiguration == null)
            {
                throw new InvalidOperationException("Need to set CalibrationFlowConfiguration before calling Start");
            }

            _newProfileViewOpenNotifier.NotifyNewProfileViewOpened();

            SetDefaultProfileName();
        }

        /// <summary>
        /// Matches the opened notification from Start, then raises CloseWindow.
        /// </summary>
        public void CleanupAfterCompletion()
        {
            _newProfileViewOpenNotifier.NotifyNewProfileViewClosed();
            Close();
        }

        private void RaiseCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }

        private void Close()
        {
            RaiseClose();
        }

        private void RaiseCancel()
        {
            if (Canceled != null)
            {
                Canceled(this, EventArgs.Empty);
            }
        }

        private void RaiseClose()
        {
            if (CloseWindow != null)
            {
                CloseWindow(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A null or empty answer from ValidateUserProfileName means valid. Any other answer maps
        /// to the single-character error text, whatever message was returned. WPF's
        /// ValidationResult equality compares validity and error content, so the new (true, null)
        /// result equals ValidResult.
        /// </summary>
        private ValidationResult Validate(object value)
        {
            if (String.IsNullOrEmpty(CalibrationProfileConfigurationUtils.ValidateUserProfileName((string)value)))
            {
                // Null means valid
                return new ValidationResult(true, null);
            }

            // Validation fails, return error message
            var msg = String.Format(CultureInfo.CurrentCulture, "{0}", LanguageResources.NewProfile_Body_ErrorSingleCharacter);

            return new ValidationResult(false, msg);
        }

        /// <summary>
        /// Returns false when the combined name is already listed; Contains uses the default
        /// equality of the list.
        /// </summary>
        private bool ProfileNameIsUnique(string name, CorrectiveLens correctiveLens)
        {
            var newProfileName = CalibrationProfileConfigurationUtils.CreateProfileName(name, correctiveLens);

            return !_calibrationFlowConfiguration.Profiles.Contains(newProfileName);
        }

        /// <summary>
        /// Prefills only when no profile exists yet; otherwise the name stays as it is.
        /// </summary>
        private void SetDefaultProfileName()
        {
            if (_calibrationFlowConfiguration.Profiles.Any())
            {
                return;
            }

            var name = Environment.UserName;

            // The account's user name is used only if it passes validation. For example, a valid
            // 20-character name is cut down to its first 15 characters.
            if (Validate(name) == ValidationResult.ValidResult)
            {
                // Cannot use something with more than 15 characters.
                Name = name.Length > 15 ? name.Substring(0, 15) : name;
            }
        }
    }
}
