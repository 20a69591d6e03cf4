// Stand-in for the device maker's interaction engine client, which cannot be had.
namespace Tobii.Interaction.Model
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Tobii.Interaction.Client;
    using Tobii.Interaction.Framework;

    /// <summary>
    /// The client's view of the engine: its connection, its states by path, its profiles.
    /// </summary>
    public interface IContext
    {
        ConnectionState ConnectionState { get; }

        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        void EnableConnection();

        void DisableConnection();

        /// <summary>The state at the path and everything below it; throws when not connected.</summary>
        StateBag GetState(string statePath);

        Task<StateBag> GetStateAsync(string statePath);

        void SetStateAsync(string statePath, object value, AsyncDataHandler handler);

        Task SetStateAsync(string statePath, PropertyBag value);

        PropertyBag CreatePropertyBag(PropertyBagType type);

        void CreateProfileAsync(string profileName, AsyncDataHandler handler);

        void SetCurrentProfileAsync(string profileName, AsyncDataHandler handler);

        void SetProfileCalibrationDataAsync(string profileName, Uri eyeTrackerUrl, string timestamp, int numberOfCalibrationPoints, byte[] calibrationData, AsyncDataHandler handler);
    }

    /// <summary>
    /// The kind of a property bag.
    /// </summary>
    public enum PropertyBagType
    {
        Object
    }

    /// <summary>
    /// A payload for a state write: named properties whose values are plain values or further bags.
    /// </summary>
    public class PropertyBag
    {
        private readonly List<Property> _properties = new List<Property>();

        internal PropertyBag(PropertyBagType type)
        {
            Type = type;
        }

        public PropertyBagType Type { get; }

        internal IEnumerable<Property> Properties => _properties;

        public Property CreateProperty(string name)
        {
            var property = new Property(name);
            _properties.Add(property);
            return property;
        }
    }

    /// <summary>
    /// One named value of a <see cref="PropertyBag"/>.
    /// </summary>
    public class Property
    {
        internal Property(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }
    }
}
