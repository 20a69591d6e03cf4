using System;
using System.Threading;
using System.Threading.Tasks;
using Tobii.Interaction.Client;
using Tobii.Interaction.Model;

namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public class InteractionEngineConnector : DisposableBase
    {
        private readonly IContext _context;
        private readonly int _timeoutMS;
        private CancellationTokenSource _waitForEngineConnectionCts;

        private CancellationTokenRegistration? _cancellationTokenRegistration;

        public InteractionEngineConnector(IContext context, int timeoutMS)
        {
            _context = context;
            _timeoutMS = timeoutMS;
        }

        public Task<bool> TryEnableConnection(CancellationToken? token = null)
        {
            // Already connected: completes at once with true, without arming the timeout or
            // subscribing to state changes.
            if (_context.ConnectionState == ConnectionState.Connected)
            {
                return Task.FromResult(true);
            }

            // Each call waits on a fresh source, since an earlier call may have cancelled the last one.
            _waitForEngineConnectionCts = new CancellationTokenSource();

            // The caller's token cancels the internal source, which ends the wait with false, the
            // same as a timeout. An earlier call's registration is released first.
            _cancellationTokenRegistration?.Dispose();
            _cancellationTokenRegistration = token?.Register(() =>
            {
                try
                {
                    _waitForEngineConnectionCts.Cancel(false);
                }
                catch (ObjectDisposedException)
                {
                    // We could possibly have the CTS diposed when calling cts.Cancel (for instance
                    // during a shut down.
                }
            });

            // The timeout starts counting here. Whichever fires first, timeout or caller
            // cancellation, completes the task with false.
            _waitForEngineConnectionCts?.CancelAfter(_timeoutMS);

            var tcs = new TaskCompletionSource<bool>(false);
            // TrySetResult lets the first outcome win. A later Connected event or cancellation is
            // then ignored.
            _waitForEngineConnectionCts.Token.Register(() => tcs.TrySetResult(false));

            EventHandler<ConnectionStateChangedEventArgs> connectionStateChanged = (sender, args) =>
            {
                if (args.State == ConnectionState.Connected)
                {
                    tcs.TrySetResult(true);
                }
            };

            // Subscribe before EnableConnection so a Connected change raised during that call is
            // not missed.
            _context.ConnectionStateChanged += connectionStateChanged;
            _context.EnableConnection();

            // The handler is removed once the task completes, whether it connected or not.
            tcs.Task.ContinueWith(t => _context.ConnectionStateChanged -= connectionStateChanged);

            return tcs.Task;
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources)
            {
                _cancellationTokenRegistration?.Dispose();
                _waitForEngineConnectionCts?.Dispose();
            }
        }
    }
}
