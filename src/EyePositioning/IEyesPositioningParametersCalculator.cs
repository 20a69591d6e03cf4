/*
 * Turns stream-engine gaze samples into eye positions, an eye size and a position status. One of
 * the Init methods sets the distance and edge limits, and then ReceiveGazeData updates the
 * readings. The eye positions are nullable.
 */
namespace Tobii.EyeX.Configuration.EyePositioning
{
    using System.Windows;

    using StreamEngine;

    public interface IEyesPositioningParametersCalculator
    {
        int EyeSize { get; }
        Point? LeftEyePosition { get; }
        EyesPositionStatus Status { get; }
        Point? RightEyePosition { get; }
        void Init(double minDistanceInMM, double maxDistanceInMM, double farEdgeInPercent, double closeEdgeInPercent, double validTrackBoxXYPlaneInPercent);
        void InitNormalized(double farEdgeInPercent, double closeEdgeInPercent, double validTrackBoxXYPlaneInPercent);
        void ReceiveGazeData(tobii_gaze_data_t gazeData);
    }
}
