/*
 * Runs the animated calibration screen: when the view becomes visible it activates its
 * CalibrationProcessViewModel and subscribes to the view model's events, and when it is hidden it
 * deactivates the view model and unsubscribes. Most handlers play a storyboard and then complete
 * the TaskCompletionSource carried in the event args, so the view model can wait for the visuals
 * to finish. CalibrationPointsSet builds one CalibrationTarget of particle ellipses per point and
 * stores them in _calibrationTargets, and the later focus and calibrated events find a target by
 * its index in that list. Targets fly out from _spawnPosition, the center of RenderArea, which is
 * captured on Loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Calibration.Controls;
using Tobii.EyeX.Configuration.Calibration.ViewModels;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.Presentation.Controls;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.Extensions;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public partial class NewCalibrationProcessView : UserControl
    {
        /// <summary>
        /// Particles per target; GenerateParticles makes exactly this many for each point.
        /// </summary>
        private const int NumberOfParticles = 20;
        private static readonly Random Rand = new Random();
        private CalibrationProcessViewModel _viewModel;
        /// <summary>
        /// Kept in the order of the points from CalibrationPointsSet, so the int carried by the
        /// focus and calibrated events indexes straight into it; RemoveAllEllipses empties it.
        /// </summary>
        private readonly List<CalibrationTarget> _calibrationTargets;
        /// <summary>
        /// Stays (0,0) until Loaded fires; every new target is placed here before its transition
        /// animation.
        /// </summary>
        private Vector2 _spawnPosition;
        /// <summary>
        /// Loaded on the first RunIntroAnimations call; the bad-calibration reset changes its last
        /// child's BeginTime, and RunIntroAnimations times the center point from that same value.
        /// </summary>
        private Storyboard _instructionTextStoryboard;

        public NewCalibrationProcessView()
        {
            // Runs before InitializeComponent, so whatever styles it resolves are in place when
            // the XAML loads.
            ResourceDictionaryResolver.ResolveStyles();
            InitializeComponent();
            _calibrationTargets = new List<CalibrationTarget>();

            // Taken on Loaded because ActualWidth and ActualHeight are still zero before layout;
            // for example, a 1920x1080 area gives (960, 540).
            this.Loaded += (sender, e) => _spawnPosition = new Vector2(RenderArea.ActualWidth / 2, RenderArea.ActualHeight / 2);
        }

        private static double GetRandomNumber(double minimum, double maximum)
        {
            // Scales NextDouble's [0, 1) onto [minimum, maximum); for example, 0.5 with 40 and 70
            // gives 55.
            return Rand.NextDouble() * (maximum - minimum) + minimum;
        }

        private static Vector2 RandomPointInUnitCircle()
        {
            var theta = 2.0 * Math.PI * Rand.NextDouble();
            // Taking the square root of the radius spreads points evenly over the disc's area; a
            // plain uniform radius would crowd them toward the center. A draw of 0.25 gives r =
            // 0.5.
            var r = Math.Sqrt(Rand.NextDouble());
            return new Vector2
            {
                X = r * Math.Cos(theta),
                Y = r * Math.Sin(theta)
            };
        }

        /// <summary>
        /// The view model is activated before the handlers are attached and deactivated before they
        /// are detached, so a hidden view stops reacting to calibration events.
        /// </summary>
        private void OnVisisbleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _viewModel = (CalibrationProcessViewModel)DataContext;

            if (Window.GetWindow(this) == null)
            {
                return; // design-time
            }

            // NewValue is the new IsVisible value.
            if ((bool)e.NewValue)
            {
                _viewModel.Activate();
                _viewModel.ConnectionCompleted += OnViewModelConnectionCompleted;
                _viewModel.CalibrationPointsSet += OnViewModelCalibrationPointsSet;
                _viewModel.CalibrationPointGainedFocus += OnViewModelCalibrationGainedFocus;
                _viewModel.CalibrationPointLostFocus += OnViewModelCalibrationPointLostFocus;
                _viewModel.CalibrationPointCalibrated += OnViewModelCalibrationPointCalibrated;
                _viewModel.ComputingCalibration += OnViewModelComputingCalibration;
                _viewModel.ComputingCalibrationCompleted += OnViewModelComputingCalibrationCompleted;
                _viewModel.AllCalibrationPointsFinished += OnViewModelAllCalibrationPointsFinished;
                _viewModel.FirstPointCalibrationCompleted += OnViewModelFirstPointCalibrationCompleted;
                _viewModel.ResetCalibration += OnViewModelResetCalibration;
                _viewModel.ShowCalibrationCompleted += OnViewModelShowCalibrationCompleted;

                SetupCalibrationView();
            }
            else
            {
                _viewModel.Deactivate();
                _viewModel.ConnectionCompleted -= OnViewModelConnectionCompleted;
                _viewModel.CalibrationPointsSet -= OnViewModelCalibrationPointsSet;
                _viewModel.CalibrationPointGainedFocus -= OnViewModelCalibrationGainedFocus;
                _viewModel.CalibrationPointLostFocus -= OnViewModelCalibrationPointLostFocus;
                _viewModel.CalibrationPointCalibrated -= OnViewModelCalibrationPointCalibrated;
                _viewModel.ComputingCalibration -= OnViewModelComputingCalibration;
                _viewModel.ComputingCalibrationCompleted -= OnViewModelComputingCalibrationCompleted;
                _viewModel.AllCalibrationPointsFinished -= OnViewModelAllCalibrationPointsFinished;
                _viewModel.FirstPointCalibrationCompleted -= OnViewModelFirstPointCalibrationCompleted;
                _viewModel.ResetCalibration -= OnViewModelResetCalibration;
                _viewModel.ShowCalibrationCompleted -= OnViewModelShowCalibrationCompleted;
            }
        }

        private void SetupCalibrationView()
        {
            // Quick calibration hides the branded background and paints the center point white;
            // GenerateParticles also switches the particles to white in this mode.
            if (_viewModel.CalibrationType == CalibrationType.QuickCalibration)
            {
                FullscreenBrandedPage.Opacity = 0;
                CenterCalibrationPoint.Fill = Brushes.White;
            }
        }

        private async void OnViewModelShowCalibrationCompleted(object sender, CompletionEventArgs<object> e)
        {
            // The source is completed only after the text animation ends, so the awaiting view
            // model resumes afterward.
            await ((Storyboard)FindResource("CalibrationCompletedTextAnimation")).BeginAsync(CalibrationCompletedBlock);
            e.Source.SetResult(null);
        }

        /// <summary>
        /// The bool result tells the view model how the reset happened: false after an immediate
        /// error cleanup, true after the animated bad-calibration reset.
        /// </summary>
        private async void OnViewModelResetCalibration(object sender, CompletionEventArgs<ResetReason, bool> e)
        {
            switch (e.Value)
            {
                case ResetReason.Error:
                    // Passing null removes any running animation, so the local values set below
                    // take effect instead of being overridden by the animated value.
                    FullscreenBrandedPage.BeginAnimation(FullscreenPatternBackgroundPage.DottedBackgroundOpacityProperty, null);
                    FullscreenBrandedPage.BeginAnimation(MarginProperty, null);
                    FullscreenBrandedPage.DottedBackgroundOpacity = 1d;
                    FullscreenBrandedPage.Margin = new Thickness(0);
                    RemoveAllEllipses();
                    StopSpinnerAnimation();
                    e.Source.SetResult(false);
                    break;
                case ResetReason.BadCalibration:
                    // The fade is awaited before the children are cleared, so the targets
                    // disappear visibly rather than at once.
                    await ((Storyboard)FindResource("ResetCanvas")).BeginAsync(RenderArea);
                    RenderArea.Children.Clear();
                    e.Source.SetResult(true);

                    // The held animation is removed, so opacity can return to 1 for the next
                    // round.
                    RenderArea.BeginAnimation(OpacityProperty, null);
                    RenderArea.Opacity = 1.0;

                    Instruction.Text = LanguageResources.NewCalibration_FullScreenMessage_BadCalibration;
                    // Pushes the last instruction step to 3000 ms so the bad-calibration message
                    // stays longer; RunIntroAnimations then starts the center point at 3000 - 1250
                    // = 1750 ms.
                    _instructionTextStoryboard.Children.Last().BeginTime = TimeSpan.FromMilliseconds(3000);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(e.ToString());
            }
        }

        private void OnViewModelFirstPointCalibrationCompleted(object sender, CompletionEventArgs<object> eventArgs)
        {
            // SetResult throws if the source is already completed, so only the first particle to
            // finish completes it and the rest just remove themselves.
            var completedOnce = false;
            // ForEach does not await the async lambdas; each particle animates and removes itself
            // on its own.
            _calibrationTargets[0].GetAllParticles().ForEach(async i =>
            {
                i.CurrentStoryboard = NewCalibrationProcessStoryboardFactory.CreateParticleCalibratedAnimation(i);
                await i.StartAnimationAsync();
                RenderArea.Children.Remove(i.Particle);
                if (!completedOnce)
                {
                    completedOnce = true;
                    eventArgs.Source.SetResult(null);
                }
            });
        }

        private void OnViewModelComputingCalibrationCompleted(object sender, EventArgs e)
        {
            StopSpinnerAnimation();
        }

        /// <summary>
        /// Begun as controllable (true) so that StopSpinnerAnimation can Stop it later.
        /// </summary>
        private void OnViewModelComputingCalibration(object sender, EventArgs e)
        {
            ((Storyboard)FindResource("SpinnerFadeInAnimation")).Begin(LoadingSpinner, true);
        }

        private async void OnViewModelCalibrationPointCalibrated(object sender, CompletionEventArgs<int> args)
        {
            // Guards against events that arrive after the targets have been cleared.
            if (_calibrationTargets.Count == 0)
            {
                return;
            }

            var allParticles = _calibrationTargets[args.Value].GetAllParticles();
            // Every particle of the target at index args.Value must finish and be removed before
            // the source completes.
            await Task.WhenAll(allParticles.Select(GenerateAnimationTask));
            args.Source.SetResult(null);
        }

        private async Task GenerateAnimationTask(ParticleTarget target)
        {
            target.CurrentStoryboard = NewCalibrationProcessStoryboardFactory.CreateParticleCalibratedAnimation(target);
            await target.StartAnimationAsync();
            ((Panel) target.Particle.Parent).Children.Remove(target.Particle);
        }

        private void OnViewModelCalibrationPointLostFocus(object sender, int e)
        {
            if (_calibrationTargets.Count == 0)
            {
                return;
            }

            _calibrationTargets[e].GetAllParticles().ForEach(i =>
            {
                // Replacing CurrentStoryboard also stops a pending focus-gained chain, because
                // that chain checks for its own storyboard before it rotates.
                i.CurrentStoryboard = NewCalibrationProcessStoryboardFactory.CreateParticleFocusLostAnimation();
                i.StartAnimation();
            });
        }

        private void OnViewModelCalibrationGainedFocus(object sender, int e)
        {
            if (_calibrationTargets.Count == 0)
            {
                return;
            }

            _calibrationTargets[e].GetAllParticles().ForEach(async i =>
            {
                var start = NewCalibrationProcessStoryboardFactory.CreateParticleFocusGainedAnimation();
                i.CurrentStoryboard = start;
                await i.StartAnimationAsync();

                // If focus was lost, or another storyboard was set while this one ran, the
                // rotation is skipped so it does not override the newer animation.
                if (i.CurrentStoryboard != start)
                {
                    return;
                }

                i.CurrentStoryboard = NewCalibrationProcessStoryboardFactory.CreateParticleRotationAnimation();
                i.StartAnimation();
            });
        }

        private void OnViewModelCalibrationPointsSet(object sender, CompletionEventArgs<CalibrationPoints> calibrationPoints)
        {
            // Old targets go first, so indexes from the new points line up with the list.
            RemoveAllEllipses();

            var allEllipseAnimations = new List<Task>();

            foreach (var point in calibrationPoints.Value.GetAllPoints())
            {
                // Points are fractions of the view size; (0.1, 0.9) on 1920x1080 gives (192, 972).
                var p = new Vector2(point.X * ActualWidth, point.Y * ActualHeight);
                // The container starts fully transparent.
                var calibrationTarget = new CalibrationTarget(GenerateParticles(), new Grid { Opacity = 0 });
                var ellipseTransformGroup = new TransformGroup();
                ellipseTransformGroup.Children.Add(new ScaleTransform(2, 2));
                ellipseTransformGroup.Children.Add(new TranslateTransform(0, 0));
                calibrationTarget.Container.RenderTransform = ellipseTransformGroup;

                var animationTime = TimeSpan.FromMilliseconds(1000);
                // A single point gets a slower 1500 ms move instead of 1000 ms.
                if (calibrationPoints.Value.Count == 1)
                {
                    animationTime = TimeSpan.FromMilliseconds(1500);
                }

                var animationResult = NewCalibrationProcessStoryboardFactory.CreateTargetTransitionAnimation(p, _spawnPosition, animationTime).BeginAsync(calibrationTarget.Container);
                // AnimationFinished is recorded only once that target's storyboard has completed;
                // the continuation task, not the storyboard task, is what gets collected.
                var animationCompletionTask = animationResult.ContinueWith(_ => calibrationTarget.AnimationFinished());

                allEllipseAnimations.Add(animationCompletionTask);

                _calibrationTargets.Add(calibrationTarget);
                RenderArea.Children.Add(calibrationTarget.Container);

                // Every container starts at the spawn point, and the transition storyboard moves
                // it toward p.
                Canvas.SetTop(calibrationTarget.Container, _spawnPosition.Y);
                Canvas.SetLeft(calibrationTarget.Container, _spawnPosition.X);
            }

            // This continuation runs on the UI thread, which also changes the targets; it only
            // completes the source when every target reports its transition done.
            Task.WhenAll(allEllipseAnimations).ContinueWith(_ => this.OnEllipseEnterAnimationFinished(calibrationPoints.Source), TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void OnViewModelConnectionCompleted(object sender, CompletionEventArgs<object> e)
        {
            // The view size is passed to the view model before any intro runs.
            _viewModel.ScreenBounds = new Vector2(ActualWidth, ActualHeight);

            if (_viewModel.ShowWelcomeMessage)
            {
                // We take the full screen when it is used as a BuiltIn base,
                // extend the wait a little so "Let's calibrate your eye tracker!" is still there in a short while
                var welcomeTextAnimation = (Storyboard)FindResource("WelcomeTextAnimation");
                if (_viewModel.IsIntegrationTypeBuiltInBase)
                {
                    welcomeTextAnimation.Children[1].BeginTime = new TimeSpan(0, 0, 5);
                    welcomeTextAnimation.Children[1].Duration = new TimeSpan(0, 0, 1);
                }
                await welcomeTextAnimation.BeginAsync(WelcomeBlock);
            }

            // RunIntroAnimations completes e; the welcome text, if shown, is awaited first.
            RunIntroAnimations(e);
        }

        private async void OnViewModelAllCalibrationPointsFinished(object sender, CompletionEventArgs<object> e)
        {
            StopSpinnerAnimation();

            // Quick calibration skips the background animation and completes at once.
            if (_viewModel.CalibrationType == CalibrationType.QuickCalibration)
            {
                e.Source.SetResult(null);
                return;
            }

            var successAnimation = (Storyboard) FindResource("BackgroundAnimateIn");
            await successAnimation.BeginAsync(FullscreenBrandedPage);

            e.Source.SetResult(null);
        }

        private void StopSpinnerAnimation()
        {
            ((Storyboard)FindResource("SpinnerFadeInAnimation")).Stop(LoadingSpinner);
            // Stop clears the storyboard's effect; Hidden then keeps the spinner invisible while
            // it still holds its layout space.
            LoadingSpinner.Visibility = Visibility.Hidden;
        }

        private ParticleTarget[] GenerateParticles()
        {
            // Falls back to red when the resource is not a SolidColorBrush.
            var brush = FindResource("TobiiAccentBrush") as SolidColorBrush ?? Brushes.Red;
            if (_viewModel.CalibrationType == CalibrationType.QuickCalibration)
                brush = Brushes.White;

            var outArray = new ParticleTarget[NumberOfParticles];

            for (var i = 0; i < NumberOfParticles; i++)
            {
                // A unit-disc point scaled by 40 to 70 puts each particle within 70 units of the
                // target center.
                var randomPoint = RandomPointInUnitCircle() * GetRandomNumber(40, 70);
                // The first particle is always 18 wide, so each target has one full-size dot; the
                // others are 4 to 18.
                var size = i == 0 ? 18 : GetRandomNumber(4, 18);
                var ellipse = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = brush,
                    Margin = new Thickness(-size / 2, -size / 2, 0, 0),
                    RenderTransformOrigin = new Point(.5, .5),
                };

                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(new ScaleTransform(1, 1));
                transformGroup.Children.Add(new TranslateTransform(0, 0));
                transformGroup.Children.Add(new RotateTransform());
                ellipse.RenderTransform = transformGroup;

                outArray[i] = new ParticleTarget(ellipse, randomPoint, Rand.Next(400));
            }

            return outArray;
        }

        private void RunIntroAnimations(CompletionEventArgs<object> completionEventArgs)
        {
            var backgroundAnimateOut = (Storyboard)FindResource("BackgroundAnimateOut");
            // Not awaited; the instruction text and the center point animation run alongside it.
            backgroundAnimateOut.Begin(FullscreenBrandedPage);

            if (_instructionTextStoryboard == null)
            {
                _instructionTextStoryboard = (Storyboard)FindResource("InstructionTextAnimation");
            }
            _instructionTextStoryboard.Begin(InstructionBlock);

            var animateCenterPoint = (Storyboard)FindResource("ScaleUpDownAnimation");
            // The center point starts 1250 ms before the last instruction step begins; for
            // example, 3000 ms gives 1750 ms.
            animateCenterPoint.BeginTime = TimeSpan.FromMilliseconds(_instructionTextStoryboard.Children.Last().BeginTime.Value.TotalMilliseconds - 1250);
            animateCenterPoint.Begin(CenterCalibrationPoint, true);

            // The source completes when the center point animation begins, not when it ends.
            Task.Delay(animateCenterPoint.BeginTime.Value).ContinueWith(_ => completionEventArgs.Source.SetResult(null));
        }

        private void OnEllipseEnterAnimationFinished(TaskCompletionSource<object> source)
        {
            // Called after every transition continuation has finished; the source completes only
            // if all targets carry the finished flag.
            if (_calibrationTargets.All(x => x.HasCompletedTransitionAnimation))
            {
                source.SetResult(null);
            }
        }

        private void RemoveAllEllipses()
        {
            foreach (var target in _calibrationTargets)
            {
                RenderArea.Children.Remove(target.Container);
            }

            // After clearing, a stale index from earlier points hits an empty list, and the
            // handlers that take an index check for that and return early.
            _calibrationTargets.Clear();
            RenderArea.Children.Clear();
        }
    }
}
