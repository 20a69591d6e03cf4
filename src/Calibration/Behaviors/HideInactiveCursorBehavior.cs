namespace Tobii.EyeX.Configuration.Calibration.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Attached properties that hide the cursor after it is idle and show it again on mouse
    /// movement. A single static timer is shared, so only the most recently enabled element has its
    /// cursor hidden by the timer.
    /// </summary>
    public class HideInactiveCursorBehavior
    {
        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.RegisterAttached(
                "Interval",
                typeof(TimeSpan),
                typeof(HideInactiveCursorBehavior),
                new PropertyMetadata(TimeSpan.FromSeconds(1), OnIntervalChanged)
            );

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(HideInactiveCursorBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged)
            );

        public static readonly DependencyProperty InactiveCursorProperty =
            DependencyProperty.RegisterAttached(
                "InactiveCursor",
                typeof(Cursor),
                typeof(HideInactiveCursorBehavior),
                new PropertyMetadata(Cursors.None)
            );

        public static readonly DependencyProperty ActiveCursorProperty =
            DependencyProperty.RegisterAttached(
                "ActiveCursor",
                typeof(Cursor),
                typeof(HideInactiveCursorBehavior),
                new PropertyMetadata(Cursors.Arrow)
            );

        private static DispatcherTimer _activityTimer;

        /// <summary>
        ///     Gets the value for the <see cref="IntervalProperty" /> attached property
        ///     which specifies the time amount of time before hiding the cursor when
        ///     there is no activity.
        /// </summary>
        /// <param name="obj">The object to which the property is attached.</param>
        /// <returns></returns>
        public static TimeSpan GetInterval(DependencyObject obj)
        {
            return (TimeSpan)obj.GetValue(IntervalProperty);
        }

        /// <summary>
        ///     Sets the value for the <see cref="IntervalProperty" /> attached property
        ///     which specifies the time amount of time before hiding the cursor when
        ///     there is no activity.
        /// </summary>
        /// <param name="obj">The object to which the property is attached.</param>
        /// <param name="value">The value of the property.</param>
        public static void SetInterval(DependencyObject obj, TimeSpan value)
        {
            obj.SetValue(IntervalProperty, value);
        }

        private static void OnIntervalChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            // Changes made while disabled are picked up by OnAttached, which reads Interval.
            if (!GetIsEnabled(element))
            {
                return;
            }

            if (_activityTimer != null)
            {
                // Affects the shared timer, whichever element owns it.
                _activityTimer.Interval = (TimeSpan)e.NewValue;
            }
        }

        /// <summary>
        ///     Gets the value for the <see cref="IsEnabledProperty" /> attached porperty
        ///     which specifies whether the current object can have its cursor in hidden.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <returns></returns>
        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        /// <summary>
        ///     Sets the value for the <see cref="IsEnabledProperty" /> attached porperty
        ///     which specifies whether the current object can have its cursor in hidden.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <param name="value">Property value</param>
        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            if (GetIsEnabled(element))
            {
                OnAttached(element);
            }
            else
            {
                OnDetaching(element);
            }
        }

        /// <summary>
        ///     Gets the value for the <see cref="InactiveCursorProperty" /> attached porperty
        ///     which specifies the cursor to be used in the object when it is inactive.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <returns></returns>
        public static Cursor GetInactiveCursor(DependencyObject obj)
        {
            return (Cursor)obj.GetValue(InactiveCursorProperty);
        }

        /// <summary>
        ///     Sets the value for the <see cref="InactiveCursorProperty" /> attached porperty
        ///    which specifies the cursor to be used in the object when it is inactive.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <param name="value">Property value</param>
        public static void SetInactiveCursor(DependencyObject obj, Cursor value)
        {
            obj.SetValue(InactiveCursorProperty, value);
        }

        /// <summary>
        ///     Gets the value for the <see cref="ActiveCursorProperty" /> attached porperty
        ///     which specifies the cursor to be used in the object when it is active.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <returns></returns>
        public static Cursor GetActiveCursor(DependencyObject obj)
        {
            return (Cursor)obj.GetValue(ActiveCursorProperty);
        }

        /// <summary>
        ///     Sets the value for the <see cref="ActiveCursorProperty" /> attached porperty
        ///    which specifies the cursor to be used in the object when it is active.
        /// </summary>
        /// <param name="obj">The element on which the property is get.</param>
        /// <param name="value">Property value</param>
        public static void SetActiveCursor(DependencyObject obj, Cursor value)
        {
            obj.SetValue(ActiveCursorProperty, value);
        }

        private static void OnAttached(FrameworkElement element)
        {
            // begin at hidden state
            HideCursor(element);

            // create an activity listener/count-down that will display the cursor once activity is detected
            if (_activityTimer != null)
            {
                // Enabling a second element stops the previous element's timer; its Tick no longer
                // hides that cursor.
                _activityTimer.Stop();
            }

            // The timer starts at once, so the cursor is hidden again after Interval even without
            // any mouse movement.
            _activityTimer = new DispatcherTimer
                             {
                                 IsEnabled = true
                             };

            _activityTimer.Tick += (s, e1) =>
            {
                HideCursor(element);
            };

            // wait for changes in the mouse position to display the cursor.
            element.MouseMove += ElementMouseMove;
            // Set after the timer starts, so the first tick already uses the attached value
            // instead of the timer's default.
            _activityTimer.Interval = GetInterval(element);
        }

        private static void OnDetaching(FrameworkElement element)
        {
            // The timer is null when another element's detach has already cleared it. It also
            // clears the timer for any other enabled element.
            _activityTimer?.Stop();
            _activityTimer = null;

            element.MouseMove -= ElementMouseMove;

            ShowCursor(element);
        }

        private static void ElementMouseMove(object sender, MouseEventArgs e)
        {
            // if mouse is moving the cursor will be active
            ShowCursor((FrameworkElement)sender);

            // when it stops moving the counter will start a countdown until it is inactive.
            _activityTimer?.Stop();
            _activityTimer?.Start();
        }

        private static void ShowCursor(FrameworkElement element)
        {
            element.Cursor = GetActiveCursor(element);
        }

        private static void HideCursor(FrameworkElement element)
        {
            element.Cursor = GetInactiveCursor(element);
        }
    }
}
