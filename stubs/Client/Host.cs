// Stand-in for the device maker's older engine client, which cannot be had: the connection to
// the engine. It talks to the same in-process engine as the interaction engine client stand-in (stubs/Interaction).
namespace Tobii.EyeX.Client
{
    using System;
    using Tobii.EyeX.Model;

    /// <summary>
    /// The older client's connection to the interaction engine: its context and its state writer.
    /// </summary>
    public class Host : IDisposable
    {
        private readonly Tobii.Interaction.Host _engine;

        /// <summary>Uses the engine states file that the interaction engine client uses.</summary>
        public Host()
            : this(new Tobii.Interaction.Host())
        {
        }

        /// <summary>Talks to the engine behind the interaction engine client's host given.</summary>
        public Host(Tobii.Interaction.Host engine)
        {
            _engine = engine;
            var context = new ClientContext(engine.Context);
            Context = context;
            States = new EngineStates(context);
        }

        public IContext Context { get; }

        public EngineStates States { get; }

        public void Dispose()
        {
            _engine.Dispose();
        }
    }
}
