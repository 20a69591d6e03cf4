namespace Tobii.EyeX.Configuration.Common.Presentation
{
    /// <summary>
    /// The icon a message box of <see cref="IDialog"/> shows.
    /// </summary>
    public enum MessageBoxIcon
    {
        Error,
        Warning
    }
}
