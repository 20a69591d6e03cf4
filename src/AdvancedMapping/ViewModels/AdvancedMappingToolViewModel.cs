/*
 * Holds the advanced-mapping parameters while the user edits them, saves them to or loads them
 * from XML files picked through a file dialog, and turns them into a DisplayArea on request. Close
 * raises Done, and a listener then reads Parameters, DisplayArea and DefaultFilePath.
 * CalculateDisplayArea must therefore run before Close for DisplayArea to be set.
 */
using System;
using System.IO;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    using Tobii.StreamEngine.Net;

    public sealed class AdvancedMappingToolViewModel : PropertyChangedBase
    {
        private const string XmlExtension = ".xml";
        private const string DefaultFileName = "MappingParameters.xml";
        private const string FileFilter = "XML Files (*.xml)|*.xml|All Files (*.*)|*.*";  

        public AdvancedMappingToolViewModel(AdvancedMappingParameters parameters, string defaultFilePath)
        {
            DefaultFilePath = defaultFilePath;
            Parameters = parameters;
            // A null argument becomes AdvancedMappingParameters.Empty, so Parameters is not null
            // after construction.
            if (Parameters == null)
            {
                Parameters = AdvancedMappingParameters.Empty;
            }
        }

        public event EventHandler Done;

        public AdvancedMappingParameters Parameters { get; set; }

        public DisplayArea DisplayArea { get; private set; }

        public string AdvancedMappingMainControlImage { get; set; } 

        public string DefaultFilePath { get; private set; } 

        public void Close()
        {
            RaiseDone();
        }

        public void SaveParametersToFile(IFileDialog fileDialog)
        {
            // The last chosen file is offered first. Otherwise the dialog offers
            // MappingParameters.xml in the parent of the Personal folder.
            var defaultFile = !string.IsNullOrEmpty(DefaultFilePath) ? DefaultFilePath : GetDefaultFilePath();
            var filename = fileDialog.Open(XmlExtension, FileFilter, defaultFile);
            // An empty name means no file was chosen, so nothing is written and DefaultFilePath
            // keeps its value.
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            DefaultFilePath = filename;
            var store = new AdvancedMappingParametersStore();
            store.Save(Parameters, filename);
        }

        public void LoadParametersFromFile(IFileDialog fileDialog)
        {
            var defaultFile = !string.IsNullOrEmpty(DefaultFilePath) ? DefaultFilePath : GetDefaultFilePath();
            var filename = fileDialog.Open(XmlExtension, FileFilter, defaultFile);
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            // DefaultFilePath is updated before the load, so it points at the chosen file even if
            // Load throws.
            DefaultFilePath = filename;
            var store = new AdvancedMappingParametersStore();
            Parameters = store.Load(Parameters, filename);
        }

        public void CalculateDisplayArea()
        {
            //Calculate a DisplayArea based on parameters
            var eyeTrackerParameters = new EyeTrackerParameters
            {
                Pivot = new System.Windows.Media.Media3D.Vector3D{ X = 0, Y = 13.94, Z = 9.1 },
                StandHeight = Length.FromMillimeters(0),
                StandLength = Length.FromMillimeters(0),
            };
            
            // The eye tracker geometry is fixed here: a constant pivot vector and a stand of zero
            // height and zero length.
            DisplayArea = DisplayAreaFromAdvancedMappingParametersCalculator.CalculateDisplayArea(Parameters, eyeTrackerParameters);
        }

        private static string GetDefaultFilePath()
        {
            // GetDirectoryName strips the last segment. For example, C:\Users\Name\Documents
            // becomes C:\Users\Name, which gives C:\Users\Name\MappingParameters.xml.
            var baseDirectory = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

            if (baseDirectory != null)
                return Path.Combine(baseDirectory, DefaultFileName);

            // Reached when the folder path has no parent, such as a drive root. The dialog then
            // gets an empty default.
            return string.Empty;
        }

        private void RaiseDone()
        {
            var handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
