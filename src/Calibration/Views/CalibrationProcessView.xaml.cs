/*
 * Plays the intro animations of the calibration screen and activates the view model. Each time the
 * view becomes visible, it restores the intro page, activates the view model and plays an intro.
 * The full intro shows instructions 1 and 2; the shorter recalibration intro shows instruction 2
 * only. When the view is hidden, the view model is deactivated. The intros run their text
 * storyboards in sequence through SerialAnimator. When an intro ends, it activates the view model
 * again, unless the _visibilityChanges counter shows that the visibility changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Tobii.EyeX.Configuration.Calibration.ViewModels;
using Tobii.EyeX.Configuration.ConfigurationFlows;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public partial class CalibrationProcessView : UserControl
    {
        /// <summary>
        /// Counts visibility changes, so an intro that ends after the view was hidden or shown
        /// again starts nothing.
        /// </summary>
        private int _visibilityChanges;

        public CalibrationProcessView()
        {
            InitializeComponent();
        }

        private void CalibrationStimuliControlOnStimuliActivated(object sender, EventArgs e)
        {
            // The view model raises StimuliActivated itself when it activates a point: there is
            // nothing to tell it here.
        }

        private void CalibrationProcessView_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This cast throws if DataContext is not a CalibrationProcessViewModel, whereas the
            // intros' as-casts just return.
            var viewModel = (CalibrationProcessViewModel) DataContext;
            _visibilityChanges++;
            if ((bool)e.NewValue)
            {
                ResetContentVisibility();
                viewModel.Activate();
                // The full intro plays for any calibration that is not a recalibration, or
                // whenever the welcome message is wanted. Only a recalibration without the welcome
                // message gets the short intro.
                if (viewModel.ShowWelcomeMessage || viewModel.CalibrationType != CalibrationType.Recalibration)
                {
                    ShowCalibrationIntro();
                }
                else
                {
                    ShowRecalibrateIntro();
                }
            }
            else
            {
                viewModel.Deactivate();
            }
        }

        private void ResetContentVisibility()
        {
            // Each child must be a FrameworkElement, or the loop's cast throws. Only the child
            // named IntroPage is shown, fully opaque; the rest are collapsed at opacity 0.
            foreach (FrameworkElement child in ContentContainer.Children)
            {
                if (child.Name == "IntroPage")
                {
                    child.Visibility = Visibility.Visible;
                    child.Opacity = 1.0;
                }
                else
                {
                    child.Visibility = Visibility.Collapsed;
                    child.Opacity = 0.0;
                }
            }
        }

        private async void ShowCalibrationIntro()
        {
            var viewModel = DataContext as CalibrationProcessViewModel;
            if (viewModel == null)
            {
                return;
            }
            // Snapshot of the counter, compared after the await to tell whether the view was
            // hidden or shown again meanwhile.
            var visibilityChanges = _visibilityChanges;

            // Opacities start at 0, so nothing is seen before its storyboard begins.
            InstructionsText1.Opacity = 0;
            InstructionsText2.Opacity = 0;
            PreviewEllipse.Opacity = 0;
            var showInstructionTextTime = TimeSpan.FromSeconds(2);
            var textFadeDuration = TimeSpan.FromSeconds(0.5);
            var txt1Animations = new List<Storyboard>(){
                AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText1, OpacityProperty, 0, 1, textFadeDuration, false, TimeSpan.FromSeconds(0.2)),
                AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText1, OpacityProperty, 1, 0, textFadeDuration, false, showInstructionTextTime),
            };
            var txt2Animations = new List<Storyboard>
            {
                  AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText2, OpacityProperty, 0, 1, textFadeDuration, false),
                  AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText2, OpacityProperty, 1, 0, textFadeDuration, false, showInstructionTextTime),
            };
            // The ellipse runs apart from the text sequence, and its last argument is 0.5 + 2 +
            // 0.5 + 0.2 = 3.2 s.
            var previewEllipseAnimation = AnimationHelpers
                .CreateDoubleAnimationStoryboard(
                    PreviewEllipse,
                    OpacityProperty,
                    0,
                    1,
                    TimeSpan.FromSeconds(1),
                    false,
                    textFadeDuration + showInstructionTextTime + textFadeDuration + TimeSpan.FromSeconds(.2));
            previewEllipseAnimation.Begin();

            var animators = new List<Storyboard>();
            animators.AddRange(txt1Animations);
            animators.Add(txt2Animations[0]);
            animators.Add(txt2Animations[1]);
            // Runs four text storyboards one after another: text 1 fades in and out, then text 2
            // fades in and out.
            var signInAnimator = new SerialAnimator(animators);
            await signInAnimator.StartAsync();

            if (visibilityChanges != _visibilityChanges)
            {
                return;
            }

            // A second Activate call, after the one made when the view became visible.
            viewModel.Activate();
        }

        private async void ShowRecalibrateIntro()
        {
            var viewModel = DataContext as CalibrationProcessViewModel;
            if (viewModel == null)
            {
                return;
            }
            var visibilityChanges = _visibilityChanges;

            // The stimulus control is reset only on the recalibration path.
            StimuliControl.Reset();
            InstructionsText1.Opacity = 0;
            InstructionsText2.Opacity = 0;
            PreviewEllipse.Opacity = 0;
            // A shorter hold than the full intro: 1 s instead of 2 s, and text 1 is left hidden.
            var showInstructionTextTime = TimeSpan.FromSeconds(1);
            var textFadeDuration = TimeSpan.FromSeconds(.5);
            var txt2Animations = new List<Storyboard>
            {
                  AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText2, OpacityProperty, 0, 1, textFadeDuration, false),
                  AnimationHelpers.CreateDoubleAnimationStoryboard(InstructionsText2, OpacityProperty, 1, 0, textFadeDuration, false, showInstructionTextTime),
            };
            // Built without the extra time argument that the full intro passes.
            var previewEllipseAnimation = AnimationHelpers
                .CreateDoubleAnimationStoryboard(
                    PreviewEllipse,
                    OpacityProperty,
                    0,
                    1,
                    TimeSpan.FromSeconds(1),
                    false);
            previewEllipseAnimation.Begin();

            var animators = new List<Storyboard>();
            animators.Add(txt2Animations[0]);
            animators.Add(txt2Animations[1]);
            var signInAnimator = new SerialAnimator(animators);
            await signInAnimator.StartAsync();

            // Skips activation if the view was hidden or shown again during the intro.
            if (visibilityChanges != _visibilityChanges)
            {
                return;
            }

            viewModel.Activate();
        }
    }
}
