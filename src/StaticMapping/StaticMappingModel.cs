/*
 * Runs a static mapping for a built-in eye tracker and reports the outcome through the Completed
 * event. StartMapping reads the default tracker URL and its integration type, then chooses a
 * monitor. A removable tablet uses the monitor recorded as containing the tracker; other types use
 * the first non-removable monitor found. StoreStaticMapping then connects to the tracker, reads
 * its display area, records the monitor id and saves the mapping. Success is raised only after the
 * save, and handled failures raise FatalError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.EyeX.Configuration.StandardMapping;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StaticMapping
{
    public class StaticMappingModel : DisposableBase, IMappingModel
    {
        private readonly IVirtualScreen _virtualScreen;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly ITetConfigNativeMethods _nativeMethods;

        /// <summary>
        /// The machine's services are copied at construction, so later changes to the machine's
        /// properties do not reach this model.
        /// </summary>
        public StaticMappingModel(IMachine machine, IConfigurationProvider configurationProvider)
        {
            _virtualScreen = machine.VirtualScreen;
            _nativeMethods = machine.TetConfigNativeMethods;
            _configurationProvider = configurationProvider;
            _connectedEyeTrackerFactory = machine.ConnectedEyeTrackerFactory;
        }

        public void StartMapping()
        {
            try
            {
                var eyeTrackerUrl = _configurationProvider.GetDefaultEyeTrackerUrl();
                EyeTrackerIntegrationType eyetrackerMounting = _configurationProvider.GetEyeTrackerMounting(eyeTrackerUrl);
                this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Start static mapping for eye tracker {0} integration type {1}", eyeTrackerUrl, eyetrackerMounting));
                // Only built-in integration types can be mapped statically; any other type ends at
                // once with FatalError.
                if (!eyetrackerMounting.IsBuiltIn())
                {
                    this.LogError("Can not perform static mapping for eye tracker integration type " + eyetrackerMounting);
                    RaiseCompleted(MappingResult.FatalError);
                    return;
                }
                PhysicalMonitorInstanceId monitorInstanceId;
                // A removable tablet relies on the monitor the configuration records for this
                // tracker, and every other built-in type searches for a non-removable monitor.
                if (eyetrackerMounting == EyeTrackerIntegrationType.TabletRemovable)
                {
                    monitorInstanceId = _configurationProvider.GetMonitorThatContainsTracker(eyeTrackerUrl);
                }
                else
                {
                    monitorInstanceId = GetLaptopMonitorForBuiltInTracker();
                }

                if (monitorInstanceId == null)
                {
                    this.LogError("Can not find any monitor that is not removable");
                    RaiseCompleted(MappingResult.FatalError);
                    return;
                }
                // StoreStaticMapping raises Completed with its outcome.
                StoreStaticMapping(eyeTrackerUrl, monitorInstanceId);
            }
            catch (ConfigurationException ex)
            {
                this.LogError("Failed to store static mapping. ", ex);
                RaiseCompleted(MappingResult.FatalError);
            }
        }

        /// <summary>
        /// Walks display devices in order and returns the first non-removable monitor of the first
        /// device that has one, warning when that device has several. It returns null when there is
        /// none. For example, device 1 with only removable monitors and device 2 with non-removable
        /// M1 and M2 gives M1 and a warning.
        /// </summary>
        private PhysicalMonitorInstanceId GetLaptopMonitorForBuiltInTracker()
        {
            PhysicalMonitorInstanceId monitorInstanceId = null;
            foreach (IDisplayDevice displayDevice in _virtualScreen.AllSystemDisplayDevices)
            {
                // This query is lazy, so Any, Count and First each call MonitorIsRemovable again
                // for the monitors they visit.
                IEnumerable<IScreen> nonRemovableMonitors = displayDevice.DisplayMonitors.Where(s => !_configurationProvider.MonitorIsRemovable(s.MonitorInstanceId));
                if (nonRemovableMonitors.Any())
                {
                    if (nonRemovableMonitors.Count() > 1)
                    {
                        this.LogWarning("More than one laptop monitor found");
                    }
                    monitorInstanceId = nonRemovableMonitors.First().MonitorInstanceId;
                    break;
                }
            }
            return monitorInstanceId;
        }

        /// <summary>
        /// Only raises Aborted; this class holds no running work or state to cancel.
        /// </summary>
        public void StopMapping()
        {
            RaiseCompleted(MappingResult.Aborted);
        }

        private void StoreStaticMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId)
        {
            try
            {
                // The connection is disposed when the block ends, including on the early
                // FatalError returns inside it.
                using (IConnectedEyeTracker connectedEyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(eyeTrackerUrl))
                {
                    if (connectedEyeTracker == null)
                    {
                        this.LogError("Failed to create tracker!");
                        RaiseCompleted(MappingResult.FatalError);
                        return;
                    }
                    // GetStaticMapping returns null when the display bounds cannot be read.
                    StaticMonitorMapping monitorMapping = StandardMappingHelper.GetStaticMapping(_nativeMethods,
                        monitorInstanceId, eyeTrackerUrl, connectedEyeTracker.GetDisplayArea());
                    if (monitorMapping == null)
                    {
                        this.LogError("Failed to read the display bounds!");
                        RaiseCompleted(MappingResult.FatalError);
                        return;
                    }
                    // The monitor id is recorded before the mapping is saved. If Save then throws,
                    // the recorded id is not undone.
                    _configurationProvider.SetPhysicalMonitorInstanceId(eyeTrackerUrl, monitorInstanceId);
                    monitorMapping.Save(_nativeMethods);
                }

                // Raised after the using block, so the tracker connection is already disposed when
                // subscribers run.
                RaiseCompleted(MappingResult.Success);
            }
            catch (ConfigurationException ex)
            {
                this.LogError("Failed to store static mapping. ", ex);
                RaiseCompleted(MappingResult.FatalError);
            }
            catch (TobiiApiException ex)
            {
                this.LogError("Failed to store static mapping. ", ex);
                RaiseCompleted(MappingResult.FatalError);
            }
        }

        /// <summary>
        /// Raised synchronously on the thread that called StartMapping or StopMapping.
        /// </summary>
        public event EventHandler<GenericEventArgs<MappingResult>> Completed;

        private void RaiseCompleted(MappingResult result)
        {
            Completed?.Invoke(this, new GenericEventArgs<MappingResult>(result));
        }

        /// <summary>
        /// Holds nothing to release here; the services taken from the machine are not disposed by
        /// this model.
        /// </summary>
        protected override void Dispose(bool isDisposingManagedResources) { }
    }
}
