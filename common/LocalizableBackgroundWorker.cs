namespace Tobii.EyeX.Configuration.Common
{
    using System.ComponentModel;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// A <see cref="BackgroundWorker"/> whose work runs with the culture and UI culture of the
    /// thread that called <see cref="RunWorkerAsync"/>. The end is reported as the framework's
    /// worker reports it: on the starting thread's synchronization context, if it has one.
    /// </summary>
    public class LocalizableBackgroundWorker : IBackgroundWorker
    {
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        private CultureInfo _culture;
        private CultureInfo _uiCulture;

        public LocalizableBackgroundWorker()
        {
            _worker.DoWork += OnDoWork;
            _worker.RunWorkerCompleted += OnRunWorkerCompleted;
        }

        public event DoWorkEventHandler DoWork;

        public event RunWorkerCompletedEventHandler RunWorkerCompleted;

        public bool WorkerSupportsCancellation
        {
            get { return _worker.WorkerSupportsCancellation; }
            set { _worker.WorkerSupportsCancellation = value; }
        }

        public bool IsBusy
        {
            get { return _worker.IsBusy; }
        }

        public bool CancellationPending
        {
            get { return _worker.CancellationPending; }
        }

        public void RunWorkerAsync()
        {
            _culture = Thread.CurrentThread.CurrentCulture;
            _uiCulture = Thread.CurrentThread.CurrentUICulture;
            _worker.RunWorkerAsync();
        }

        public void CancelAsync()
        {
            _worker.CancelAsync();
        }

        public void Dispose()
        {
            _worker.DoWork -= OnDoWork;
            _worker.RunWorkerCompleted -= OnRunWorkerCompleted;
            _worker.Dispose();
        }

        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            var thread = Thread.CurrentThread;
            var culture = thread.CurrentCulture;
            var uiCulture = thread.CurrentUICulture;
            thread.CurrentCulture = _culture;
            thread.CurrentUICulture = _uiCulture;
            try
            {
                DoWork?.Invoke(this, e);
            }
            finally
            {
                // The pool thread goes back with the culture it came with.
                thread.CurrentCulture = culture;
                thread.CurrentUICulture = uiCulture;
            }
        }

        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted?.Invoke(this, e);
        }
    }
}
