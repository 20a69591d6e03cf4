/*
 * View-model entry for one calibration profile in a list: the stored full name is split at
 * construction into a display Name and a CorrectiveLens through NameAndCorrectiveLens, and the
 * tracked eye is kept alongside.
 */
using Tobii.EyeX.Configuration.Common;
using Tobii.Interaction.Framework;

namespace Tobii.EyeX.Configuration.Calibration
{   
    public class CalibrationProfileListItem : PropertyChangedBase
    {
        private const string NameAndLensDelimiter = "-";
        private const string Glasses = "Glasses";
        private const string ContactLenses = "Contact lenses";
        private string _name;
        private string _fullName;

        /// <summary>
        /// Name of the calibration profile to be used for this entry
        /// </summary>
        public string FullName
        {
            get { return _fullName; }
            // Raises change notification only when the value actually differs; assigning a new
            // FullName later does not update Name or CorrectiveLens.
            set
            {
                if (_fullName != value)
                {
                    _fullName = value;
                    NotifyPropertyChanged(() => FullName);
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyPropertyChanged(() => Name);
                }
            }
        }

        /// <summary>
        /// TrackedEye and CorrectiveLens are plain auto-properties and raise no change notification
        /// when set.
        /// </summary>
        public TrackedEyes TrackedEye { get; set; }
        public CorrectiveLens CorrectiveLens { get; set; }

        /// <summary>
        /// True for any lens value other than None.
        /// </summary>
        public bool HasCorrectiveLens => !CorrectiveLens.Equals(CorrectiveLens.None);

        /// <summary>
        /// FullName is assigned first because both parsers read it back through the property; with
        /// the default empty name the setter still notifies, since the backing field starts as
        /// null.
        /// </summary>
        public CalibrationProfileListItem(string fullName = "", TrackedEyes trackedEye = TrackedEyes.Measurer)
        {
            FullName = fullName;
            Name = NameAndCorrectiveLens.ParseName(FullName);
            CorrectiveLens = NameAndCorrectiveLens.ParsCorrectiveLens(FullName);
            TrackedEye = trackedEye;
        }

        private void ParseNameAndCorrectiveLens()
        {
            if (string.IsNullOrEmpty(_fullName))
            {
                Name = string.Empty;
                CorrectiveLens = CorrectiveLens.None;
                return;
            }

            if (_fullName.Contains(Glasses))
            {
                CorrectiveLens = CorrectiveLens.Glasses;
                Name = _fullName.Replace("-Glasses", string.Empty);
                return;
            }

            if (_fullName.Contains(ContactLenses))
            {
                CorrectiveLens = CorrectiveLens.ContactLenses;
                Name = _fullName.Replace("-Contact lenses", string.Empty);
                return;
            }

            CorrectiveLens = CorrectiveLens.None;
            Name = _fullName;
        }
    }
}
