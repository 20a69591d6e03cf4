// Stand-in for the device maker's shared helper library, which cannot be had.
namespace Tobii.EyeX.Common
{
    using System;

    /// <summary>
    /// The dispose pattern: <see cref="Dispose()"/> runs <see cref="Dispose(bool)"/> once.
    /// </summary>
    public abstract class DisposableBase : IDisposable
    {
        protected bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManaged)
        {
        }
    }
}
