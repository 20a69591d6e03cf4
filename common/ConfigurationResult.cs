namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// The result of a configuration flow, which is also the program's exit code.
    /// 1 is kept for arguments that cannot be parsed (App.Main).
    /// </summary>
    public enum ConfigurationResult
    {
        Success = 0,
        Pass = 2,
        Fail = 3,
        Aborted = 4,
        Error = 5,
        NotSaved = 6,
        NoConnection = 7,
        NoEngine = 8,
        InteractionEngineFailed = 9,
        FailedConnectingToInteractionEngine = 10,
        UnexpectedError = 11,
        UnspecifiedError = 12,
        GenericError = 13,
        NothingToDo = 14
    }
}
