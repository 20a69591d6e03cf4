/*
 * Maps eye tracker model names to the model shown in the UI and to physical mounting data. The
 * model-name lists serve two purposes: choosing a display model and computing the total width for
 * two-guide trackers. The static provider looks up fixed specifications by exact model name for
 * trackers that report no geometry of their own. EyeTrackerSpecifications holds the widths, angle
 * and offsets these produce.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public static class EyeTrackerSpecification
    {
        /// <summary>
        /// The lists are checked in the order shown and the first match wins. An unknown or null
        /// name returns null, leaving the caller to use the fallback below.
        /// </summary>
        public static EyeTrackerModel? EyeTrackerModelToDisplayForModelName(string modelName)
        {
            if (EyeTrackerStaticSpecificationsProvider.G6SmallModelNames.Contains(modelName))
                return EyeTrackerModel.G6Small;
            if (EyeTrackerStaticSpecificationsProvider.G6LargeModelNames.Contains(modelName))
                return EyeTrackerModel.G6Large;
            if (EyeTrackerStaticSpecificationsProvider.H5ModelNames.Contains(modelName)) return EyeTrackerModel.H5;
            if (EyeTrackerStaticSpecificationsProvider.EyeMobilePlusModelNames.Contains(modelName))
                return EyeTrackerModel.EyeMobilePlus;
            if (EyeTrackerStaticSpecificationsProvider.PCEyePlusModelNames.Contains(modelName))
                return EyeTrackerModel.PCEyePlus;
            if (EyeTrackerStaticSpecificationsProvider.PCEyeGoModelNames.Contains(modelName))
                return EyeTrackerModel.PCEyeGo;

            return null;
        }

        public static EyeTrackerModel EyeTrackerModelToDisplayFallback(bool togglesOnSides)
        {
            // Toggles on the sides select the small model; otherwise the large one.
            return (togglesOnSides ? EyeTrackerModel.G6Small : EyeTrackerModel.G6Large);
        }
    }

    /// <summary>
    /// Widths and offsets are in millimetres when filled from the tracker's geometry. Only
    /// MountingAngle and ExternalOffset can be changed after construction.
    /// </summary>
    public class EyeTrackerSpecifications
    {
        public NumberOfGuides NumberOfGuides { get; private set; }

        public double EyeTrackerWidth { get; private set; }

        public double TotalWidth { get; private set; }

        public Angle MountingAngle { get; set; }

        public Vector3D InternalOffset { get; private set; }

        public Vector3D ExternalOffset { get; set; }

        public EyeTrackerSpecifications(NumberOfGuides numberOfGuides, double eyeTrackerWidth, double totalWidth, Angle mountingAngle, Vector3D internalOffset, Vector3D externalOffset)
        {
            NumberOfGuides = numberOfGuides;
            EyeTrackerWidth = eyeTrackerWidth;
            TotalWidth = totalWidth;
            MountingAngle = mountingAngle;
            InternalOffset = internalOffset;
            ExternalOffset = externalOffset;
        }
    }

    public class EyeTrackerStaticSpecificationsProvider : IEyeTrackerSpecificationsProvider
    {
        public static readonly ICollection<string> G6SmallModelNames = new List<string>()
        {
            "IS4_P2_Base",
            "IS4_Alpha_Base",
            "ISeries_Eyetracker",
            "IS4_Base",
            "IS4_Base_Evalkit",
            "IS4_Beta_Base",
            "201"
        };

        public static readonly ICollection<string> G6LargeModelNames = new List<string>()
        {
            "IS4_Alpha_Large",
            "IS4_Large",
            "IS4_Large_Peripheral"
        };

        public static readonly ICollection<string> H5ModelNames = new List<string>()
        {
            "EyeX_Controller",
            "SteelSeries_Sentry",
            "PCEye_Explore"
        };

        public static readonly ICollection<string> EyeMobilePlusModelNames = new List<string>()
        {
            "IS4_Base_102"
        };

        public static readonly ICollection<string> PCEyePlusModelNames = new List<string>()
        {
            "IS4_Large_102"
        };

        public static readonly ICollection<string> PCEyeGoModelNames = new List<string>()
        {
            "PCEye_Go"
        };

        /// <summary>
        /// Total widths that GetTotalWidth returns for two-guide models whose total width differs
        /// from the tracker width.
        /// </summary>
        private const double H5TotalWidth = 320.0;

        private const double G6LargeTotalWidth = 332.0;

        private const double PCEyePlusTotalWidth = 322.0;

        /// <summary>
        /// The dictionary below maps several model names to these same two instances. A change
        /// through the public MountingAngle or ExternalOffset setters is therefore seen by every
        /// model that shares the instance.
        /// </summary>
        public static readonly EyeTrackerSpecifications G5CloseSpecifications = new EyeTrackerSpecifications(NumberOfGuides.OneGuide,
            184, 184, Angle.FromDegrees(20), new Vector3D(0.0, 0.0, -14.73), new Vector3D(0.0, -13.42, 2.0));

        public static readonly EyeTrackerSpecifications G5LargeSpecifications = new EyeTrackerSpecifications(
            NumberOfGuides.TwoGuides, 252, 400, Angle.FromDegrees(20), new Vector3D(0.0, 0.0, -14.73),
            new Vector3D(0.0, -13.42, 2.0));

        /// <summary>
        /// Keys are matched with the dictionary's default ordinal, case-sensitive string
        /// comparison.
        /// </summary>
        private static readonly Dictionary<string, EyeTrackerSpecifications> ModelSpecificationsDictionary =
            new Dictionary<string, EyeTrackerSpecifications>
            {
                { "REX_Dev_Laptop", G5CloseSpecifications },
                { "REX_Laptop", G5CloseSpecifications },
                { "X2-30_Compact", G5CloseSpecifications },
                { "X2-60_Compact", G5CloseSpecifications },
                { "REX_Dev_Desktop", G5LargeSpecifications },
                { "REX_Desktop", G5LargeSpecifications },
                { "X2-30_Wide", G5LargeSpecifications },
                { "X2-60_Wide", G5LargeSpecifications },
                { "PCEye_Go", G5CloseSpecifications },
                { "I-Series", G5CloseSpecifications }
            };

        /// <summary>
        /// With no guide or one guide, the total is the tracker width itself. With two guides, the
        /// checks below run in order. A name in G6LargeModelNames gives 332 whatever width is
        /// passed, and a name in none of the lists falls through to 320.
        /// </summary>
        public static double GetTotalWidth(string modelName, NumberOfGuides numberOfGuides, double eyeTrackerWidth)
        {
            if (numberOfGuides == NumberOfGuides.NoGuides || numberOfGuides == NumberOfGuides.OneGuide)
                return eyeTrackerWidth;

            if (G6SmallModelNames.Contains(modelName) || EyeMobilePlusModelNames.Contains(modelName))
                return eyeTrackerWidth;

            if (G6LargeModelNames.Contains(modelName))
                return G6LargeTotalWidth;

            if (PCEyePlusModelNames.Contains(modelName))
                return PCEyePlusTotalWidth;

            return H5TotalWidth;
        }

        /// <summary>
        /// Null or empty hints, and names not in the table, return null rather than throwing.
        /// </summary>
        public EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint)
        {
            if (string.IsNullOrEmpty(eyeTrackerModelHint))
                return null;

            EyeTrackerSpecifications specifications;
            return ModelSpecificationsDictionary.TryGetValue(eyeTrackerModelHint, out specifications) ? specifications : null;
        }
    }
}
