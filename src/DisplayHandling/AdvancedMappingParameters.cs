/*
 * Holds the physical measurements that place an eye tracker relative to a monitor: three offsets,
 * three rotations, and the monitor's width and height. It also holds the units chosen for showing
 * lengths and angles. Every setter stores its value and then raises a property-change notification
 * through the base class, so bound views update on each assignment. Equals and GetHashCode use
 * only the eight measurements, so two instances that differ only in their display units count as
 * equal. Empty gives a fresh all-zero instance with degrees and centimetres selected.
 */
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    public class AdvancedMappingParameters : PropertyChangedBase
    {
        /// <summary>
        /// Backing fields for the properties below. Within this class only the setters write them,
        /// so every change goes through a notification.
        /// </summary>
        private Angle _monitorXAxisRotation;
        private Angle _eyeTrackerXAxisRotation;
        private Angle _eyeTrackerYAxisRotation;
        private Length _monitorWidth;
        private Length _monitorHeight;
        private Length _eyeTrackerToMonitorXOffset;
        private Length _eyeTrackerToMonitorYOffset;
        private Length _eyeTrackerToMonitorZOffset;
        private LengthUnit _selectedLengthUnit;
        private AngleUnit _selectedAngleUnit;

        /// <summary>
        /// Builds a new instance on each read, so one caller can change the result without
        /// affecting another caller's copy. The notifications raised inside the initializer reach
        /// no handler, because none can be attached before the object exists.
        /// </summary>
        public static AdvancedMappingParameters Empty
        {
            get
            {
                return new AdvancedMappingParameters
                {
                    EyeTrackerToMonitorXOffset = Length.Zero,
                    EyeTrackerToMonitorYOffset = Length.Zero,
                    EyeTrackerToMonitorZOffset = Length.Zero,
                    EyeTrackerXAxisRotation = Angle.Zero,
                    EyeTrackerYAxisRotation = Angle.Zero,
                    MonitorXAxisRotation = Angle.Zero,
                    SelectedAngleUnit = AngleUnit.Degrees,
                    SelectedLengthUnit = LengthUnit.Centimeter,
                    MonitorHeight = Length.Zero,
                    MonitorWidth = Length.Zero
                };
            }
        }

        public Angle MonitorXAxisRotation
        {
            get
            {
                return _monitorXAxisRotation;
            }
            set
            {
                // The notification fires on every assignment, even when the new value equals the
                // old one; every setter in this class behaves the same way.
                _monitorXAxisRotation = value;
                NotifyPropertyChanged(() => MonitorXAxisRotation);
            }
        }

        public Angle EyeTrackerXAxisRotation
        {
            get
            {
                return _eyeTrackerXAxisRotation;
            }
            set
            {
                _eyeTrackerXAxisRotation = value;
                NotifyPropertyChanged(() => EyeTrackerXAxisRotation);
            }
        }

        public Angle EyeTrackerYAxisRotation
        {
            get
            {
                return _eyeTrackerYAxisRotation;
            }
            set
            {
                _eyeTrackerYAxisRotation = value;
                NotifyPropertyChanged(() => EyeTrackerYAxisRotation);
            }
        }

        public Length MonitorWidth
        {
            get
            {
                return _monitorWidth;
            }
            set
            {
                _monitorWidth = value;
                NotifyPropertyChanged(() => MonitorWidth);
            }
        }

        public Length MonitorHeight
        {
            get
            {
                return _monitorHeight;
            }
            set
            {
                _monitorHeight = value;
                NotifyPropertyChanged(() => MonitorHeight);
            }
        }

        public Length EyeTrackerToMonitorXOffset
        {
            get
            {
                return _eyeTrackerToMonitorXOffset;
            }
            set
            {
                _eyeTrackerToMonitorXOffset = value;
                NotifyPropertyChanged(() => EyeTrackerToMonitorXOffset);
            }
        }

        public Length EyeTrackerToMonitorYOffset
        {
            get
            {
                return _eyeTrackerToMonitorYOffset;
            }
            set
            {
                _eyeTrackerToMonitorYOffset = value;
                NotifyPropertyChanged(() => EyeTrackerToMonitorYOffset);
            }
        }

        public Length EyeTrackerToMonitorZOffset
        {
            get
            {
                return _eyeTrackerToMonitorZOffset;
            }
            set
            {
                _eyeTrackerToMonitorZOffset = value;
                NotifyPropertyChanged(() => EyeTrackerToMonitorZOffset);
            }
        }

        /// <summary>
        /// Setting a unit only records a display choice: it does not convert the stored lengths or
        /// angles.
        /// </summary>
        public LengthUnit SelectedLengthUnit
        {
            get
            {
                return _selectedLengthUnit;
            }
            set
            {
                _selectedLengthUnit = value;
                NotifyPropertyChanged(() => SelectedLengthUnit);
            }
        }

        public AngleUnit SelectedAngleUnit
        {
            get
            {
                return _selectedAngleUnit;
            }
            set
            {
                _selectedAngleUnit = value;
                NotifyPropertyChanged(() => SelectedAngleUnit);
            }
        }

        /// <summary>
        /// Leaves out the two unit selections, as Equals does.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the same eight values Equals compares, in a fixed order. Because the setters
            // can change these values, an instance's hash changes whenever one of them is set.
            return ComputeHash(
                EyeTrackerToMonitorXOffset,
                EyeTrackerToMonitorYOffset,
                EyeTrackerToMonitorZOffset,
                EyeTrackerXAxisRotation,
                EyeTrackerYAxisRotation,
                MonitorXAxisRotation,
                MonitorHeight,
                MonitorWidth
                );
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null both for a null argument and for an object of another type,
            // so both cases return false here.
            AdvancedMappingParameters other = obj as AdvancedMappingParameters;
            if (other == null)
            {
                return false;
            }

            if (other == this)
            {
                return true;
            }

            // Each measurement is compared with the != of its own type. The first difference ends
            // the check, so the order only affects how soon a mismatch is found.
            if (other.EyeTrackerToMonitorXOffset != this.EyeTrackerToMonitorXOffset)
            {
                return false;
            }
            if (other.EyeTrackerToMonitorYOffset != this.EyeTrackerToMonitorYOffset)
            {
                return false;
            }
            if (other.EyeTrackerToMonitorZOffset != this.EyeTrackerToMonitorZOffset)
            {
                return false;
            }
            if (other.EyeTrackerXAxisRotation != this.EyeTrackerXAxisRotation)
            {
                return false;
            }
            if (other.EyeTrackerYAxisRotation != this.EyeTrackerYAxisRotation)
            {
                return false;
            }
            if (other.MonitorHeight != this.MonitorHeight)
            {
                return false;
            }
            if (other.MonitorWidth != this.MonitorWidth)
            {
                return false;
            }
            if (other.MonitorXAxisRotation != this.MonitorXAxisRotation)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts at 23 and, for each argument, multiplies by 37 and adds that argument's hash. For
        /// two values hashing to 1 and 2: 23*37+1 = 852, then 852*37+2 = 31526. Argument order
        /// changes the result, and in the default unchecked context large products wrap around
        /// instead of throwing. Every argument must be non-null, since GetHashCode is called on
        /// each one.
        /// </summary>
        private static int ComputeHash(params object[] objects)
        {
            int result = 23;

            foreach (var obj in objects)
            {
                result = result * 37 + obj.GetHashCode();
            }

            return result;
        }
    }
}
