/*
 * How many guides to show: none, one or two.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public enum NumberOfGuides
    {
        NoGuides,
        OneGuide,
        TwoGuides
    }
}
