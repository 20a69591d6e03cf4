/*
 * Hands out a new LocalizableBackgroundWorker on every call.
 */
namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// Creates <see cref="LocalizableBackgroundWorker"/>s.
    /// </summary>
    public class BackgroundWorkerFactory : IBackgroundWorkerFactory
    {
        public IBackgroundWorker CreateLocalizableBackgroundWorker()
        {
            return new LocalizableBackgroundWorker();
        }
    }
}
