/*
 * Holds the state of the screen-plane step: two line positions normalized to the screen width,
 * from which the marked width and the drawn eye tracker's position and width are derived. The
 * setters clamp each line into [0.02, 0.98] and try to keep the lines at least 0.05 apart. Setting
 * MovingLinesScreenPlaneSetup resets both lines and then applies its stored positions through
 * those setters. Changes raise notifications for every dependent property, and Apply raises
 * Completed.
 */
using System;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.MonitorMapping.ViewModels
{
    public class ScreenPlaneSetupViewModel : PropertyChangedBase
    {
        public const double MinRelativeLinePosition = 0.02;
        /// <summary>
        /// Equals 0.98, mirroring the left margin.
        /// </summary>
        public const double MaxRelativeLinePosition = 1d - MinRelativeLinePosition;
        /// <summary>
        /// Smallest gap the setters try to keep between the two lines.
        /// </summary>
        public const double MinRelativeDistanceBetweenLines = 0.05;

        private double _leftLineXNormalized;
        private double _rightLineXNormalized;

        public virtual event EventHandler Completed;

        public DisplaySetupLineHandleViewModel LeftLine { get; private set; }

        public DisplaySetupLineHandleViewModel RightLine { get; private set; }

        /// <summary>
        /// FadeInBackground starts true, per its own comment.
        /// </summary>
        public ScreenPlaneSetupViewModel()
        {
            LeftLine = new DisplaySetupLineHandleViewModel();
            RightLine = new DisplaySetupLineHandleViewModel();
            FadeInBackground = true;
        }

        private MovingLinesScreenPlaneSetup _movingLinesScreenPlaneSetup;
        private bool _hasPreviousDisplay;
        private bool _hasNextDisplay;
        private bool _showIntro;
        private bool _lineIsOnSide;
        private EyeTrackerModel _displayedEyeTrackerModel;

        public EyeTrackerModel DisplayedEyeTrackerModel
        {
            get { return _displayedEyeTrackerModel; }
            set
            {
                _displayedEyeTrackerModel = value;
                NotifyPropertyChanged(() => DisplayedEyeTrackerModel);
            }
        }

        public bool ShowIntro
        {
            get { return _showIntro; }
            set
            {
                if (value == _showIntro)
                {
                    return;
                }

                _showIntro = value;
                NotifyPropertyChanged(() => ShowIntro);
            }
        }

        /// <summary>
        /// Should we fade in the sun background at the first line setup (happens at the start of the setup).
        /// This value should then be set to false.
        /// </summary>
        public bool FadeInBackground
        {
            get;
            set;
        }

        /// <summary>
        /// HasOtherDisplay is derived from this, so it is notified as well, but only when the value
        /// really changes.
        /// </summary>
        public virtual bool HasPreviousDisplay
        {
            get { return _hasPreviousDisplay; }
            set
            {
                if (value == _hasPreviousDisplay)
                {
                    return;
                }

                _hasPreviousDisplay = value;
                NotifyPropertyChanged(() => HasPreviousDisplay);
                NotifyPropertyChanged(() => HasOtherDisplay);
            }
        }

        public virtual bool HasNextDisplay
        {
            get { return _hasNextDisplay; }
            set
            {
                if (value == _hasNextDisplay)
                {
                    return;
                }

                _hasNextDisplay = value;
                NotifyPropertyChanged(() => HasNextDisplay);
                NotifyPropertyChanged(() => HasOtherDisplay);
            }
        }

        public bool HasOtherDisplay
        {
            get { return HasNextDisplay || HasPreviousDisplay; }
        }

        public MovingLinesScreenPlaneSetup MovingLinesScreenPlaneSetup
        {
            get { return _movingLinesScreenPlaneSetup; }
            // The value must not be null, since its positions are read at once. The lines are
            // reset to 0 and 1 first, so each clamp compares against the widest gap. Example: with
            // an old right line at 0.3, a new left of 0.5 would be clamped to 0.25; after the
            // reset it stays 0.5.
            set
            {
                _movingLinesScreenPlaneSetup = value;
                _leftLineXNormalized = 0d;
                _rightLineXNormalized = 1d;

                LeftLineXNormalized = _movingLinesScreenPlaneSetup.LeftLineRelativePosition;
                RightLineXNormalized = _movingLinesScreenPlaneSetup.RightLineRelativePosition;
            }
        }

        public double LeftLineXNormalized
        {
            get { return _leftLineXNormalized; }
            // Two steps: pull left to keep a 0.05 gap from the right line, then raise it to 0.02.
            // The lower bound is applied last and wins. Example with right at 0.5: 0.48 becomes
            // 0.45, and -0.1 becomes 0.02.
            set
            {
                var newValue = value;
                if (RightLineXNormalized - newValue < MinRelativeDistanceBetweenLines)
                {
                    newValue = RightLineXNormalized - MinRelativeDistanceBetweenLines;
                }

                if (newValue < MinRelativeLinePosition)
                {
                    newValue = MinRelativeLinePosition;
                }

                _leftLineXNormalized = newValue;
                NotifyPropertyChanged(() => LeftLineXNormalized);
                NotifyPropertyChanged(() => WidthNormalized);
                NotifyPropertyChanged(() => TrackerLeft);
                NotifyPropertyChanged(() => TrackerWidth);
            }
        }

        public double RightLineXNormalized
        {
            get { return _rightLineXNormalized; }
            // Mirrors the left setter. Example with left at 0.45: 0.47 becomes 0.50, and 1.2
            // becomes 0.98, the upper bound being applied last.
            set
            {
                var newValue = value;
                if (newValue - LeftLineXNormalized < MinRelativeDistanceBetweenLines)
                {
                    newValue = LeftLineXNormalized + MinRelativeDistanceBetweenLines;
                }

                if (newValue > MaxRelativeLinePosition)
                {
                    newValue = MaxRelativeLinePosition;
                }

                _rightLineXNormalized = newValue;
                NotifyPropertyChanged(() => RightLineXNormalized);
                NotifyPropertyChanged(() => WidthNormalized);
                NotifyPropertyChanged(() => TrackerLeft);
                NotifyPropertyChanged(() => TrackerWidth);
            }
        }

        public bool LineIsOnSide
        {
            get { return _lineIsOnSide; }
            // Notifies on every set, even when the value does not change, since the tracker values
            // depend on it.
            set
            {
                _lineIsOnSide = value;
                NotifyPropertyChanged(() => LineIsOnSide);
                NotifyPropertyChanged(() => TrackerLeft);
                NotifyPropertyChanged(() => TrackerWidth);
            }
        }

        public double WidthNormalized
        {
            get
            {
                return RightLineXNormalized - LeftLineXNormalized;
            }
        }

        public double TrackerLeft
        {
            // When the line is not on the side, the tracker is centred on the lines and widened by
            // the proportion. Example: left 0.3, right 0.5, proportion 1.5 gives width 0.2, left
            // 0.3 - 0.2 * 0.5 / 2 = 0.25, spanning 0.25 to 0.55 around the centre 0.4.
            get { return LineIsOnSide ? LeftLineXNormalized : LeftLineXNormalized - WidthNormalized * (EyeTrackerToLineWidthProportion - 1.0) / 2.0; }
        }

        public double TrackerWidth
        {
            // When the line is on the side, the tracker simply spans the lines.
            get { return LineIsOnSide ? WidthNormalized : WidthNormalized * EyeTrackerToLineWidthProportion; }
        }

        /// <summary>
        /// Stays 0 until set, which makes TrackerWidth 0 and puts TrackerLeft at the lines' centre
        /// when LineIsOnSide is false.
        /// </summary>
        public double EyeTrackerToLineWidthProportion { get; set; }

        public void Apply()
        {
            // Copying the delegate before the null check keeps a concurrent unsubscribe from
            // causing a null call.
            var completed = Completed;
            if (completed != null)
            {
                completed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Hides the intro once a display has been chosen; ShowIntro only notifies if it was true.
        /// </summary>
        public void DisplaySelected()
        {
            ShowIntro = false;
        }
    }
}
