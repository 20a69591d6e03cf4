namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Runs work on a background thread and reports its end, like
    /// <see cref="System.ComponentModel.BackgroundWorker"/>.
    /// </summary>
    public interface IBackgroundWorker : IDisposable
    {
        /// <summary>The work; runs on the background thread.</summary>
        event DoWorkEventHandler DoWork;

        /// <summary>Raised when the work has ended, run to its end, cancelled or failed.</summary>
        event RunWorkerCompletedEventHandler RunWorkerCompleted;

        bool WorkerSupportsCancellation { get; set; }

        /// <summary>Whether the work is running.</summary>
        bool IsBusy { get; }

        /// <summary>Whether <see cref="CancelAsync"/> was asked for; the work checks it.</summary>
        bool CancellationPending { get; }

        /// <summary>Starts the work; throws <see cref="InvalidOperationException"/> while it runs.</summary>
        void RunWorkerAsync();

        /// <summary>Asks the work to stop.</summary>
        void CancelAsync();
    }
}
