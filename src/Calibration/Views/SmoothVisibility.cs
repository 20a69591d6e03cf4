/*
 * Provides an attached State property that shows or hides any UIElement either at once or with an
 * 800 ms opacity fade. The changed callback sets Visibility and Opacity directly for the two
 * immediate states. For the two smooth states it runs a SerialAnimator over a single opacity
 * storyboard. Dependency objects that are not UIElements accept the value but nothing happens.
 * Because the callback runs only when the value changes and the default is ImmediatelyCollapsed,
 * an element whose State is never set keeps its own Visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public enum SmoothVisibilityState
    {
        ImmediatelyCollapsed,
        ImmediatelyVisible,
        SmoothlyCollapsed,
        SmoothlyVisible,
    }

    public class SmoothVisibility : DependencyObject
    {
        /// <summary>
        /// Length of both fades; a fade-out that starts from partial opacity still takes the full
        /// 800 ms.
        /// </summary>
        private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(800);

        public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached("State", typeof(SmoothVisibilityState),
            typeof(SmoothVisibility),
            new PropertyMetadata(SmoothVisibilityState.ImmediatelyCollapsed, PropertyChangedCallback));

        public static SmoothVisibilityState GetState(DependencyObject element)
        {
            return (SmoothVisibilityState)element.GetValue(StateProperty);
        }

        public static void SetState(DependencyObject element, SmoothVisibilityState value)
        {
            element.SetValue(StateProperty, value);
        }
        
        /// <summary>
        /// Async void, so a later state change can start while an earlier fade is still running;
        /// the collapse after an awaited fade-out is skipped if the state has changed meanwhile.
        /// </summary>
        private static async void PropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var element = sender as UIElement;
            if (element == null)
            {
                return;
            }

            switch ((SmoothVisibilityState)args.NewValue)
            {
                case SmoothVisibilityState.ImmediatelyVisible:
                    element.Visibility = Visibility.Visible;
                    element.Opacity = 1;
                    break;
                case SmoothVisibilityState.SmoothlyVisible:
                    // Skipped when already fully shown (above 0.99 allows for rounding); otherwise
                    // the fade always starts from 0, so a partly faded-out element first jumps to
                    // transparent.
                    if (element.Visibility == Visibility.Visible && element.Opacity > 0.99)
                    {
                        return;
                    }

                    // Made visible before the fade so the opacity change is rendered.
                    element.Visibility = Visibility.Visible;

                    var storyboard = new SerialAnimator(
                        AnimationHelpers.CreateDoubleAnimationStoryboard(element, UIElement.OpacityProperty, 0, 1, Duration, false));
                    await storyboard.StartAsync();

                    break;
                case SmoothVisibilityState.ImmediatelyCollapsed:
                    element.Opacity = 0;
                    element.Visibility = Visibility.Collapsed;
                    break;
                case SmoothVisibilityState.SmoothlyCollapsed:
                    // Nothing to fade when already hidden or collapsed; Hidden is left as Hidden
                    // rather than changed to Collapsed.
                    if (element.Visibility == Visibility.Collapsed || element.Visibility == Visibility.Hidden)
                    {
                        return;
                    }

                    // At opacity 0 the fade is skipped and the element collapses at once;
                    // otherwise fading from the current opacity avoids a jump back to full.
                    if (element.Opacity > 0)
                    {
                        var storyboard2 = new SerialAnimator(
                            AnimationHelpers.CreateDoubleAnimationStoryboard(element, UIElement.OpacityProperty, element.Opacity, 0, Duration, false));
                        await storyboard2.StartAsync();
                    }

                    // For example, if SmoothlyVisible is set during the 800 ms fade-out, its
                    // fade-in is already running and collapsing here would hide the element.
                    if (GetState(element) != SmoothVisibilityState.SmoothlyCollapsed)
                    {
                        return;
                    }

                    element.Visibility = Visibility.Collapsed;

                    break;
            }
        }
    }
}
