namespace Tobii.EyeX.Configuration.Tests.AdvancedMapping
{
    using System;
    using System.IO;
    using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Xunit;

    /// <summary>
    ///     The advanced mapping tool keeps its parameters in files the user picks: saved parameters
    ///     load back as they were, and a file that holds none is refused.
    /// </summary>
    public class AdvancedMappingToolViewModelTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void Saved_parameters_load_back_and_the_file_is_offered_next_time()
        {
            var saved = new AdvancedMappingParameters
            {
                MonitorWidth = Length.FromMillimeters(531.5),
                MonitorHeight = Length.FromMillimeters(299),
                MonitorXAxisRotation = Angle.FromDegrees(12),
                EyeTrackerToMonitorXOffset = Length.FromMillimeters(-3),
                EyeTrackerToMonitorYOffset = Length.FromMillimeters(20),
                EyeTrackerToMonitorZOffset = Length.FromMillimeters(-15),
                EyeTrackerXAxisRotation = Angle.FromDegrees(25),
                EyeTrackerYAxisRotation = Angle.FromDegrees(-2),
                SelectedLengthUnit = LengthUnit.Inch,
                SelectedAngleUnit = AngleUnit.Radians
            };
            var dialog = new TestFileDialog { Answer = _file };
            new AdvancedMappingToolViewModel(saved, string.Empty).SaveParametersToFile(dialog);

            var tool = new AdvancedMappingToolViewModel(null, string.Empty);
            tool.LoadParametersFromFile(dialog);

            Assert.Equal(saved, tool.Parameters);
            Assert.Equal(LengthUnit.Inch, tool.Parameters.SelectedLengthUnit);
            Assert.Equal(AngleUnit.Radians, tool.Parameters.SelectedAngleUnit);
            Assert.Equal(_file, tool.DefaultFilePath);

            tool.LoadParametersFromFile(dialog);
            Assert.Equal(_file, dialog.OfferedFile);
        }

        [Theory]
        [InlineData("not xml at all")]
        [InlineData("<Profile><Name>Alice</Name></Profile>")]
        [InlineData("<AdvancedMappingParameters><MonitorWidth>wide</MonitorWidth></AdvancedMappingParameters>")]
        public void A_file_without_mapping_parameters_is_refused_and_the_parameters_stay(string content)
        {
            File.WriteAllText(_file, content);
            var parameters = AdvancedMappingParameters.Empty;
            var tool = new AdvancedMappingToolViewModel(parameters, string.Empty);

            Assert.Throws<InvalidOperationException>(() => tool.LoadParametersFromFile(new TestFileDialog { Answer = _file }));
            Assert.Same(parameters, tool.Parameters);
        }

        [Fact]
        public void A_cancelled_dialog_changes_nothing()
        {
            var parameters = AdvancedMappingParameters.Empty;
            var tool = new AdvancedMappingToolViewModel(parameters, _file);

            tool.LoadParametersFromFile(new TestFileDialog { Answer = null });

            Assert.Same(parameters, tool.Parameters);
            Assert.Equal(_file, tool.DefaultFilePath);
        }

        private sealed class TestFileDialog : IFileDialog
        {
            public string Answer { get; set; }

            public string OfferedFile { get; private set; }

            public string Open(string defaultExtension, string filter, string defaultFile)
            {
                OfferedFile = defaultFile;
                return Answer;
            }
        }
    }
}
