using System;
using System.ComponentModel;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.EyeTrackerConnection;

namespace Tobii.EyeX.Configuration.Connection
{
    /// <summary>
    /// Worker class loading the data of the connected eye tracker: on a background worker it
    /// discovers the trackers and takes the first one found.
    /// </summary>
    public class LoadEyeTrackerDataWorker : DisposableBase
    {
        private readonly IEyeTrackerDiscovery _eyeTrackerDiscovery;
        private IBackgroundWorker _loadEyeTrackerDataBackgroundWorker;

        private CachedEyeTrackerData _eyeTrackerData;

        public LoadEyeTrackerDataWorker(IMachine machine)
        {
            _eyeTrackerDiscovery = new EyeTrackerDiscovery(machine.ConnectedEyeTrackerFactory, new EyeTrackerStaticSpecificationsProvider());
            _loadEyeTrackerDataBackgroundWorker = machine.BackgroundWorkerFactory.CreateLocalizableBackgroundWorker();
            _loadEyeTrackerDataBackgroundWorker.DoWork += DoLoadingEyeTrackerData;
            _loadEyeTrackerDataBackgroundWorker.RunWorkerCompleted += LoadEyeTrackerDataCompleted;
            _loadEyeTrackerDataBackgroundWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Raised when loading has ended, with the tracker's data; null when no tracker could be
        /// read or loading was stopped.
        /// </summary>
        public event EventHandler<GenericEventArgs<CachedEyeTrackerData>> Completed;

        /// <summary>
        /// Starts loading; throws if the worker is still busy from an earlier Start.
        /// </summary>
        public void Start()
        {
            _eyeTrackerData = null;
            _loadEyeTrackerDataBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Only requests cancellation; Completed is still raised, with no data.
        /// </summary>
        public bool Stop()
        {
            if (_loadEyeTrackerDataBackgroundWorker.IsBusy)
            {
                _loadEyeTrackerDataBackgroundWorker.CancelAsync();
            }
            return true;
        }

        protected override void Dispose(bool disposeManaged)
        {
            if (_loadEyeTrackerDataBackgroundWorker != null)
            {
                _loadEyeTrackerDataBackgroundWorker.RunWorkerCompleted -= LoadEyeTrackerDataCompleted;
                _loadEyeTrackerDataBackgroundWorker.DoWork -= DoLoadingEyeTrackerData;
                _loadEyeTrackerDataBackgroundWorker.Dispose();
                _loadEyeTrackerDataBackgroundWorker = null;
            }
            _eyeTrackerDiscovery.Dispose();
        }

        private void DoLoadingEyeTrackerData(object sender, DoWorkEventArgs e)
        {
            try
            {
                _eyeTrackerDiscovery.DetectEyeTrackers();
                var eyeTracker = _eyeTrackerDiscovery.DetectedEyeTrackers.FirstOrDefault();
                if (eyeTracker == null)
                {
                    this.LogWarning("LoadEyeTrackerDataWorker: No eye tracker found.");
                    return;
                }
                _eyeTrackerData = new CachedEyeTrackerData(eyeTracker);
            }
            catch (TobiiApiException ex)
            {
                this.LogError("LoadEyeTrackerDataWorker: Could not list the eye trackers: " + ex);
            }
        }

        private void LoadEyeTrackerDataCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.LogError("LoadEyeTrackerDataWorker: Loading eye tracker data failed: " + e.Error);
            }
            var eyeTrackerData = e.Error == null && !_loadEyeTrackerDataBackgroundWorker.CancellationPending ? _eyeTrackerData : null;
            Completed?.Invoke(this, new GenericEventArgs<CachedEyeTrackerData>(eyeTrackerData));
        }
    }
}
