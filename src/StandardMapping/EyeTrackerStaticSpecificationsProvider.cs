/*
 * Maps eye tracker model names to physical specifications. GetSpecifications looks up a fixed
 * dictionary in which each listed model shares one of two specification sets: one guide and 184 mm
 * wide, or two guides, 252 mm wide and 400 mm in total. Other names, null and empty give null.
 * GetTotalWidth derives the total width for geometry that a device reports, from the guide count
 * and from which model-name list holds the name.
 */
using System;
using System.Collections.Generic;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class EyeTrackerStaticSpecificationsProvider : IEyeTrackerSpecificationsProvider
    {
        /// <summary>
        /// Fixed total widths in millimeters, returned by GetTotalWidth for models with more than
        /// one guide; H5TotalWidth is the default for names found in none of the lists it checks.
        /// </summary>
        private const double H5TotalWidth = 320d;
        private const double G6LargeTotalWidth = 332d;
        private const double PCEyePlusTotalWidth = 322d;

        /// <summary>
        /// Lookups use List.Contains, so a name must match exactly, including case.
        /// </summary>
        public static readonly ICollection<string> G6SmallModelNames = new List<string>
        {
            "IS4_P2_Base",
            "IS4_Alpha_Base",
            "ISeries_Eyetracker",
            "IS4_Base",
            "IS4_Base_Evalkit",
            "IS4_Beta_Base",
            "201"
        };

        public static readonly ICollection<string> G6LargeModelNames = new List<string>
        {
            "IS4_Alpha_Large",
            "IS4_Large",
            "IS4_Large_Peripheral"
        };

        public static readonly ICollection<string> H5ModelNames = new List<string>
        {
            "EyeX_Controller",
            "SteelSeries_Sentry",
            "PCEye_Explore"
        };

        public static readonly ICollection<string> EyeMobilePlusModelNames = new List<string>
        {
            "IS4_Base_102"
        };

        public static readonly ICollection<string> PCEyePlusModelNames = new List<string>
        {
            "IS4_Large_102"
        };

        public static readonly ICollection<string> PCEyeGoModelNames = new List<string>
        {
            "PCEye_Go"
        };


        /// <summary>
        /// Arguments follow the order used in TryGetDynamicGeometry: guide count, tracker width,
        /// total width, angle, internal offset, external offset, with lengths in millimeters.
        /// </summary>
        public static readonly EyeTrackerSpecifications G5CloseSpecifications =
            new EyeTrackerSpecifications(NumberOfGuides.OneGuide, 184d, 184d, Angle.FromDegrees(20d),
                    new System.Windows.Media.Media3D.Vector3D(0, 0, -14.73),
                    new System.Windows.Media.Media3D.Vector3D(0, -13.42, 2));

        public static readonly EyeTrackerSpecifications G5LargeSpecifications =
            new EyeTrackerSpecifications(NumberOfGuides.TwoGuides, 252d, 400d, Angle.FromDegrees(20d),
                    new System.Windows.Media.Media3D.Vector3D(0, 0, -14.73),
                    new System.Windows.Media.Media3D.Vector3D(0, -13.42, 2));

        /// <summary>
        /// Keys use the default string comparer, so they are case-sensitive; "PCEye_Go" appears
        /// both here and in PCEyeGoModelNames.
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

        public static double GetTotalWidth(string modelName, NumberOfGuides numberOfGuides, double eyeTrackerWidth)
        {
            // With zero or one guide the total width is the tracker width itself; for example, one
            // guide with 184 mm gives 184.
            if (numberOfGuides == NumberOfGuides.NoGuides || numberOfGuides == NumberOfGuides.OneGuide)
            {
                return eyeTrackerWidth;
            }
            // Names in these two lists also keep their own width, even with more than one guide.
            if (G6SmallModelNames.Contains(modelName) || EyeMobilePlusModelNames.Contains(modelName))
            {
                return eyeTrackerWidth;
            }
            if (G6LargeModelNames.Contains(modelName))
            {
                return G6LargeTotalWidth;
            }
            if (PCEyePlusModelNames.Contains(modelName))
            {
                return PCEyePlusTotalWidth;
            }
            // Every remaining case gets 320 mm, including names found only in H5ModelNames or
            // PCEyeGoModelNames, because this method doesn't check those lists.
            return H5TotalWidth;
        }

        public EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so this guard
            // turns null into a plain null result.
            if (string.IsNullOrEmpty(eyeTrackerModelHint))
            {
                return null;
            }
            EyeTrackerSpecifications result;
            if (ModelSpecificationsDictionary.TryGetValue(eyeTrackerModelHint, out result))
            {
                return result;
            }
            return null;
        }
    }
}
