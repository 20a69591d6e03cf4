/*
 * Immutable result that pairs a point index with a focus type and a previous value, all fixed at
 * construction.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    public class FocusResult
    {
        public FocusResult(int index, FocusType focusType, int previousValue)
        {
            this.Index = index;
            this.FocusType = focusType;
            this.PreviousValue = previousValue;
        }

        public FocusType FocusType { get; private set; }

        public int Index { get; private set; }

        public int PreviousValue { get; private set; }
    }
}
