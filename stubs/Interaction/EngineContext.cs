// Stand-in for the device maker's interaction engine (a local service), which cannot be had: its states are
// kept here by path, seeded from and persisted to the engine states file (see README.md).
namespace Tobii.Interaction
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Tobii.Common.Logging;
    using Tobii.Interaction.Client;
    using Tobii.Interaction.Framework;
    using Tobii.Interaction.Model;

    /// <summary>
    /// The engine and the client's connection to it. It connects only while its states file exists;
    /// every write the client makes is applied to the states and saved to the file.
    /// </summary>
    internal sealed class EngineContext : IContext
    {
        private const string TrackerUrlPath = "eyeTracking.info.url";
        private const string ProfilesPath = "eyeTracking.profiles";
        private const string CurrentProfileNamePath = "eyeTracking.currentprofile.name";
        private const string CurrentProfileTrackedEyesPath = "eyeTracking.currentprofile.trackedeyes";
        private const string ConfigurationStatusPath = "eyeTracking.configurationStatus";
        private const string RevalidateSignal = "signal.configflow.revalidate";
        private const string MappingsSignal = "signal.tracker.trackingSpaces.mappings.set";

        /// <summary>
        /// The tracking space signals: each property of the bag written to the signal is stored under
        /// "{property name}." + the component path.
        /// </summary>
        private static readonly Dictionary<string, string> TrackingSpaceSignals = new Dictionary<string, string>
        {
            { MappingsSignal, "component.tracker.trackingSpaces.mappings" },
            { "signal.tracker.trackingSpaces.spaces.set", "component.trackingSpaces.spaces" },
            { "signal.tracker.trackingSpaces.geometries.set", "component.trackingSpaces.geometries" }
        };

        private readonly object _lock = new object();
        private readonly string _statesFile;
        private Dictionary<string, string> _states = new Dictionary<string, string>();
        private ConnectionState _connectionState = ConnectionState.Disconnected;

        public EngineContext(string statesFile)
        {
            _statesFile = statesFile;
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public ConnectionState ConnectionState
        {
            get
            {
                lock (_lock)
                {
                    return _connectionState;
                }
            }
        }

        public void EnableConnection()
        {
            if (ConnectionState == ConnectionState.Connected)
            {
                return;
            }

            // Both state changes, Connecting and then Connected or Disconnected, are raised on the
            // calling thread before this method returns. The real engine reports its connection
            // state later, once its service has answered.
            ChangeConnectionState(ConnectionState.Connecting);
            if (string.IsNullOrEmpty(_statesFile) || !File.Exists(_statesFile))
            {
                this.LogWarning("Interaction engine not reachable: no engine states file at '" + _statesFile + "'");
                ChangeConnectionState(ConnectionState.Disconnected);
                return;
            }

            lock (_lock)
            {
                _states = ReadStates(_statesFile);
                KeepCurrentTrackedEyes();
            }

            ChangeConnectionState(ConnectionState.Connected);
        }

        public void DisableConnection()
        {
            if (ConnectionState != ConnectionState.Disconnected)
            {
                ChangeConnectionState(ConnectionState.Disconnected);
            }
        }

        public StateBag GetState(string statePath)
        {
            lock (_lock)
            {
                if (_connectionState != ConnectionState.Connected)
                {
                    throw new InvalidOperationException("Not connected to the interaction engine");
                }

                var values = _states.Where(s => IsAtOrBelow(s.Key, statePath)).ToDictionary(s => s.Key, s => s.Value);
                if (IsAtOrBelow(ProfilesPath, statePath))
                {
                    // The engine always holds the profile list: with none stored, an empty one.
                    values[ProfilesPath] = string.Empty;
                }

                return new StateBag(statePath, values);
            }
        }

        /// <summary>
        /// The task comes back already finished, with either the bag or the not-connected error,
        /// because the states are read on the calling thread. The real engine's task finishes only
        /// when its service answers.
        /// </summary>
        public Task<StateBag> GetStateAsync(string statePath)
        {
            var completion = new TaskCompletionSource<StateBag>();
            try
            {
                completion.SetResult(GetState(statePath));
            }
            catch (InvalidOperationException e)
            {
                completion.SetException(e);
            }

            return completion.Task;
        }

        public void SetStateAsync(string statePath, object value, AsyncDataHandler handler)
        {
            Complete(handler, Change(() => SetState(statePath, value)));
        }

        public Task SetStateAsync(string statePath, PropertyBag value)
        {
            var completion = new TaskCompletionSource<bool>();
            var resultCode = Change(() => SetState(statePath, value));
            if (resultCode == ResultCode.Ok)
            {
                completion.SetResult(true);
            }
            else
            {
                completion.SetException(new InvalidOperationException("Setting state " + statePath + " failed: " + resultCode));
            }

            return completion.Task;
        }

        public PropertyBag CreatePropertyBag(PropertyBagType type)
        {
            return new PropertyBag(type);
        }

        public void CreateProfileAsync(string profileName, AsyncDataHandler handler)
        {
            Complete(handler, Change(() =>
            {
                if (string.IsNullOrEmpty(profileName))
                {
                    return ResultCode.InvalidParameter;
                }

                var profiles = Profiles();
                if (profiles.Contains(profileName))
                {
                    return ResultCode.AlreadyExists;
                }

                _states[ProfilesPath + "." + profiles.Count] = profileName;
                _states[ProfilePath(profileName, "trackedeyes")] = TrackedEyes.Both.ToString();
                return ResultCode.Ok;
            }));
        }

        public void SetCurrentProfileAsync(string profileName, AsyncDataHandler handler)
        {
            Complete(handler, Change(() =>
            {
                if (!Profiles().Contains(profileName))
                {
                    return ResultCode.NotFound;
                }

                string trackedEyes;
                _states[CurrentProfileNamePath] = profileName;
                _states[CurrentProfileTrackedEyesPath] =
                    _states.TryGetValue(ProfilePath(profileName, "trackedeyes"), out trackedEyes) ? trackedEyes : TrackedEyes.Both.ToString();
                Revalidate();
                return ResultCode.Ok;
            }));
        }

        public void SetProfileCalibrationDataAsync(string profileName, Uri eyeTrackerUrl, string timestamp, int numberOfCalibrationPoints, byte[] calibrationData, AsyncDataHandler handler)
        {
            Complete(handler, Change(() =>
            {
                if (eyeTrackerUrl == null || calibrationData == null)
                {
                    return ResultCode.InvalidParameter;
                }

                if (!Profiles().Contains(profileName))
                {
                    return ResultCode.NotFound;
                }

                _states[ProfilePath(profileName, "calibration.url")] = eyeTrackerUrl.OriginalString;
                _states[ProfilePath(profileName, "calibration.timestamp")] = timestamp;
                _states[ProfilePath(profileName, "calibration.points")] = numberOfCalibrationPoints.ToString(CultureInfo.InvariantCulture);
                _states[ProfilePath(profileName, "calibration.data")] = Convert.ToBase64String(calibrationData);
                Revalidate();
                return ResultCode.Ok;
            }));
        }

        private static string ProfilePath(string profileName, string name)
        {
            return "{" + profileName + "}.profile." + name;
        }

        private static bool IsAtOrBelow(string path, string statePath)
        {
            return path == statePath || path.StartsWith(statePath + ".", StringComparison.Ordinal);
        }

        /// <summary>
        /// Every handler passed to the ...Async writes runs here, on the calling thread, before
        /// that call returns. A successful write has already been saved to the states file by then.
        /// The real engine calls the handler back later, after its service has answered.
        /// </summary>
        private static void Complete(AsyncDataHandler handler, ResultCode resultCode)
        {
            handler?.Invoke(new AsyncData(resultCode));
        }

        /// <summary>Applies a write while connected and saves the states when it succeeds.</summary>
        private ResultCode Change(Func<ResultCode> write)
        {
            lock (_lock)
            {
                if (_connectionState != ConnectionState.Connected)
                {
                    return ResultCode.NotConnected;
                }

                var resultCode = write();
                if (resultCode == ResultCode.Ok)
                {
                    WriteStates(_statesFile, _states);
                }

                return resultCode;
            }
        }

        private ResultCode SetState(string statePath, object value)
        {
            string componentPath;
            var bag = value as PropertyBag;
            if (bag != null && TrackingSpaceSignals.TryGetValue(statePath, out componentPath))
            {
                foreach (var property in bag.Properties)
                {
                    Store("{" + property.Name + "}." + componentPath, property.Value);
                }

                if (statePath == MappingsSignal)
                {
                    Revalidate();
                }

                return ResultCode.Ok;
            }

            Store(statePath, value);
            if (statePath == RevalidateSignal && true.Equals(value))
            {
                Revalidate();
            }

            return ResultCode.Ok;
        }

        /// <summary>The tracked eyes seeded as the current profile's are that profile's own.</summary>
        private void KeepCurrentTrackedEyes()
        {
            string profileName;
            string trackedEyes;
            if (_states.TryGetValue(CurrentProfileNamePath, out profileName)
                && _states.TryGetValue(CurrentProfileTrackedEyesPath, out trackedEyes)
                && !_states.ContainsKey(ProfilePath(profileName, "trackedeyes")))
            {
                _states[ProfilePath(profileName, "trackedeyes")] = trackedEyes;
            }
        }

        /// <summary>Works the configuration status out again from the states.</summary>
        private void Revalidate()
        {
            _states[ConfigurationStatusPath] = Validate().ToString();
        }

        /// <summary>Replaces the state at the path and below it with the value, a bag spread over its children.</summary>
        private void Store(string statePath, object value)
        {
            foreach (var key in _states.Keys.Where(k => IsAtOrBelow(k, statePath)).ToList())
            {
                _states.Remove(key);
            }

            Spread(statePath, value);
        }

        private void Spread(string statePath, object value)
        {
            var bag = value as PropertyBag;
            if (bag != null)
            {
                foreach (var property in bag.Properties)
                {
                    Spread(statePath + "." + property.Name, property.Value);
                }
            }
            else if (value is bool)
            {
                _states[statePath] = (bool)value ? "true" : "false";
            }
            else if (value is byte[])
            {
                _states[statePath] = Convert.ToBase64String((byte[])value);
            }
            else if (value is IEnumerable && !(value is string))
            {
                var index = 0;
                foreach (var item in (IEnumerable)value)
                {
                    Spread(statePath + "." + index++, item);
                }
            }
            else if (value != null)
            {
                _states[statePath] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private List<string> Profiles()
        {
            var profiles = new List<string>();
            string profile;
            while (_states.TryGetValue(ProfilesPath + "." + profiles.Count, out profile))
            {
                profiles.Add(profile);
            }

            return profiles;
        }

        /// <summary>
        /// The engine's check of the setup: a tracker, a primary monitor mapped to it, and a current
        /// profile calibrated on that tracker.
        /// </summary>
        private EyeTrackingConfigurationStatus Validate()
        {
            string url;
            if (!_states.TryGetValue(TrackerUrlPath, out url) || string.IsNullOrEmpty(url))
            {
                return EyeTrackingConfigurationStatus.StartingUp;
            }

            if (!_states.ContainsKey("{" + url + "}.component.tracker.trackingSpaces.mappings.primary"))
            {
                return EyeTrackingConfigurationStatus.InvalidMonitorConfiguration;
            }

            string profileName;
            string calibratedUrl;
            if (!_states.TryGetValue(CurrentProfileNamePath, out profileName)
                || !_states.TryGetValue(ProfilePath(profileName, "calibration.url"), out calibratedUrl)
                || calibratedUrl != url)
            {
                return EyeTrackingConfigurationStatus.NotCalibrated;
            }

            return EyeTrackingConfigurationStatus.Stable;
        }

        private void ChangeConnectionState(ConnectionState state)
        {
            lock (_lock)
            {
                _connectionState = state;
            }

            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state));
        }

        /// <summary>One state a line, "path = value"; blank lines and lines starting with # are skipped.</summary>
        private static Dictionary<string, string> ReadStates(string file)
        {
            var states = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var separator = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#", StringComparison.Ordinal) || separator < 0)
                {
                    continue;
                }

                states[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            return states;
        }

        private static void WriteStates(string file, Dictionary<string, string> states)
        {
            var lines = states.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Key + " = " + s.Value);
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }
    }
}
