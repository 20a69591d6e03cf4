// Stand-in for the device maker's interaction engine client, which cannot be had.
// The engine is a local service; this stand-in keeps its states in process, seeded from and persisted to a
// plain text file (see README.md).
namespace Tobii.Interaction
{
    using System;
    using System.IO;
    using Tobii.Interaction.Model;

    /// <summary>
    /// The client's connection to the interaction engine.
    /// </summary>
    public class Host : IDisposable
    {
        /// <summary>The environment variable that names the engine states file.</summary>
        public const string StatesFileVariable = "INTERACTION_ENGINE_STATES";

        private readonly EngineContext _context;

        /// <summary>Uses the file named by <see cref="StatesFileVariable"/>, else the default file.</summary>
        public Host()
            : this(Environment.GetEnvironmentVariable(StatesFileVariable) ?? DefaultStatesFile)
        {
        }

        /// <summary>Uses the engine states file given; while it does not exist the engine cannot be reached.</summary>
        public Host(string statesFile)
        {
            _context = new EngineContext(statesFile);
        }

        /// <summary>%LOCALAPPDATA%/InteractionEngine/states.txt</summary>
        public static string DefaultStatesFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InteractionEngine", "states.txt");

        public IContext Context => _context;

        public void EnableConnection()
        {
            _context.EnableConnection();
        }

        public void DisableConnection()
        {
            _context.DisableConnection();
        }

        public void Dispose()
        {
            _context.DisableConnection();
        }
    }

    /// <summary>
    /// A rectangle in the engine's states, e.g. the screen bounds in pixels.
    /// </summary>
    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }

        public double Y { get; }

        public double Width { get; }

        public double Height { get; }
    }
}
