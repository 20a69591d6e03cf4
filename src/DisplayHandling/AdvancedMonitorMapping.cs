/*
 * Represents a monitor mapping in advanced mode, where placement comes from an
 * AdvancedMappingParameters object plus the monitor's orientation. The constructor marks the mode
 * as Advanced and keeps the parameters by reference. Save hands everything to the native
 * configuration call, and Clone builds a copy with its own parameters object. Equality and hashing
 * cover the shared mapping fields, the orientation and the parameters' measurements.
 */
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.EyeX.Configuration.Common;
using Tobii.StreamEngine.Net;
using System;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    public class AdvancedMonitorMapping : EyeTrackerToMonitorMapping
    {
        private readonly AdvancedMappingParameters _parameters;
        private readonly MonitorOrientation _orientation;

        public AdvancedMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, DisplayArea displayArea, AdvancedMappingParameters parameters, MonitorOrientation orientation) : base(eyeTrackerUrl, monitorInstanceId, displayArea)
        {
            // Set here so that Equals and GetHashCode, which both read MappingMode, see Advanced.
            MappingMode = MappingMode.Advanced;

            // The parameters object is stored, not copied. Later edits made through its setters
            // show up in this mapping and in what Save writes.
            _parameters = parameters;
            _orientation = orientation;
        }

        public AdvancedMappingParameters Parameters
        {
            get { return _parameters; }
        }

        public MonitorOrientation Orientation
        {
            get { return _orientation; }
        }

        public override void Save(ITetConfigNativeMethods nativeMethods)
        {
            nativeMethods.SetAdvancedMapping(EyeTrackerUrl, MonitorInstanceId, _orientation, _parameters, DisplayArea);
        }

        public override EyeTrackerToMonitorMapping Clone()
        {
            // Copies all ten parameter values, units included, into a new parameters object, so
            // editing the clone's Parameters leaves this mapping's object untouched.
            var parametersClone = new AdvancedMappingParameters
            {
                EyeTrackerToMonitorXOffset = Parameters.EyeTrackerToMonitorXOffset,
                EyeTrackerToMonitorYOffset = Parameters.EyeTrackerToMonitorYOffset,
                EyeTrackerToMonitorZOffset = Parameters.EyeTrackerToMonitorZOffset,
                EyeTrackerXAxisRotation = Parameters.EyeTrackerXAxisRotation,
                EyeTrackerYAxisRotation = Parameters.EyeTrackerYAxisRotation,
                MonitorHeight = Parameters.MonitorHeight,
                MonitorWidth = Parameters.MonitorWidth,
                MonitorXAxisRotation = Parameters.MonitorXAxisRotation,
                SelectedAngleUnit = Parameters.SelectedAngleUnit,
                SelectedLengthUnit = Parameters.SelectedLengthUnit
            };

            return new AdvancedMonitorMapping(EyeTrackerUrl, MonitorInstanceId, DisplayArea, parametersClone, Orientation);
        }

        public override int GetHashCode()
        {
            return EyeTrackerToMonitorMapping.ComputeHash(
                DisplayArea,
                EyeTrackerUrl,
                MappingMode,
                MonitorInstanceId,
                Orientation,
                Parameters
                );
        }

        public override bool Equals(object obj)
        {
            var other = obj as AdvancedMonitorMapping;
            if (other == null)
            {
                return false;
            }

            if (other == this)
            {
                return true;
            }

            if (other.DisplayArea != this.DisplayArea) { return false; }
            if (other.EyeTrackerUrl != this.EyeTrackerUrl) { return false; }
            if (other.MappingMode != this.MappingMode) { return false; }
            // Monitor ids are compared by their InstanceId value alone.
            if (other.MonitorInstanceId.InstanceId != this.MonitorInstanceId.InstanceId) { return false; }
            if (other.Orientation != this.Orientation) { return false; }
            // The parameters are compared by value, as GetHashCode hashes them.
            if (!Equals(other.Parameters, this.Parameters)) { return false; }

            return true;
        }
    }
}
