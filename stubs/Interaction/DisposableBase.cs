// Stand-in for the device maker's interaction engine client (its DisposableBase), which cannot be had.
// It sits in the namespace M itself: the live files that derive from it import M.Interaction.Model, .Client or
// neither, while Context.cs and MainModel.cs import both M.Interaction.Model and P.Common (CS0104 there).
namespace Tobii
{
    using System;

    /// <summary>
    ///     The dispose pattern: <see cref="Dispose()"/> runs <see cref="Dispose(bool)"/> once.
    /// </summary>
    public abstract class DisposableBase : IDisposable
    {
        private bool _isDisposed;

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManaged)
        {
        }
    }
}
