// Stand-in for the device maker's older engine client, which cannot be had: its state writer.
namespace Tobii.EyeX.Client
{
    using System.Threading.Tasks;
    using Tobii.EyeX.Model;

    /// <summary>
    /// Writes engine states through the host's context.
    /// </summary>
    public class EngineStates
    {
        private readonly IContext _context;

        internal EngineStates(IContext context)
        {
            _context = context;
        }

        /// <summary>Writes the bag at the path; the task fails when the engine refuses it (e.g. not connected).</summary>
        public Task SetStateValueAsync(string statePath, PropertyBag value)
        {
            return _context.SetStateAsync(statePath, value);
        }
    }
}
