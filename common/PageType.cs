namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// The pages of a page flow, in their order. The loading page comes before the navigable pages,
    /// so the first of those has the value 1.
    /// </summary>
    public enum PageType
    {
        LoadingPage = 0,

        SelectMonitor = 1,

        DisplayMapping = 2,

        SaveDisplayMapping = 3
    }
}
