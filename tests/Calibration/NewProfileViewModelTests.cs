/*
 * Drives the new-profile view model over engine states built from the seed lines. It checks which
 * names it saves, and which refusal message it shows for the rest.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration
{
    using Tobii.EyeX.Configuration.Calibration.ViewModels;
    using Tobii.EyeX.Configuration.Common.Localization;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Xunit;

    public class NewProfileViewModelTests
    {
        /// <summary>
        /// Each row gives a name and the refusal expected for it, where null means accepted. Blank
        /// names of any width count as empty, and a name with surrounding spaces passes.
        /// </summary>
        [Theory]
        [InlineData("", "empty")]
        [InlineData("   ", "empty")]
        [InlineData("Alice", "duplicated")]
        [InlineData("Guest", "guest")]
        [InlineData(" Carol ", null)]
        public void Saving_takes_a_name_that_is_not_blank_not_an_existing_profile_and_not_the_guest_name(string name, string refusal)
        {
            // The states file is disposed at the end of each case, so cases share no engine state.
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                var config = new FlowConfigurationResolver(new InteractionStateProvider(engine.Context)).GetCalibrationConfiguration(CalibrationType.NewProfile);
                var viewModel = new NewProfileViewModel(new NewProfileViewOpenNotifier(engine.Context));
                viewModel.Init(config);
                var completed = false;
                viewModel.Completed += (sender, e) => completed = true;

                viewModel.Name = name;
                var saved = viewModel.TryApply();

                var expectedMessage = refusal == "empty" ? LanguageResources.NewProfile_MessageBody_ErrorEmptyUserProfile
                    : refusal == "duplicated" ? LanguageResources.NewProfile_MessageBody_ErrorDuplicatedUserProfile
                    : refusal == "guest" ? LanguageResources.NewProfile_MessageBody_ErrorGuestReservedName
                    : string.Empty;
                // Saving and raising Completed go together: both happen only for an accepted name.
                Assert.Equal(refusal == null, saved);
                Assert.Equal(refusal == null, completed);
                // A null error message counts as none, so an accepted name may leave ErrorMessage
                // either null or empty.
                Assert.Equal(expectedMessage, viewModel.ErrorMessage ?? string.Empty);
            }
        }
    }
}
