using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    /// <summary>
    /// The provider for the cradle offsets.
    /// </summary>
    public interface ICradleOffsetProvider : IDisposable
    {
        /// <summary>
        /// Gets the cradle offset locations.
        /// </summary>
        /// <returns>The cradle offset locations.</returns>
        Task<CradleOffset> GetCradleOffsets(CancellationToken token);
    }
}
