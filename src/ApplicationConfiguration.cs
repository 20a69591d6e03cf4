namespace Tobii.EyeX.Configuration
{
    using System;
    using System.Globalization;
    using Common.EyeTrackerConnection;
    using ConfigurationFlows;

    /// <summary>
    /// What the command line asks for: the flow to run, the eye tracker it must run on and the
    /// hardware test's numbers.
    /// Form: <c>FLOWTYPE [--eyetracker URL] [--samples N] [--sampletime SECONDS] [--timeout SECONDS]</c>.
    /// </summary>
    public class ApplicationConfiguration
    {
        private ApplicationConfiguration(FlowType flowType)
        {
            FlowType = flowType;
        }

        /// <summary>The flow to run.</summary>
        public FlowType FlowType { get; }

        /// <summary>The eye tracker the flow must run on; null accepts the one the engine has.</summary>
        public EyeTrackerUrl EyeTrackerUrl { get; private set; }

        /// <summary>Gaze samples the hardware test requires; 0 keeps the flow's default.</summary>
        public int HardwareTestRequiredSamples { get; private set; }

        /// <summary>Seconds within which the samples must come; 0 keeps the flow's default.</summary>
        public int HardwareTestSampleTimeSeconds { get; private set; }

        /// <summary>Seconds after which the hardware test fails; 0 keeps the flow's default.</summary>
        public int HardwareTestTimeoutSeconds { get; private set; }

        /// <summary>
        /// Parses the command line.
        /// </summary>
        /// <exception cref="ArgumentException">The arguments do not have the form above.</exception>
        public static ApplicationConfiguration CreateFromArgs(string[] args)
        {
            if (args == null || args.Length == 0 || args[0].Length == 0)
            {
                throw new ArgumentException("The flow type is missing.");
            }

            FlowType flowType;
            // One name only: Enum.TryParse would join "Calibrate,SetupDisplay" into another flow type.
            if (!char.IsLetter(args[0], 0) || args[0].Contains(",") || !Enum.TryParse(args[0], true, out flowType) || !Enum.IsDefined(typeof(FlowType), flowType))
            {
                throw new ArgumentException("Unknown flow type: " + args[0]);
            }

            var configuration = new ApplicationConfiguration(flowType);
            for (var i = 1; i < args.Length; i += 2)
            {
                if (i + 1 == args.Length)
                {
                    throw new ArgumentException("The option " + args[i] + " has no value.");
                }

                var value = args[i + 1];
                try
                {
                    switch (args[i].ToLowerInvariant())
                    {
                        case "--eyetracker":
                            if (value.Length == 0)
                            {
                                throw new ArgumentException("The option " + args[i] + " has an empty address.");
                            }

                            configuration.EyeTrackerUrl = new EyeTrackerUrl(value);
                            break;
                        case "--samples":
                            configuration.HardwareTestRequiredSamples = ParseCount(value);
                            break;
                        case "--sampletime":
                            configuration.HardwareTestSampleTimeSeconds = ParseCount(value);
                            break;
                        case "--timeout":
                            configuration.HardwareTestTimeoutSeconds = ParseCount(value);
                            break;
                        default:
                            throw new ArgumentException("Unknown option: " + args[i]);
                    }
                }
                catch (FormatException exception)
                {
                    throw new ArgumentException("The option " + args[i] + " has an invalid value: " + value, exception);
                }
                catch (OverflowException exception)
                {
                    throw new ArgumentException("The option " + args[i] + " has an invalid value: " + value, exception);
                }
            }

            return configuration;
        }

        private static int ParseCount(string value)
        {
            return int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
