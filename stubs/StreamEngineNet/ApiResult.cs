// Stand-in for the device maker's .NET stream library, which cannot be had: the result of its calls.
namespace Tobii.StreamEngine.Net
{
    /// <summary>
    /// What a call of the library answers.
    /// </summary>
    public enum ApiResult
    {
        Success
    }
}
