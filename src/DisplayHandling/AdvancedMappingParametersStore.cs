/*
 * Turns AdvancedMappingParameters into a flat XML document, one element per value, and back. Save
 * writes every value, null lengths and angles as zero. Load starts from the caller's current
 * parameters and overrides each value the file holds, so a partial file still loads. Numbers use
 * the round-trip format in invariant culture, so Load reads back what Save wrote.
 */
namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System;
    using System.Globalization;
    using System.Xml;
    using System.Xml.Linq;
    using Common;

    /// <summary>
    /// Saves advanced mapping parameters to an XML file and loads them back. Lengths are written in
    /// millimeters and angles in degrees, whatever units are selected for showing them.
    /// </summary>
    public class AdvancedMappingParametersStore
    {
        private const string RootName = "AdvancedMappingParameters";

        public void Save(AdvancedMappingParameters parameters, string fileName)
        {
            if (parameters == null)
            {
                // Checked up front because every property read below needs an instance.
                throw new ArgumentNullException("parameters");
            }

            // Load finds elements by name, so their order here does not matter. The two unit enums
            // are written as their names via ToString, e.g. "Inch".
            var root = new XElement(
                RootName,
                LengthElement("MonitorWidth", parameters.MonitorWidth),
                LengthElement("MonitorHeight", parameters.MonitorHeight),
                AngleElement("MonitorXAxisRotation", parameters.MonitorXAxisRotation),
                LengthElement("EyeTrackerToMonitorXOffset", parameters.EyeTrackerToMonitorXOffset),
                LengthElement("EyeTrackerToMonitorYOffset", parameters.EyeTrackerToMonitorYOffset),
                LengthElement("EyeTrackerToMonitorZOffset", parameters.EyeTrackerToMonitorZOffset),
                AngleElement("EyeTrackerXAxisRotation", parameters.EyeTrackerXAxisRotation),
                AngleElement("EyeTrackerYAxisRotation", parameters.EyeTrackerYAxisRotation),
                new XElement("SelectedLengthUnit", parameters.SelectedLengthUnit),
                new XElement("SelectedAngleUnit", parameters.SelectedAngleUnit));
            // Overwrites an existing file of that name.
            new XDocument(root).Save(fileName);
        }

        /// <summary>
        /// Reads the parameters of the file. A value the file does not hold keeps its value in
        /// <paramref name="current"/>, which itself is left unchanged.
        /// </summary>
        /// <exception cref="InvalidOperationException">The file is no mapping parameter file.</exception>
        public AdvancedMappingParameters Load(AdvancedMappingParameters current, string fileName)
        {
            XElement root;
            try
            {
                // Only XmlException is wrapped below; a missing or unreadable file surfaces as the
                // I/O exception it raises.
                root = XDocument.Load(fileName).Root;
            }
            catch (XmlException e)
            {
                throw new InvalidOperationException("The file " + fileName + " is not valid XML.", e);
            }

            // The root name must match exactly, including having no XML namespace.
            if (root == null || root.Name != RootName)
            {
                throw new InvalidOperationException("The file " + fileName + " holds no mapping parameters.");
            }

            // With no current parameters, the Empty set supplies every fallback.
            var source = current ?? AdvancedMappingParameters.Empty;
            // Example: a file holding only <MonitorWidth>600</MonitorWidth> gives a width of 600
            // mm and every other value from source.
            return new AdvancedMappingParameters
            {
                MonitorWidth = ReadLength(root, "MonitorWidth", source.MonitorWidth),
                MonitorHeight = ReadLength(root, "MonitorHeight", source.MonitorHeight),
                MonitorXAxisRotation = ReadAngle(root, "MonitorXAxisRotation", source.MonitorXAxisRotation),
                EyeTrackerToMonitorXOffset = ReadLength(root, "EyeTrackerToMonitorXOffset", source.EyeTrackerToMonitorXOffset),
                EyeTrackerToMonitorYOffset = ReadLength(root, "EyeTrackerToMonitorYOffset", source.EyeTrackerToMonitorYOffset),
                EyeTrackerToMonitorZOffset = ReadLength(root, "EyeTrackerToMonitorZOffset", source.EyeTrackerToMonitorZOffset),
                EyeTrackerXAxisRotation = ReadAngle(root, "EyeTrackerXAxisRotation", source.EyeTrackerXAxisRotation),
                EyeTrackerYAxisRotation = ReadAngle(root, "EyeTrackerYAxisRotation", source.EyeTrackerYAxisRotation),
                SelectedLengthUnit = ReadEnum(root, "SelectedLengthUnit", source.SelectedLengthUnit),
                SelectedAngleUnit = ReadEnum(root, "SelectedAngleUnit", source.SelectedAngleUnit)
            };
        }

        private static XElement LengthElement(string name, Length value)
        {
            // "R" writes enough digits for the same double to parse back, e.g. 0.1 stays "0.1".
            return new XElement(name, (value ?? Length.Zero).AsMillimeters.ToString("R", CultureInfo.InvariantCulture));
        }

        private static XElement AngleElement(string name, Angle value)
        {
            // Angles are written in degrees here, and ReadAngle turns them back into radians.
            return new XElement(name, (value ?? Angle.Zero).AsDegrees.ToString("R", CultureInfo.InvariantCulture));
        }

        private static Length ReadLength(XElement root, string name, Length current)
        {
            double millimeters;
            // A missing element keeps current; a present but malformed one throws instead of
            // falling back.
            return TryReadNumber(root, name, out millimeters) ? Length.FromMillimeters(millimeters) : current;
        }

        private static Angle ReadAngle(XElement root, string name, Angle current)
        {
            double degrees;
            return TryReadNumber(root, name, out degrees) ? Angle.FromDegrees(degrees) : current;
        }

        private static bool TryReadNumber(XElement root, string name, out double value)
        {
            value = 0;
            var element = root.Element(name);
            if (element == null)
            {
                return false;
            }

            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // spaces but no thousands separators, so "1,000" is refused; "NaN" and "Infinity" pass
            // in invariant culture.
            if (!double.TryParse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidOperationException(name + " is not a number: " + element.Value);
            }

            return true;
        }

        private static T ReadEnum<T>(XElement root, string name, T current) where T : struct
        {
            var element = root.Element(name);
            if (element == null)
            {
                return current;
            }

            T value;
            // This TryParse is case sensitive and also accepts numbers. IsDefined then rejects a
            // number with no named member, e.g. "7", and "inch" fails to parse; both throw.
            if (!Enum.TryParse(element.Value, out value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new InvalidOperationException(name + " is not known: " + element.Value);
            }

            return value;
        }
    }
}
