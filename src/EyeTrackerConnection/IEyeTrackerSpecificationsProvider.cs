/*
 * Defines a guide-count enum with explicit values 0 to 2 and a provider mapping a model hint
 * string to EyeTrackerSpecifications.
 */
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
	public enum NumberOfGuides
	{
		NoGuides = 0,
		OneGuide = 1,
		TwoGuides = 2
	}

	public interface IEyeTrackerSpecificationsProvider
    {
        EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint);
    }

}
