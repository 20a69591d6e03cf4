/*
 * Defines five standard mapping states, from Idle to Error, and a guide count from none to two.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    public enum StandardMappingState
    {
        Idle,
        Loading,
        Mapping,
        SavingConfiguration,
        Error
    }

    public enum NumberOfGuides
    {
        NoGuides,
        OneGuide,
        TwoGuides,
    }
}
