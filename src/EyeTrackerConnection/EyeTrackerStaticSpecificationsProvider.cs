/*
 * Looks up fixed eye tracker specifications by model name and works out the total width to use for
 * a model. GetSpecifications serves only the models in a private dictionary, where several names
 * share one of two specification objects, and returns null for anything else. GetTotalWidth uses
 * the public model-name lists and two width constants instead of that dictionary.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public class EyeTrackerStaticSpecificationsProvider : IEyeTrackerSpecificationsProvider
    {
        #region Known model names

        /// <summary>
        /// GetTotalWidth matches these names with exact, case-sensitive comparison. The lists are
        /// public and mutable, so they can be changed at run time.
        /// </summary>
        public static readonly List<string> G6SmallModelNames = new List<string>
        {
            "IS4_P2_Base",
            "IS4_Alpha_Base",
            "ISeries_Eyetracker",
            "IS4_Base",
            "IS4_Base_Evalkit",
            "IS4_Beta_Base",
            "201",
        };

        public static readonly List<string> G6LargeModelNames = new List<string>
        {
            "IS4_Alpha_Large",
            "IS4_Large",
            "IS4_Large_Peripheral",
        };

        public static readonly ICollection<string> H5ModelNames = new List<string>
        {
            "EyeX_Controller",
            "SteelSeries_Sentry",
        };
        #endregion

        #region Specifications for known eye tracker models

        public static readonly EyeTrackerSpecifications G5CloseSpecifications = new EyeTrackerSpecifications(
            NumberOfGuides.OneGuide,
            184,
            184,
            Angle.FromDegrees(20),
            new Vector3D(0.0, 0.0, -14.73),
            new Vector3D(0.0, -13.42, 2.0)
            );

        /// <summary>
        /// Differs from the close specification only in guide count and the two numeric arguments;
        /// the angle and both vectors are the same.
        /// </summary>
        public static readonly EyeTrackerSpecifications G5LargeSpecifications = new EyeTrackerSpecifications(
            NumberOfGuides.TwoGuides,
            252,
            400,
            Angle.FromDegrees(20),
            new Vector3D(0.0, 0.0, -14.73),
            new Vector3D(0.0, -13.42, 2.0));

        /// <summary>
        /// Several keys share one specification object, so GetSpecifications returns the very same
        /// instance for every name mapped to it.
        /// </summary>
        private static readonly Dictionary<string, EyeTrackerSpecifications> ModelSpecificationsDictionary =
            new Dictionary<string, EyeTrackerSpecifications>
            {
                {"REX_Dev_Laptop", G5CloseSpecifications},
                {"REX_Laptop", G5CloseSpecifications},
                {"X2-30_Compact", G5CloseSpecifications},
                {"X2-60_Compact", G5CloseSpecifications},

                {"REX_Dev_Desktop", G5LargeSpecifications},
                {"REX_Desktop", G5LargeSpecifications},
                {"X2-30_Wide", G5LargeSpecifications},
                {"X2-60_Wide", G5LargeSpecifications},

                {"PCEye_Go", G5CloseSpecifications},
                {"I-Series", G5CloseSpecifications},
            };

        #endregion

        /// <summary>
        /// With no guide or one guide, the given width is returned whatever the model. With two
        /// guides, a name in G6SmallModelNames also keeps the given width, a name in
        /// G6LargeModelNames gives 332, and any other name, unknown ones included, gives 320. For
        /// example, "IS4_Large" with TwoGuides and width 250 returns 332.
        /// </summary>
        public static double GetTotalWidth(string modelName, NumberOfGuides numberOfGuides, double eyeTrackerWidth)
        {
            if (numberOfGuides == NumberOfGuides.NoGuides || numberOfGuides == NumberOfGuides.OneGuide)
            {
                return eyeTrackerWidth;
            }

            if (G6SmallModelNames.Contains(modelName))
            {
                return eyeTrackerWidth;
            }
            if (G6LargeModelNames.Contains(modelName))
            {
                return G6LargeTotalWidth;
            }

            return H5TotalWidth;
        }

        public EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint)
        {
            // A null or empty hint returns null before the lookup, and so does a name missing from
            // the dictionary; the match is exact and case-sensitive.
            if (string.IsNullOrEmpty(eyeTrackerModelHint))
            {
                return null;
            }

            EyeTrackerSpecifications eyeTrackerSpecs;
            if (!ModelSpecificationsDictionary.TryGetValue(eyeTrackerModelHint, out eyeTrackerSpecs))
            {
                return null;
            }

            return eyeTrackerSpecs;
        }

        #region Special widths for some eye trackers

        private const double H5TotalWidth = 320;
        private const double G6LargeTotalWidth = 332;

        #endregion 

    }
}
