namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// Creates background workers.
    /// </summary>
    public interface IBackgroundWorkerFactory
    {
        /// <summary>
        /// A worker whose work runs with the culture of the thread that started it, so texts it
        /// looks up are in the user's language.
        /// </summary>
        IBackgroundWorker CreateLocalizableBackgroundWorker();
    }
}
