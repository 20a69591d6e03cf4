namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// The pages of a page flow, in their order. Several names share a value: the pages were
    /// renamed over time, and the page models report one name while the flows and view models
    /// look for another. The loading page comes before the navigable pages, so the first of those
    /// has the value 1.
    /// </summary>
    public enum PageType
    {
        LoadingPage = 0,

        SelectMonitor = 1,
        PCSSelectMonitor = SelectMonitor,
        AdvancedMapping = SelectMonitor,

        DisplayMapping = 2,
        AdvancedMappingType = DisplayMapping,

        SaveDisplayMapping = 3,
        SaveConfiguration = SaveDisplayMapping
    }
}
