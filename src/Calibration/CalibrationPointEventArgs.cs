/*
 * Event data for one calibration point: its position, its number and the total number of points,
 * all fixed at construction since the setters are private.
 */
using System;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.Calibration
{
    internal class CalibrationPointEventArgs : EventArgs
    {
        public CalibrationPointEventArgs(TobiiVector2 point, int pointNum, int totalPoints)
        {
            Point = point;
            PointNum = pointNum;
            TotalPoints = totalPoints;
        }

        public TobiiVector2 Point { get; private set; }
        public int PointNum { get; private set; }
        public int TotalPoints { get; private set; }
    }
}
