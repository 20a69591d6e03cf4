namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using Tobii.EyeX.Configuration.Common.StreamEngine;
    using Tobii.StreamEngine;

    /// <summary>
    /// Opens the tracker at a URL through the stream library's API context, handing on the licence keys.
    /// </summary>
    public class ConnectedEyeTrackerFactory : IConnectedEyeTrackerFactory
    {
        private readonly ILicenseKeyProvider _licenseKeyProvider;

        public ConnectedEyeTrackerFactory(ILicenseKeyProvider licenseKeyProvider)
        {
            _licenseKeyProvider = licenseKeyProvider;
        }

        public IConnectedEyeTracker CreateConnectedEyeTracker(EyeTrackerUrl url)
        {
            return new ConnectedEyeTracker(EyeTrackerFactory.ApiContext, url.ToString(), _licenseKeyProvider.GetLicenseKeys());
        }
    }
}
