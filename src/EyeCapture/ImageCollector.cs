/*
 * Captures eye images from an eye tracker and writes each one to its own file in a folder under
 * the temporary path. TakeImage opens the connection on first use and subscribes to image events.
 * The event handler saves the bytes and records the folder path in the engine state once, and
 * Dispose unsubscribes and closes the connection.
 */
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Settings;
using System;
using System.IO;

namespace Tobii.EyeX.Configuration.EyeCapture
{
    public sealed class ImageCollector : IDisposable
    {
        private IConnectedEyeTracker _eyeTracker;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly Uri _uri;
        private readonly string _outputPath;

        private bool _outputPathStored = false;

        private readonly IEngineStateStore _engineStateStore;

        public ImageCollector(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, Uri uri, IEngineStateStore engineStateStore)
        {
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _uri = uri;
            _engineStateStore = engineStateStore;

            _outputPath = Path.Combine(Path.GetTempPath(), "TobiiEyeDataImages");
            // CreateDirectory does nothing if the folder already exists, so constructing several
            // collectors does not fail.
            Directory.CreateDirectory(_outputPath);
        }

        private void eyeTracker_ImageDumped(object sender, byte[] data)
        {
            // The path is stored only once, and only while the store reports a connection; images
            // that arrive while it is not connected leave the flag unset, so a later image tries
            // again.
            if (_engineStateStore.Connected && !_outputPathStored)
            {
                this.LogInfo("ImageCollector stored output path to engine state");
                _engineStateStore.EyeCaptureOutputPath = _outputPath;
                _outputPathStored = true;
            }
            // A random file name for each image keeps earlier images from being overwritten.
            File.WriteAllBytes(Path.Combine(_outputPath, Path.GetRandomFileName()), data);
        }

        public void TakeImage()
        {
            if (_eyeTracker == null)
            {
                // If creating the connection fails, the error is logged and _eyeTracker stays
                // null, so the next call tries to connect again instead of throwing.
                try
                {
                    _eyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(_uri);
                    _eyeTracker.ImageDumped += eyeTracker_ImageDumped;
                }
                catch (Exception ex)
                {
                    this.LogInfo("Image Collector could not create connection to eye tracker");
                    this.LogInfo(String.Format("Exception was: {0}", ex.Message));
                    return;
                }
            }
            _eyeTracker.DumpImage(10);
        }

        public void Dispose()
        {
            if (_eyeTracker != null)
            {
                _eyeTracker.ImageDumped -= eyeTracker_ImageDumped;
                _eyeTracker.Dispose();
                // Clearing the field makes a second Dispose do nothing and lets a later TakeImage
                // reconnect.
                _eyeTracker = null;
            }
        }
    }
}
