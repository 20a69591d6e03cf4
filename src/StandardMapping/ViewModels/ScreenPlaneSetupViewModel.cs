/*
 * Keeps two line positions as fractions clamped to the range 0.02 to 0.98 and at least 0.05 apart.
 * From them it derives a width and the left edge and width of the eye tracker. Every change to a
 * line or to LineIsOnSide raises notifications for the values that depend on it. Assigning
 * MovingLinesScreenPlaneSetup seeds both lines, and Apply reports completion through Completed.
 */
using System;
using System.Linq.Expressions;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    public class ScreenPlaneSetupViewModel : PropertyChangedBase
    {
        public const double MinRelativeLinePosition = 0.02;
        public const double MaxRelativeLinePosition = 0.98;
        public const double MinRelativeDistanceBetweenLines = 0.05;

        /// <summary>
        /// Only the line setters and the MovingLinesScreenPlaneSetup setter write these backing
        /// fields.
        /// </summary>
        private double _leftLineXNormalized;
        private double _rightLineXNormalized;
        private MovingLinesScreenPlaneSetup _movingLinesScreenPlaneSetup;
        private bool _hasPreviousDisplay;
        private bool _hasNextDisplay;
        private bool _showIntro;
        private bool _lineIsOnSide;
        private EyeTrackerModel _displayedEyeTrackerModel;

        public DisplaySetupLineHandleViewModel LeftLine { get; private set; }
        public DisplaySetupLineHandleViewModel RightLine { get; private set; }

        public ScreenPlaneSetupViewModel()
        {
            LeftLine = new DisplaySetupLineHandleViewModel();
            RightLine = new DisplaySetupLineHandleViewModel();

            // FadeInBackground raises no notification, so a value set after binding does not reach
            // the view.
            FadeInBackground = true;
        }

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

        public bool FadeInBackground { get; set; }

        public virtual bool HasPreviousDisplay
        {
            get
            {
                return _hasPreviousDisplay;
            }
            set
            {
                if (value == _hasPreviousDisplay)
                {
                    return;
                }
                // HasOtherDisplay is derived from both flags, so it is notified too.
                // HasNextDisplay does the same.
                _hasPreviousDisplay = value;
                NotifyPropertyChanged(() => HasPreviousDisplay);
                NotifyPropertyChanged(() => HasOtherDisplay);
            }
        }

        public virtual bool HasNextDisplay
        {
            get
            {
                return _hasNextDisplay;
            }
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
            get
            {
                return HasNextDisplay || HasPreviousDisplay;
            }
        }

        public MovingLinesScreenPlaneSetup MovingLinesScreenPlaneSetup
        {
            get
            {
                return _movingLinesScreenPlaneSetup;
            }
            // The backing fields are reset to 0 and 1 first, so each setter clamps against a
            // neutral partner instead of a line from the previous setup. Left is set first and
            // checked against 1.0, then right is checked against the new left. For example, with
            // 0.5 and 0.52, left stays 0.5 and right is pushed to 0.55.
            set
            {
                _movingLinesScreenPlaneSetup = value;
                _leftLineXNormalized = 0;
                _rightLineXNormalized = 1.0;
                LeftLineXNormalized = _movingLinesScreenPlaneSetup.LeftLineRelativePosition;
                RightLineXNormalized = _movingLinesScreenPlaneSetup.RightLineRelativePosition;
            }
        }

        public double LeftLineXNormalized
        {
            get
            {
                return _leftLineXNormalized;
            }
            set
            {
                // The gap rule runs before the lower bound. With the right line at 0.6, a value of
                // 0.58 becomes 0.55 and a value of 0.01 becomes 0.02.
                var newValue = value;

                // Restrict movement if closer to other line than min distance
                if (RightLineXNormalized - newValue < MinRelativeDistanceBetweenLines)
                {
                    newValue = RightLineXNormalized - MinRelativeDistanceBetweenLines;
                }

                if (newValue < MinRelativeLinePosition)
                {
                    newValue = MinRelativeLinePosition;
                }

                // There is no equality check, so every assignment notifies, including the three
                // values derived from the lines.
                _leftLineXNormalized = newValue;
                NotifyPropertyChanged(() => LeftLineXNormalized);
                NotifyPropertyChanged(() => WidthNormalized);
                NotifyPropertyChanged(() => TrackerLeft);
                NotifyPropertyChanged(() => TrackerWidth);
            }
        }

        public double RightLineXNormalized
        {
            get
            {
                return _rightLineXNormalized;
            }
            set
            {
                // With the left line at 0.28, a value of 0.3 becomes 0.33, and a value of 0.99 is
                // capped at 0.98.
                var newValue = value;

                // Restrict movement if closer to other line than min distance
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
            get { return RightLineXNormalized - LeftLineXNormalized; }
        }

        /// <summary>
        /// When LineIsOnSide is set, the tracker spans exactly the gap between the lines. Otherwise
        /// the width is scaled by EyeTrackerToLineWidthProportion and centred on the same midpoint.
        /// With lines at 0.3 and 0.5 and a proportion of 1.5, the width is 0.3 and the left edge is
        /// 0.25, which keeps the centre at 0.4.
        /// </summary>
        public double TrackerLeft
        {
            get
            {
                if (LineIsOnSide)
                {
                    return LeftLineXNormalized;
                }
                return LeftLineXNormalized - WidthNormalized * (EyeTrackerToLineWidthProportion - 1) / 2;
            }
        }

        public double TrackerWidth
        {
            get
            {
                if (LineIsOnSide)
                {
                    return WidthNormalized;
                }
                return WidthNormalized * EyeTrackerToLineWidthProportion;
            }
        }

        /// <summary>
        /// Setting this raises no notification, so TrackerLeft and TrackerWidth refresh only on the
        /// next line or LineIsOnSide change. If left at 0, the tracker collapses to zero width at
        /// the midpoint between the lines.
        /// </summary>
        public double EyeTrackerToLineWidthProportion { get; set; }

        public virtual event EventHandler Completed;

        /// <summary>
        /// Does nothing when Completed has no subscribers.
        /// </summary>
        public void Apply()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }

        public void DisplaySelected()
        {
            // The model turns the intro on only for a first mapping, and this turns it off.
            ShowIntro = false;
        }
    }
}
