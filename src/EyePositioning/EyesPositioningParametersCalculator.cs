using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.EyePositioning
{
    /// <summary>
    /// Turns each gaze sample into an eye size, on-screen eye positions and a guidance status. Call
    /// Init or InitNormalized before feeding samples, because the constructor sets every distance
    /// to zero.
    /// </summary>
    public class EyesPositioningParametersCalculator : IEyesPositioningParametersCalculator
    {
        public const int DefaultEyeSize = 50;
        public const int SmallEyeSize = 25;
        public const int BigEyeSize = 100;
        public const int TobiiRexFrequency = 30;
        /// <summary>
        /// Each eye keeps this many recent positions, including empty ones, for extrapolation.
        /// </summary>
        private const int MaxCountOfExtrapolatedGazeDataPosition = 10;
        /// <summary>
        /// The number of distance samples in the moving average that smooths eye size.
        /// </summary>
        private const int BufferSize = 3;

        private readonly Queue<double> _distanceHistory;
        private double _minDistanceInMM;
        private double _maxDistanceInMM;
        private double _minDistance;
        private double _maxDistance;
        private double _eyesSizeCloseLineM;
        private double _eyesSizeCloseLineC;
        private double _eyesSizeFarLineM;
        private double _eyesSizeFarLineC;
        private double _validTrackBoxXYPlaneInPercent;
        private double _farEdgeInPercent;
        private double _closeEdgeInPercent;
        private readonly List<Point?> _latestLeftEyePoints;
        private readonly List<Point?> _latestRightEyePoints;

        public EyesPositioningParametersCalculator()
        {
            _distanceHistory = new Queue<double>(BufferSize);
            _latestLeftEyePoints = new List<Point?>();
            _latestRightEyePoints = new List<Point?>();
            Init(0, 0, 0, 0, 0);
        }

        public int EyeSize { get; private set; }
        public Point? LeftEyePosition { get; private set; }
        public EyesPositionStatus Status { get; private set; }
        public Point? RightEyePosition { get; private set; }

        public void Init(double minDistanceInMM, double maxDistanceInMM, double farEdgeInPercent, double closeEdgeInPercent, double validTrackBoxXYPlaneInPercent)
        {
            _validTrackBoxXYPlaneInPercent = validTrackBoxXYPlaneInPercent;
            _minDistanceInMM = minDistanceInMM;
            _maxDistanceInMM = maxDistanceInMM;
            _farEdgeInPercent = farEdgeInPercent;
            _closeEdgeInPercent = closeEdgeInPercent;

            // With a zero max distance the far line slope is reset but its intercept keeps its
            // previous value.
            if (Math.Abs(_maxDistanceInMM) < 1E-06f)
            {
                _eyesSizeFarLineM = 0;
            }
            else
            {
                // Limite au dessus de laquelle, il faut redimensionner les yeux
                double farEdge = ComputeFarEdge(minDistanceInMM, maxDistanceInMM, farEdgeInPercent);

                // Écart entre la limite de la zone normale et la distance Max du Tracking
                double dEdge = farEdge - maxDistanceInMM;

                // Calcul du coefficient directeur de l'équation de la droite comprise entre la limite de la zone normale et la ditance Max du Tracking
                _eyesSizeFarLineM = 25 / dEdge;

                // Calcul de l'ordonnée à l'origine de l'équation de la droite comprise entre la limite de la zone normale et la ditance Max du Tracking
                _eyesSizeFarLineC = DefaultEyeSize - _eyesSizeFarLineM * farEdge;
            }

            // The close line runs from size 100 at minDistanceInMM to size 50 at closeEdge. For
            // example, with min 400, max 900 and 10 %, closeEdge = 585, so the slope is 50 / (400
            // - 585) ≈ -0.27 and 500 mm gives about 73.
            if (Math.Abs(_maxDistanceInMM) > 1E-06f || Math.Abs(_minDistanceInMM) > 1E-06f)
            {
                // Limite en dessous de laquelle, il faut redimensionner les yeux
                double closeEdge = ComputeCloseEdge(minDistanceInMM, maxDistanceInMM, _closeEdgeInPercent);

                // Écart entre la distance Min du Tracking et la limite de la zone normale
                double dEdge = _minDistanceInMM - closeEdge;

                // Calcul du coefficient directeur de l'équation de la droite comprise entre la distance Min du Tracking et la limite de la zone normale
                _eyesSizeCloseLineM = 50 / dEdge;

                // Calcul de l'ordonnée à l'origine de l'équation de la droite comprise entre la distance Min du Tracking et la limite de la zone normale
                _eyesSizeCloseLineC = BigEyeSize - _eyesSizeCloseLineM * _minDistanceInMM;
            }
            else
            {
                _eyesSizeCloseLineM = 0;
                _eyesSizeCloseLineC = 0;
            }

            // Clear wipes the histories, so samples from the previous range never leak into the
            // new one. The Sync call then stores one empty position per eye.
            Clear();
            SyncEyesPositioningParameters();
        }

        /// <summary>
        /// Same line setup as Init, but on fixed normalized distances of 0.5 to 1.3 instead of
        /// millimetres. ComputeEyeSize compares against the millimetre fields, so they take the
        /// normalized range too.
        /// </summary>
        public void InitNormalized(double farEdgeInPercent, double closeEdgeInPercent, double validTrackBoxXYPlaneInPercent)
        {
            _validTrackBoxXYPlaneInPercent = validTrackBoxXYPlaneInPercent;
            _minDistance = _minDistanceInMM = 0.5;
            _maxDistance = _maxDistanceInMM = 1.3;
            _farEdgeInPercent = farEdgeInPercent;
            _closeEdgeInPercent = closeEdgeInPercent;

            if (Math.Abs(_maxDistance) < 1E-06f)
            {
                _eyesSizeFarLineM = 0;
            }
            else
            {
                // Limite au dessus de laquelle, il faut redimensionner les yeux
                double farEdge = ComputeFarEdgeNormalized(_minDistance, _maxDistance, _farEdgeInPercent);

                // Écart entre la limite de la zone normale et la distance Max du Tracking
                double dEdge = farEdge - _maxDistance;

                // Calcul du coefficient directeur de l'équation de la droite comprise entre la limite de la zone normale et la ditance Max du Tracking
                _eyesSizeFarLineM = 25 / dEdge;

                // Calcul de l'ordonnée à l'origine de l'équation de la droite comprise entre la limite de la zone normale et la ditance Max du Tracking
                _eyesSizeFarLineC = DefaultEyeSize - _eyesSizeFarLineM * farEdge;
            }

            if (Math.Abs(_maxDistance) > 1E-06f || Math.Abs(_minDistance) > 1E-06f)
            {
                // Limite en dessous de laquelle, il faut redimensionner les yeux
                double closeEdge = ComputeCloseEdgeNormalized(_minDistance, _maxDistance, _closeEdgeInPercent);

                // Écart entre la distance Min du Tracking et la limite de la zone normale
                double dEdge = _minDistance - closeEdge;

                // Calcul du coefficient directeur de l'équation de la droite comprise entre la distance Min du Tracking et la limite de la zone normale
                _eyesSizeCloseLineM = 50 / dEdge;

                // Calcul de l'ordonnée à l'origine de l'équation de la droite comprise entre la distance Min du Tracking et la limite de la zone normale
                _eyesSizeCloseLineC = BigEyeSize - _eyesSizeCloseLineM * _minDistance;
            }
            else
            {
                _eyesSizeCloseLineM = 0;
                _eyesSizeCloseLineC = 0;
            }

            Clear();
            SyncEyesPositioningParameters();
        }

        /// <summary>
        /// The order matters: the status reads the positions and size just computed, and the sync
        /// step may then replace empty positions with extrapolated ones.
        /// </summary>
        public void ReceiveGazeData(tobii_gaze_data_t gazeData)
        {
            ComputeEyesPosition(gazeData);
            ComputeEyeSize(gazeData);
            ComputeEyesPositionStatus();
            SyncEyesPositioningParameters();
        }

        /// <summary>
        /// The edges scale the midpoint of the range, so swapping min and max gives the same
        /// result.
        /// </summary>
        private static double ComputeCloseEdge(double minDistanceInMM, double maxDistanceInMM, double closeEdgeInPercent)
        {
            // Limite en dessous de laquelle, il faut redimensionner les yeux plus grand
            return (maxDistanceInMM + minDistanceInMM) / 2 * (1 - closeEdgeInPercent);
        }

        private static double ComputeFarEdge(double minDistanceInMM, double maxDistanceInMM, double farEdgeInPercent)
        {
            // Limite au dessus de laquelle, il faut redimensionner les yeux plus petit
            return (maxDistanceInMM + minDistanceInMM) / 2 * (1 + farEdgeInPercent);
        }

        private static double ComputeCloseEdgeNormalized(double minDistance, double maxDistance, double closeEdgeInPercent)
        {
            // Limite en dessous de laquelle, il faut redimensionner les yeux plus grand
            return (maxDistance + minDistance) / 2 * (1 - closeEdgeInPercent);
        }

        private static double ComputeFarEdgeNormalized(double minDistance, double maxDistance, double farEdgeInPercent)
        {
            // Limite au dessus de laquelle, il faut redimensionner les yeux plus petit
            return (maxDistance + minDistance) / 2 * (1 + farEdgeInPercent);
        }

        /// <summary>
        /// Computes x - (x - 0.5) * 2 = 1 - x, which mirrors the track box horizontally. For
        /// example, 0.2 becomes 0.8. Y is unchanged.
        /// </summary>
        private static Point ConvertToPoint(TobiiVector3 eyePositionInTrackBoxNormalized)
        {
            return new Point(eyePositionInTrackBoxNormalized.x - (eyePositionInTrackBoxNormalized.x - 0.5) * 2,
                             eyePositionInTrackBoxNormalized.y);
        }

        #region Private methods

        /// <summary>
        /// Compute the size of the eyes
        /// </summary>
        /// <param name="gazeData"></param>
        private void ComputeEyeSize(tobii_gaze_data_t gazeData)
        {
            // Récupération de la distance depuis l'eye tracker jusqu'au centre de la face

            double zDistance;

            // With no valid eye origin, EyeSize keeps its last value.
            if (!TryComputeDistance(gazeData, out zDistance))
            {
                return;
            }

            // Redimensionner les yeux
            // En fonction de la distance
            double closeEdge = ComputeCloseEdge(_maxDistanceInMM, _minDistanceInMM, _closeEdgeInPercent);
            double farEdge = ComputeFarEdge(_maxDistanceInMM, _minDistanceInMM, _farEdgeInPercent);

            // The bands are: up to min gives big, up to closeEdge follows the close line, up to
            // farEdge gives default, up to max follows the far line, and beyond that gives small.
            // Ceiling rounds the line values up.
            if (zDistance <= _minDistanceInMM)
            {
                EyeSize = BigEyeSize;
            }
            else if (zDistance > _minDistanceInMM && zDistance < closeEdge)
            {
                EyeSize = (int)Math.Ceiling(_eyesSizeCloseLineM * zDistance + _eyesSizeCloseLineC);
            }
            else if (zDistance >= closeEdge && zDistance <= farEdge)
            {
                EyeSize = DefaultEyeSize;
            }
            else if (zDistance > farEdge && zDistance < _maxDistanceInMM)
            {
                EyeSize = (int)Math.Ceiling(_eyesSizeFarLineM * zDistance + _eyesSizeFarLineC);
            }
            else if (zDistance >= _maxDistanceInMM)
            {
                EyeSize = SmallEyeSize;
            }
        }

        private bool TryComputeDistance(tobii_gaze_data_t gazeData, out double distance)
        {
            // Only eyes with a valid gaze origin are used, and both valid eyes are averaged into
            // one z value.
            var zCoordinates = (new[] {gazeData.left, gazeData.right})
                .Where(d => d.gaze_origin_validity == tobii_validity_t.TOBII_VALIDITY_VALID)
                .Select(d => d.gaze_origin_from_eye_tracker_mm_xyz.z);

            if (zCoordinates.Any())
            {
                _distanceHistory.Enqueue(zCoordinates.Average());

                // Keeps only the last BufferSize averages, so distance is a moving mean over at
                // most 3 samples.
                while (_distanceHistory.Count > BufferSize)
                {
                    _distanceHistory.Dequeue();
                }

                distance = _distanceHistory.Average();

                return true;
            }

            distance = 0;

            return false;
        }

        private void ComputeEyesPosition(tobii_gaze_data_t gazeData)
        {
            // Positions depend on gaze point validity, which is a different flag from the one used
            // for distance.
            LeftEyePosition = gazeData.left.gaze_point_validity == tobii_validity_t.TOBII_VALIDITY_VALID
                                  ? ConvertToPoint(gazeData.left.eye_position_in_track_box_normalized_xyz)
                                  : (Point?) null;
            RightEyePosition = gazeData.right.gaze_point_validity == tobii_validity_t.TOBII_VALIDITY_VALID
                                   ? ConvertToPoint(gazeData.right.eye_position_in_track_box_normalized_xyz)
                                   : (Point?) null;
        }

        /// <summary>
        /// The checks run in priority order, and only the first match sets the status. X uses
        /// mirrored coordinates, so a low X asks the user to move right. With 0.8 valid, the
        /// margins are X or Y at or below 0.1, or at or above 0.9.
        /// </summary>
        private void ComputeEyesPositionStatus()
        {
            Status = EyesPositionStatus.Valid;

            if (!LeftEyePosition.HasValue && !RightEyePosition.HasValue)
            {
                Status = EyesPositionStatus.CannotTrackBothEyes;
            }
            else if (EyeSize <= SmallEyeSize)
            {
                Status = EyesPositionStatus.MoveCloser;
            }
            else if (EyeSize >= BigEyeSize)
            {
                Status = EyesPositionStatus.LeanBack;
            }
            else if ((LeftEyePosition != null && LeftEyePosition.Value.X <= (1 - _validTrackBoxXYPlaneInPercent) / 2) ||
                     (RightEyePosition != null && RightEyePosition.Value.X <= (1 - _validTrackBoxXYPlaneInPercent) / 2))
            {
                Status = EyesPositionStatus.MoveRight;
            }
            else if ((RightEyePosition != null && RightEyePosition.Value.X >= (1 - _validTrackBoxXYPlaneInPercent) / 2 + _validTrackBoxXYPlaneInPercent) ||
                     (LeftEyePosition != null && LeftEyePosition.Value.X >= (1 - _validTrackBoxXYPlaneInPercent) / 2 + _validTrackBoxXYPlaneInPercent))
            {
                Status = EyesPositionStatus.MoveLeft;
            }
            else if ((RightEyePosition != null && RightEyePosition.Value.Y <= (1 - _validTrackBoxXYPlaneInPercent) / 2) ||
                     (LeftEyePosition != null && LeftEyePosition.Value.Y <= (1 - _validTrackBoxXYPlaneInPercent) / 2))
            {
                Status = EyesPositionStatus.MoveDown;
            }
            else if ((RightEyePosition != null && RightEyePosition.Value.Y >= (1 - _validTrackBoxXYPlaneInPercent) / 2 + _validTrackBoxXYPlaneInPercent) ||
                     (LeftEyePosition != null && LeftEyePosition.Value.Y >= (1 - _validTrackBoxXYPlaneInPercent) / 2 + _validTrackBoxXYPlaneInPercent))
            {
                Status = EyesPositionStatus.MoveUp;
            }
        }

        private void Clear()
        {
            _latestLeftEyePoints.Clear();
            _latestRightEyePoints.Clear();
            _distanceHistory.Clear();
            EyeSize = 0;
            LeftEyePosition = null;
            Status = EyesPositionStatus.CannotTrackBothEyes;
            RightEyePosition = null;
        }

        /// <summary>
        /// Appends even empty positions, so gaps count as elapsed samples for extrapolation.
        /// </summary>
        private void SyncEyesPositioningParameters()
        {
            Point? latestLeft = LeftEyePosition;
            Point? latestRight = RightEyePosition;

            _latestLeftEyePoints.Add(latestLeft);
            if (_latestLeftEyePoints.Count > MaxCountOfExtrapolatedGazeDataPosition)
            {
                // Remove the old one
                _latestLeftEyePoints.RemoveAt(0);
            }

            _latestRightEyePoints.Add(latestRight);
            if (_latestRightEyePoints.Count > MaxCountOfExtrapolatedGazeDataPosition)
            {
                // Remove the old one
                _latestRightEyePoints.RemoveAt(0);
            }

            LeftEyePosition = ExtrapolatePosition(_latestLeftEyePoints);
            RightEyePosition = ExtrapolatePosition(_latestRightEyePoints);
        }

        /// <summary>
        /// Returns the newest point if present. Otherwise it projects linearly from the last two
        /// known points, scaled by how many samples have passed since the newest one. For example,
        /// with p2 at index 5, p1 at index 7 and a count of 10, p3 = p1 + (p1 - p2) * 2 / 2.
        /// </summary>
        private static Point? ExtrapolatePosition(List<Point?> latestPoints)
        {
            if (latestPoints.Count == 0)
            {
                return null;
            }

            Point? latestPoint = latestPoints.Last();
            if (latestPoint != null)
            {
                return latestPoints.Last();
            }

            List<Point> pointsWithValue = latestPoints.Where(p => p.HasValue).Select(p => p.Value).ToList();
            // A single known point gives no direction.
            if (pointsWithValue.Count <= 1)
            {
                // Wait until we have at least 2 points registered
                return null;
            }

            Point p1 = pointsWithValue.Last();
            Point p2 = pointsWithValue.ElementAt(pointsWithValue.Count - 2);

            // The indices are found by coordinate equality. p2 uses the first match, so repeated
            // coordinates change the spacing.
            int indexP1 = latestPoints.FindLastIndex(p => p.HasValue && p.Value.X.Equals(p1.X) && p.Value.Y.Equals(p1.Y));
            int indexP2 = latestPoints.FindIndex(p => p.HasValue && p.Value.X.Equals(p2.X) && p.Value.Y.Equals(p2.Y));

            int count = latestPoints.Count - 1 - indexP1;
            int maxCount = indexP1 - indexP2;

            var p3 = new Point
                {
                    X = p1.X + (p1.X - p2.X) * count / maxCount,
                    Y = p1.Y + (p1.Y - p2.Y) * count / maxCount
                };
            return p3;
        }

        #endregion Private methods
    }
}
