namespace Tobii.EyeX.Configuration.Common.Presentation
{
    /// <summary>
    /// The user's answer to a yes-or-no question of <see cref="IDialog"/>.
    /// </summary>
    public enum MessageBoxResponse
    {
        Yes,
        No
    }
}
