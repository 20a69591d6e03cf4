/*
 * View model for a step that only relays the user's choice. Cancel and Improve each log a line and
 * raise Canceled or Improved, and the step has no further effect unless something subscribes to
 * those events. SaveCommand is a plain settable property that is filled in from outside.
 */
using System;
using System.Windows.Input;
using Tobii.EyeX.Configuration.Common;
using Tobii.Common.Logging;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public class CalibrationProcessImprovedResultViewModel : PropertyChangedBase, IStep
    {
        private int _numberOfPointsForImprove;

        public CalibrationProcessImprovedResultViewModel()
        {
            _numberOfPointsForImprove = 0;
        }

        #region IStep

        /// <summary>
        /// Empty accessors discard every handler, so Activated and Deactivated never reach a
        /// subscriber; Activate and Deactivate likewise do nothing.
        /// </summary>
        public event EventHandler Activated { add { } remove { } }
        public event EventHandler Deactivated { add { } remove { } }
        public void Activate() {}
        public void Deactivate() {}

        #endregion

        #region events

        public event EventHandler Canceled;
        public event EventHandler Improved;

        #endregion

        #region commands

        public ICommand SaveCommand { get; set; }

        #endregion

        #region command props

        public int NumberOfPointsForImprove
        {
            get { return _numberOfPointsForImprove; }
            set
            {
                // Notifies bindings on every set, even when the value is unchanged.
                _numberOfPointsForImprove = value;
                NotifyPropertyChanged(() => NumberOfPointsForImprove);
            }
        }

        #endregion

        #region command definitions

        public void Cancel()
        {
            this.LogInfo("CalibrationProcessImprovedResultViewModel: Cancel");
            OnCanceled();
        }

        public void Improve()
        {
            this.LogInfo("CalibrationProcessImprovedResultViewModel: Improve");
            OnImproved();
        }

        #endregion

        #region private methods

        private void OnImproved()
        {
            var handler = Improved;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnCanceled()        
        {            
            var handler = Canceled;            
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion
    }
}
