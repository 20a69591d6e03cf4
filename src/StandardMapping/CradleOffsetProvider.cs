/*
 * Reads the tracker's external mounting offset and mounting angle from engine state, opening the
 * engine connection only for as long as the read takes. GetCradleOffsets runs on a pool thread. It
 * replaces the shared wait source, then waits through TryConnectToEngine for a Connected state,
 * for at most 3 seconds. It then reads both state paths and disables the connection again. It
 * returns null when the engine does not connect in time or a read throws. A zero value leaves the
 * matching CradleOffset member unset.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using Tobii.Common.Logging;
using Tobii.EyeX.Client;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Model;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class CradleOffsetProvider : DisposableBase, ICradleOffsetProvider
    {
        private readonly IContext _context;
        /// <summary>
        /// Each path is used both to query the engine state and as the key that picks the value out
        /// of the reply.
        /// </summary>
        private const string ExternalOffsetStatePath = "configuration.tracker.mounting.externalOffset";
        private const string AngleStatePath = "configuration.tracker.mounting.angle";
        /// <summary>
        /// The current call's wait for the engine: each call makes a fresh one, linked to the
        /// caller's token, that cancels itself after 3 seconds.
        /// </summary>
        private CancellationTokenSource _waitForEngineConnectionCts;

        public CradleOffsetProvider(IContext context)
        {
            _context = context;
            // This initial source lets the first GetCradleOffsets call cancel and dispose it the
            // same way as any later one.
            _waitForEngineConnectionCts = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns a task that completes true on the first Connected state change, or false once
        /// the current wait source is cancelled, whichever comes first. TrySetResult turns the
        /// later of the two into a no-op.
        /// </summary>
        private Task<bool> TryConnectToEngine()
        {
            var tcs = new TaskCompletionSource<bool>(false);
            // If the source is already cancelled, Register runs the callback at once, so the task
            // is already false before the connection is enabled.
            _waitForEngineConnectionCts.Token.Register(() => tcs.TrySetResult(false));

            EventHandler<ConnectionStateChangedEventArgs> connectionStateChanged =
                (sender, args) =>
                {
                    if (args.State == ConnectionState.Connected)
                    {
                        tcs.TrySetResult(true);
                    }
                };
            // The handler is attached before EnableConnection, so a Connected event raised during
            // that call still completes the task.
            _context.ConnectionStateChanged += connectionStateChanged;
            _context.EnableConnection();

            // Detaches the handler once the task completes either way, so repeated calls do not
            // pile up handlers on the context.
            tcs.Task.ContinueWith(t => _context.ConnectionStateChanged -= connectionStateChanged);

            return tcs.Task;
        }

        public Task<CradleOffset> GetCradleOffsets(CancellationToken token)
        {
            return Task.Run(() =>
            {
                // A cancelled or timed-out source stays so, hence a fresh one for each call; the
                // one it replaces is cancelled first, and disposing it releases its link to the
                // caller's token.
                _waitForEngineConnectionCts.Cancel();
                _waitForEngineConnectionCts.Dispose();
                _waitForEngineConnectionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                _waitForEngineConnectionCts.CancelAfter(TimeSpan.FromSeconds(3));
                // Blocks this pool thread until the engine connects, the 3 seconds pass, or the
                // caller's token is cancelled.
                if (!TryConnectToEngine().Result)
                {
                    this.LogWarning("Failed to connect to engine within 3 seconds, this means we failed to read potential overriding external offset");
                    // TryConnectToEngine enabled the connection, so it is disabled on this early
                    // exit as well as in the finally below.
                    _context.DisableConnection();
                    return null;
                }
                try
                {
                    var cradleOffset = new CradleOffset();
                    var externalOffset = _context.GetStateAsync(ExternalOffsetStatePath).Result.GetStateValueOrDefault<Vector3>(ExternalOffsetStatePath);
                    // An offset equal to the default vector within double.Epsilon counts as no
                    // external offset, so ExternalOffset stays null.
                    if (!externalOffset.Equals(default(Vector3), double.Epsilon))
                    {
                        this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Use external offset given by engine state {0}", externalOffset));
                        cradleOffset.ExternalOffset = new Vector3D(externalOffset.X, externalOffset.Y, externalOffset.Z);
                    }
                    else
                    {
                        this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Received no valid external offset from engine state, assume no cradle is used {0}", externalOffset));
                    }

                    double angleValue = _context.GetStateAsync(AngleStatePath).Result.GetStateValueOrDefault<double>(AngleStatePath);
                    // A magnitude below double.Epsilon can only be zero, so 0.0 leaves
                    // MountingAngle at its default, while 15.0 becomes Angle.FromDegrees(15).
                    if (Math.Abs(angleValue) >= double.Epsilon)
                    {
                        cradleOffset.MountingAngle = Angle.FromDegrees(angleValue);
                        this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Use mounting angle given by engine state {0}", angleValue));
                    }
                    else
                    {
                        this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Received no valid angle value from engine state, assume no cradle is used {0}", angleValue));
                    }

                    return cradleOffset;
                }
                catch (Exception ex)
                {
                    // Failures surfacing through Result arrive wrapped as AggregateException. Only
                    // the message is logged, and control falls through to return null.
                    this.LogWarning("Failed to read state value from engine " + ex.Message);
                }
                finally
                {
                    // Runs on both success and failure, so the connection opened for this read is
                    // closed before the task completes.
                    _context.DisableConnection();
                }
                return null;
            });
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources && _waitForEngineConnectionCts != null)
            {
                // Cancelled first, so a pending wait for the engine ends.
                _waitForEngineConnectionCts.Cancel();
                _waitForEngineConnectionCts.Dispose();
            }
        }
    }
}
