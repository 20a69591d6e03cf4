/*
 * Gives each test its own engine states file. The constructor writes the given lines to a fresh
 * temporary file and connects a Host to it. Tests then read or change states through Context, and
 * Text rereads the file to show what was written. Dispose disposes the host and deletes the file.
 */
namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Tobii.Interaction;
    using Tobii.Interaction.Model;

    /// <summary>
    /// A temporary engine states file and an engine host connected to it.
    /// </summary>
    internal sealed class EngineStatesFile : IDisposable
    {
        /// <summary>
        /// Tests build their EyeTrackerUrl from this string, so it matches the URL in the seed and
        /// the braced keys built from it.
        /// </summary>
        public const string TrackerUrl = "tet-tcp://IS4-0001.local.";

        /// <summary>A tracker on a 1920 x 1080 screen, profile "Alice" current, calibrated.</summary>
        public static readonly string[] Seed =
        {
            "eyeTracking.info.url = " + TrackerUrl,
            "eyeTracking.info.generation = IS4",
            "eyeTracking.info.integrationtype = Peripheral",
            "eyeTracking.configurationStatus = Stable",
            "eyeTracking.screenBounds.X = 0",
            "eyeTracking.screenBounds.Y = 0",
            "eyeTracking.screenBounds.Width = 1920",
            "eyeTracking.screenBounds.Height = 1080",
            "eyeTracking.displaySize.Width = 531",
            "eyeTracking.displaySize.Height = 299",
            "eyeTracking.profiles.0 = Alice",
            "eyeTracking.profiles.1 = Bob",
            "eyeTracking.currentprofile.name = Alice",
            "eyeTracking.currentprofile.trackedeyes = LeftOnly",
            "{" + TrackerUrl + "}.component.tracker.trackingSpaces.mappings.primary = MONITOR\\DEL40B7\\1"
        };

        public EngineStatesFile(IEnumerable<string> lines)
        {
            // GetTempFileName creates an empty file with a unique name. Writing the lines replaces
            // its content before the host is made.
            Path = System.IO.Path.GetTempFileName();
            File.WriteAllLines(Path, lines);
            Host = new Host(Path);
            // Every instance starts connected; a test that needs the disconnected case calls
            // DisableConnection itself.
            Host.EnableConnection();
        }

        /// <summary>The seed less the states whose path starts with one of the prefixes.</summary>
        public static EngineStatesFile SeededWithout(params string[] prefixes)
        {
            // The match is an ordinal, case-sensitive prefix test on the whole line. So
            // "eyeTracking.currentprofile" removes both the name and trackedeyes lines, and
            // "eyeTracking.screenBounds" removes all four bounds lines. The braced mapping line
            // cannot be removed by an "eyeTracking." prefix.
            return new EngineStatesFile(Seed.Where(l => !prefixes.Any(p => l.StartsWith(p, StringComparison.Ordinal))));
        }

        public string Path { get; }

        public Host Host { get; }

        public IContext Context => Host.Context;

        /// <summary>
        /// Reread on every access, so it includes the engine's writes since the last read.
        /// </summary>
        public string Text => File.ReadAllText(Path);

        public void Dispose()
        {
            Host.Dispose();
            File.Delete(Path);
        }
    }
}
