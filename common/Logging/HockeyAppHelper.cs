namespace Tobii.EyeX.Configuration.Common.Logging
{
    using Tobii.Common.Logging;

    /// <summary>
    /// Crash reporting. The reporting service is not part of this program, so nothing is sent:
    /// crashes are only logged (see <see cref="LoggingHelper"/>).
    /// </summary>
    public static class HockeyAppHelper
    {
        public static void Init(string appId)
        {
            typeof(HockeyAppHelper).LogInfo("Crash reporting is off; crashes are only logged.");
        }
    }
}
