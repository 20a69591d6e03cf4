// Stand-in for the device maker's older engine client, which cannot be had: its context, over
// the interaction engine client stand-in's context (the same engine).
namespace Tobii.EyeX.Client
{
    using System;
    using System.Threading.Tasks;
    using Tobii.EyeX.Model;
    using Tobii.Interaction.Framework;
    using InteractionContext = Tobii.Interaction.Model.IContext;
    using InteractionState = Tobii.Interaction.Client.ConnectionState;
    using InteractionStateChangedEventArgs = Tobii.Interaction.Client.ConnectionStateChangedEventArgs;

    /// <summary>
    /// The older client's view of the engine: every call goes to the engine behind the interaction engine
    /// client; connection changes are passed on in the older client's terms.
    /// </summary>
    internal class ClientContext : IContext
    {
        private readonly InteractionContext _engine;
        private EventHandler<ConnectionStateChangedEventArgs> _connectionStateChanged;

        public ClientContext(InteractionContext engine)
        {
            _engine = engine;
            _engine.ConnectionStateChanged += OnEngineConnectionStateChanged;
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged
        {
            add { _connectionStateChanged += value; }
            remove { _connectionStateChanged -= value; }
        }

        event EventHandler<InteractionStateChangedEventArgs> InteractionContext.ConnectionStateChanged
        {
            add { _engine.ConnectionStateChanged += value; }
            remove { _engine.ConnectionStateChanged -= value; }
        }

        public InteractionState ConnectionState => _engine.ConnectionState;

        public void EnableConnection()
        {
            _engine.EnableConnection();
        }

        public void DisableConnection()
        {
            _engine.DisableConnection();
        }

        public Tobii.Interaction.Model.StateBag GetState(string statePath)
        {
            return _engine.GetState(statePath);
        }

        public Task<Tobii.Interaction.Model.StateBag> GetStateAsync(string statePath)
        {
            return _engine.GetStateAsync(statePath);
        }

        public void SetStateAsync(string statePath, object value, AsyncDataHandler handler)
        {
            _engine.SetStateAsync(statePath, value, handler);
        }

        public Task SetStateAsync(string statePath, Tobii.Interaction.Model.PropertyBag value)
        {
            return _engine.SetStateAsync(statePath, value);
        }

        public Tobii.Interaction.Model.PropertyBag CreatePropertyBag(Tobii.Interaction.Model.PropertyBagType type)
        {
            return _engine.CreatePropertyBag(type);
        }

        public PropertyBag CreatePropertyBag(PropertyBagType type)
        {
            return new PropertyBag(type);
        }

        public void CreateProfileAsync(string profileName, AsyncDataHandler handler)
        {
            _engine.CreateProfileAsync(profileName, handler);
        }

        public void SetCurrentProfileAsync(string profileName, AsyncDataHandler handler)
        {
            _engine.SetCurrentProfileAsync(profileName, handler);
        }

        public void SetProfileCalibrationDataAsync(string profileName, Uri eyeTrackerUrl, string timestamp, int numberOfCalibrationPoints, byte[] calibrationData, AsyncDataHandler handler)
        {
            _engine.SetProfileCalibrationDataAsync(profileName, eyeTrackerUrl, timestamp, numberOfCalibrationPoints, calibrationData, handler);
        }

        private void OnEngineConnectionStateChanged(object sender, InteractionStateChangedEventArgs e)
        {
            _connectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs((ConnectionState)e.State));
        }
    }
}
