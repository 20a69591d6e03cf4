/*
 * Builds and runs the WPF animations for the particle cloud that forms a calibration dot.
 * CalibrationTarget puts a set of ParticleTarget ellipses into a panel,
 * NewCalibrationProcessStoryboardFactory creates storyboards for moving a target into place,
 * gaining and losing focus, spinning and finishing a point, and each ParticleTarget runs whichever
 * storyboard is assigned to its CurrentStoryboard against its own ellipse. The factory storyboards
 * name no target object; the ellipse is supplied when ParticleTarget begins them. Every property
 * path assumes the ellipse's RenderTransform is a TransformGroup whose children are a
 * ScaleTransform, a TranslateTransform and a RotateTransform, in that order.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Extensions;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    /// <summary>
    /// Groups the particles of one calibration target; HasCompletedTransitionAnimation stays false
    /// until AnimationFinished is called.
    /// </summary>
    public class CalibrationTarget
    {
        private readonly ParticleTarget[] _particles;

        public CalibrationTarget(ParticleTarget[] particles, Panel container)
        {
            _particles = particles;
            Container = container;
            this.HasCompletedTransitionAnimation = false;
            // Each ellipse is added to the panel here, so this must run on the panel's UI thread,
            // and an ellipse already parented elsewhere makes WPF throw.
            _particles.ForEach(i => container.Children.Add(i.Particle));
        }

        public Panel Container { get; private set; }

        public bool HasCompletedTransitionAnimation { get; private set; }

        /// <summary>
        /// Returns the internal array itself, so changes to it affect this target.
        /// </summary>
        public ParticleTarget[] GetAllParticles()
        {
            return _particles;
        }

        public void AnimationFinished()
        {
            HasCompletedTransitionAnimation = true;
        }
    }

    public static class NewCalibrationProcessStoryboardFactory
    {
        /// <summary>
        /// Plays when a point finishes: scale snaps to 0.5 in 10 ms, rotation resets to 0, the
        /// particle drifts to 1.5 times its offset with a circle ease-out, and opacity fades to 0
        /// over 400 ms starting at FadeBeginTime. With FadeBeginTime = 200 the drift ends at 500 +
        /// 0.5 × 200 = 600 ms and the fade runs from 200 to 600 ms, so both finish together; with 0
        /// the drift ends at 500 ms and the fade at 400 ms.
        /// </summary>
        public static Storyboard CreateParticleCalibratedAnimation(ParticleTarget target)
        {
            const string scaleYStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)";
            const string scaleXStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)";
            const string translateXStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)";
            const string translateYStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)";
            const string rotationStoryboardString = "(RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)";
            var duration = TimeSpan.FromMilliseconds(400);
            var scaleX = new DoubleAnimation(0.5, TimeSpan.FromMilliseconds(10));
            var scaleY = new DoubleAnimation(0.5, TimeSpan.FromMilliseconds(10));
            // A single eased key frame animates from the current translation to the target value
            // across the whole key time.
            var translateX = new EasingDoubleKeyFrame(target.Offset.X * 1.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500 + 0.5 * target.FadeBeginTime)), new CircleEase { EasingMode = EasingMode.EaseOut});
            var translateY = new EasingDoubleKeyFrame(target.Offset.Y * 1.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500 + 0.5 * target.FadeBeginTime)), new CircleEase { EasingMode = EasingMode.EaseOut});
            
            var fadeOut = new DoubleAnimation(0, duration)
            {
                BeginTime = TimeSpan.FromMilliseconds(target.FadeBeginTime)
            };
            // From and To are both 0, so the rotation jumps to 0 regardless of any running spin.
            var reset = new DoubleAnimation(0, 0, TimeSpan.FromMilliseconds(10));

            var translateKeyFrames = new DoubleAnimationUsingKeyFrames();
            translateKeyFrames.KeyFrames.Add(translateX);
            var translateKeyFramesY = new DoubleAnimationUsingKeyFrames();
            translateKeyFramesY.KeyFrames.Add(translateY);

            Storyboard.SetTargetProperty(reset, new PropertyPath(rotationStoryboardString));
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
            var storyboard = CreateTranslateAndScaleStoryboard(scaleX, scaleY, translateKeyFrames, translateKeyFramesY, scaleXStoryboardString,scaleYStoryboardString,translateXStoryboardString,translateYStoryboardString);
            storyboard.Children.Add(fadeOut);
            storyboard.Children.Add(reset);

            return storyboard;
        }

        /// <summary>
        /// Undoes the focus effect: scale returns to 1 over 200 ms from whatever value it has,
        /// while translation and rotation snap to 0 at once.
        /// </summary>
        public static Storyboard CreateParticleFocusLostAnimation()
        {
            const string scaleYStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)";
            const string scaleXStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)";
            const string translateXStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)";
            const string translateYStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)";
            const string rotationStoryboardString = "(RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)";

            var scaleX = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
            var scaleY = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
            var translateX = new DoubleAnimation(0, TimeSpan.FromMilliseconds(0));
            var translateY = new DoubleAnimation(0, TimeSpan.FromMilliseconds(0));

            var storyboard = CreateTranslateAndScaleStoryboard(scaleX, scaleY, translateX,translateY, scaleXStoryboardString,scaleYStoryboardString,translateXStoryboardString,translateYStoryboardString);

            var reset = new DoubleAnimation(0, 0, TimeSpan.FromMilliseconds(0));
            Storyboard.SetTargetProperty(reset, new PropertyPath(rotationStoryboardString));
            storyboard.Children.Add(reset);

            return storyboard;
        }

        /// <summary>
        /// Squeezes the particle to 0.5 wide (cubic ease-out) and 0.8 tall (linear) over 900 ms,
        /// pulls translation to 0 in 150 ms, and spins the angle from -1440 degrees, four turns
        /// back, up to 0 over 1000 ms; the quadratic ease-in makes the spin start slowly and end
        /// fastest.
        /// </summary>
        public static Storyboard CreateParticleFocusGainedAnimation()
        {
            const string scaleYStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)";
            const string scaleXStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)";
            const string translateXStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)";
            const string translateYStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)";
            const string rotationStoryboardString = "(RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)";

            var scaleX = new DoubleAnimation(0.5, TimeSpan.FromMilliseconds(900)){EasingFunction = new CubicEase{EasingMode = EasingMode.EaseOut}};
            var scaleY = new DoubleAnimation(0.8, TimeSpan.FromMilliseconds(900));
            var translateX = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
            var translateY = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));

            var storyboard = CreateTranslateAndScaleStoryboard(scaleX, scaleY, translateX, translateY,scaleXStoryboardString,scaleYStoryboardString,translateXStoryboardString,translateYStoryboardString);

            var spin = new DoubleAnimation(-360 * 4, 0, TimeSpan.FromMilliseconds(1000)){EasingFunction = new QuadraticEase{EasingMode = EasingMode.EaseIn}};
            Storyboard.SetTargetProperty(spin, new PropertyPath(rotationStoryboardString));
            storyboard.Children.Add(spin);
            return storyboard;
        }

        /// <summary>
        /// Spins to 3240 degrees (nine turns) in 2000 ms and repeats forever, so it never completes
        /// on its own; from an angle of 0 that is 4.5 turns per second.
        /// </summary>
        public static Storyboard CreateParticleRotationAnimation()
        {
            const string rotationStoryboardString = "(RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)";
            var spin = new DoubleAnimation(360 * 9, TimeSpan.FromMilliseconds(2000));
            Storyboard.SetTargetProperty(spin, new PropertyPath(rotationStoryboardString));
            var storyboard = new Storyboard { Children = { spin }, RepeatBehavior = RepeatBehavior.Forever };

            return storyboard;
        }

        /// <summary>
        /// Moves a target from where it is laid out to its new spot: translation is relative, so
        /// spawn (100, 100) and newPos (400, 250) animate the TranslateTransform to (300, 150).
        /// Scale grows to 1 and opacity rises from 0 to 1, all over the same duration with
        /// ease-in-out curves; rotation is left untouched.
        /// </summary>
        public static Storyboard CreateTargetTransitionAnimation(Vector2 newPos, Vector2 spawnPosition, TimeSpan duration)
        {
            const string scaleYStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)";
            const string scaleXStoryboardString = "(RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)";
            const string translateXStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)";
            const string translateYStoryboardString = "(RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)";

            var translateX = new DoubleAnimation(newPos.X - spawnPosition.X, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            var translateY = new DoubleAnimation(newPos.Y - spawnPosition.Y, duration) {EasingFunction = new CubicEase{EasingMode = EasingMode.EaseInOut}};
            var scaleX = new DoubleAnimation(1, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            var scaleY = new DoubleAnimation(1, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            var fadeIn = new DoubleAnimation(0,1,duration){EasingFunction = new QuinticEase{EasingMode = EasingMode.EaseInOut}};
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));

            var storyboard = CreateTranslateAndScaleStoryboard(scaleX, scaleY, translateX, translateY, scaleXStoryboardString,scaleYStoryboardString,translateXStoryboardString,translateYStoryboardString);

            storyboard.Children.Add(fadeIn);
            return storyboard;
        }

        /// <summary>
        /// Attaches each of the four timelines to its property path, paired by position, and wraps
        /// them in a new storyboard with no target object.
        /// </summary>
        private static Storyboard CreateTranslateAndScaleStoryboard(Timeline sX, Timeline sY, Timeline tX, Timeline tY, string scaleX, string scaleY, string translateX, string translateY)
        {
            Storyboard.SetTargetProperty(sX, new PropertyPath(scaleX));
            Storyboard.SetTargetProperty(sY, new PropertyPath(scaleY));
            Storyboard.SetTargetProperty(tX, new PropertyPath(translateX));
            Storyboard.SetTargetProperty(tY, new PropertyPath(translateY));

            return new Storyboard { Children = { sX, sY, tX, tY } };
        }
    }

    /// <summary>
    /// Holds one particle ellipse with the offset and fade start time used by the finish animation,
    /// plus the storyboard it is currently running.
    /// </summary>
    public class ParticleTarget
    {
        private Storyboard _currentStoryboard;

        public ParticleTarget(Ellipse particle, Vector2 offset, double fadeBeginTime)
        {
            Particle = particle;
            Offset = offset;
            FadeBeginTime = fadeBeginTime;
        }

        public Ellipse Particle { get; private set; }
        public Vector2 Offset { get; private set; }
        public double FadeBeginTime { get; private set; }

        public Storyboard CurrentStoryboard
        {
            get { return _currentStoryboard; }
            // Assigning a new storyboard does not stop the old one; call StopAnimation first to
            // halt it.
            set { _currentStoryboard = value; }
        }

        /// <summary>
        /// Does nothing when no storyboard has been assigned.
        /// </summary>
        public void StopAnimation()
        {
            if (_currentStoryboard != null)
                _currentStoryboard.Stop(Particle);
        }

        public void StartAnimation()
        {
            // Begins the current storyboard on the ellipse as controllable, which Stop(Particle)
            // in StopAnimation needs to take effect; throws if CurrentStoryboard is null.
            _currentStoryboard.Begin(Particle, true);
        }

        public Task StartAnimationAsync()
        {
            // Starts the same storyboard through the BeginAsync extension with the controllable
            // flag set and returns its task.
            return _currentStoryboard.BeginAsync(this.Particle, true);
        }
    }
}
