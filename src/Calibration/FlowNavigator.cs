/*
 * Tracks which step of a fixed step list is active and announces every change. The index is -1 and
 * CurrentStep null until Start is called; afterwards the index moves only through Start or
 * GoToStep, and each assignment raises change notification for both CurrentStepIndex and
 * CurrentStep and writes a log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Calibration.ViewModels;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.Calibration
{
    public class FlowNavigator : PropertyChangedBase
    {
        private int _currentStepIndex;
        public FlowNavigator(IStep[] steps)
        {
            _currentStepIndex = -1;
            // The steps are copied into a new list, so later changes to the caller's array do not
            // affect navigation; a null array throws.
            Steps = new List<IStep>(steps);
        }

        public IStep CurrentStep
        {
            get
            {
                if (CurrentStepIndex == -1)
                    return null;
                return Steps[CurrentStepIndex];
            }
        }

        public int CurrentStepIndex
        {
            get { return _currentStepIndex; }
            // Notifies and logs even when the new value equals the old one. Logging reads
            // CurrentStep, so the list must be non-empty when Start sets index 0.
            private set
            {
                _currentStepIndex = value;
                this.NotifyPropertyChanged(() => CurrentStepIndex);
                this.NotifyPropertyChanged(() => CurrentStep);

                this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Flow navigator: step - {0}, index - {1} activated", CurrentStep, CurrentStepIndex));
            }
        }

        public IList<IStep> Steps { get; private set; }

        public void Start()
        {
            CurrentStepIndex = 0;
        }

        public void GoToStep<T>() where T : IStep
        {
            // Picks the first step assignable to T, so a base type or interface matches the
            // earliest implementing step; throws ArgumentException when none matches.
            var step = Steps.OfType<T>().FirstOrDefault();
            if (step == null)
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Can not go to step - {0}", typeof(T)));

            CurrentStepIndex = Steps.IndexOf(step);
        }
    }
}
