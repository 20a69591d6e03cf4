/*
 * Checks that the navigator starts on the first step it was given, and that a jump by type lands
 * on the earliest matching step and announces CurrentStep.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration
{
    using System.Collections.Generic;

    using Tobii.EyeX.Configuration.Calibration;
    using Tobii.EyeX.Configuration.Calibration.ViewModels;
    using Xunit;

    public class FlowNavigatorTests
    {
        [Fact]
        public void The_flow_starts_at_its_first_step_and_goes_to_the_first_step_of_the_asked_type_announcing_it()
        {
            var improved = new CalibrationProcessImprovedResultViewModel();
            var failed = new CalibrationProcessFailedResultViewModel();
            // A second failed-result step follows the first, so landing on the earlier instance
            // shows that the first match by type wins.
            var navigator = new FlowNavigator(new IStep[] { improved, failed, new CalibrationProcessFailedResultViewModel() });
            var changed = new List<string>();
            navigator.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);

            navigator.Start();
            Assert.Same(improved, navigator.CurrentStep);

            // Cleared so that only the notifications raised by the jump are checked.
            changed.Clear();
            navigator.GoToStep<CalibrationProcessFailedResultViewModel>();

            Assert.Same(failed, navigator.CurrentStep);
            Assert.Contains(nameof(FlowNavigator.CurrentStep), changed);
        }
    }
}
