/*
 * Builds WPF storyboards that each hold a single animation, for double, color and thickness
 * properties. Each typed factory sets its animation's values, and easing where it is offered, then
 * hands the animation to CreateStoryBoard. CreateStoryBoard applies the shared repeat and delay
 * settings and binds the animation to its target object and property. The returned storyboard is
 * not started, so the caller still has to begin it.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    public static class AnimationHelpers
    {
        /// <summary>
        /// Animates a double between two values; easing is set only when one is supplied, otherwise
        /// the animation keeps its default linear interpolation.
        /// </summary>
        public static Storyboard CreateDoubleAnimationStoryboard(
            DependencyObject target,
            DependencyProperty property,
            double from,
            double to,
            Duration duration,
            bool repeat,
            TimeSpan? startTime = null,
            IEasingFunction easing = null)
        {
            var animation = new DoubleAnimation
                            {
                                From = from,
                                To = to,
                                Duration = duration
                            };

            if(easing != null)
            {
                animation.EasingFunction = easing;
            }

            return CreateStoryBoard(
                target,
                new PropertyPath(property),
                animation,
                repeat,
                startTime);
        }

        /// <summary>
        /// Unlike the other factories this takes a full PropertyPath, which may address a nested
        /// property, and offers no easing.
        /// </summary>
        public static Storyboard CreateColorAnimationStoryboard(
            DependencyObject target,
            PropertyPath property,
            Color from,
            Color to,
            Duration duration,
            bool repeat,
            TimeSpan? startTime = null)
        {
            var animation = new ColorAnimation(from, to, duration);

            return CreateStoryBoard(
                target,
                property,
                animation,
                repeat,
                startTime);
        }

        public static Storyboard CreateStoryBoard(
            DependencyObject target,
            PropertyPath property,
            AnimationTimeline animation,
            bool repeat,
            TimeSpan? startTime)
        {
            // Repeating means forward and back forever: with AutoReverse a 1-second animation
            // takes 2 seconds per full cycle and never completes.
            if(repeat)
            {
                animation.RepeatBehavior = RepeatBehavior.Forever;
                animation.AutoReverse = true;
            }

            // Without a start time the animation begins as soon as the storyboard starts.
            if(startTime.HasValue)
            {
                animation.BeginTime = startTime;
            }

            var storyboard = new Storyboard();

            // Target and property are attached to the animation itself, and the storyboard gets
            // exactly this one child.
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);

            return storyboard;
        }

        public static Storyboard CreateThicknessAnimationStoryboard(
            DependencyObject target,
            DependencyProperty property,
            double from,
            double to,
            Duration duration,
            bool repeat,
            TimeSpan? startTime = null,
            IEasingFunction easing = null)
        {
            // Each bound becomes a uniform Thickness, so animating from 0 to 10 moves all four
            // sides together, from 0,0,0,0 to 10,10,10,10.
            var animation = new ThicknessAnimation
            {
                From = new Thickness(from),
                To = new Thickness(to),
                Duration = duration
            };

            if(easing != null)
            {
                animation.EasingFunction = easing;
            }

            return CreateStoryBoard(
                target,
                new PropertyPath(property),
                animation,
                repeat,
                startTime);
        }
    }
}
