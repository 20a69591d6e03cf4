/*
 * Lets the user mark the eye tracker's horizontal extent under the display by dragging two
 * vertical lines, or the tracker picture to move both at once. Line positions live in the view
 * model as fractions of the control's width and are converted to pixels on every read and write.
 * Mouse-down picks what to drag and records the cursor-to-line offset, mouse-move applies it, and
 * mouse-up or leaving the control ends the drag. On load the tracker picture is added, and layout
 * waits until it has a height. Then either an intro with a flat tracker runs, or the lines animate
 * into place; the display button later moves the flat tracker into the tracker's place.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Tobii.EyeX.Common.Extensions;

namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public partial class ScreenPlaneSetupControl
    {
        /// <summary>
        /// Which handle a drag moves; Both is chosen when the press lands on the tracker picture,
        /// so the two lines move together and keep their spacing.
        /// </summary>
        private enum LineSelected
        {
            None,
            Left,
            Right,
            Both
        }

        /// <summary>
        /// Animatable mirrors of the line positions that the drag-line storyboard targets; each
        /// change callback copies the new value into the view model as is, so these hold width
        /// fractions, not pixel margins.
        /// </summary>
        public static readonly DependencyProperty LeftLineXMarginProperty =
            DependencyProperty.Register("LeftLineXMargin", typeof(double), typeof(ScreenPlaneSetupControl),
                new PropertyMetadata(0.0, LeftLineXMarginChanged));

        public static readonly DependencyProperty RightLineXMarginProperty =
            DependencyProperty.Register("RightLineXMargin", typeof(double), typeof(ScreenPlaneSetupControl),
                new PropertyMetadata(0.0, RightLineXMarginChanged));

        /// <summary>
        /// Filled by Model from DataContext on the first read that finds a view model; once set,
        /// later DataContext changes are not picked up.
        /// </summary>
        private ViewModels.ScreenPlaneSetupViewModel _viewModel;
        private LineSelected _lineSelectedForDrag;
        /// <summary>
        /// Pixel gap kept between the tracker's bottom edge and the bottom of the lines' container;
        /// used by MaxCanvasTopPositionOfEyeTracker.
        /// </summary>
        private const double MarginFromEyeTrackerToBottomOfScreen = 150;

        public ScreenPlaneSetupControl()
        {
            InitializeComponent();
            // Setting through the property rather than the field also clears both lines' moving
            // flags.
            LineSelectedForDrag = LineSelected.None;
            Loaded += OnViewLoaded;
        }

        /// <summary>
        /// Pixel gap between the lines; fractions 0.3 and 0.7 on an 800-pixel-wide control give 560
        /// − 240 = 320.
        /// </summary>
        public double DistanceBetweenLines
        {
            get { return RightLineX - LeftLineX; }
        }

        public bool IsMouseOverTracker { get; set; }
        public bool IsMouseOverLeftLine { get; set; }
        public bool IsMouseOverRightLine { get; set; }

        /// <summary>
        /// Depends on ActualWidth, so values are only meaningful once the control has been laid
        /// out; the same holds for RightLineX.
        /// </summary>
        private double LeftLineX
        {
            get { return XToPixels(Model.LeftLineXNormalized); }
            set { Model.LeftLineXNormalized = XToNormalized(value); }
        }

        private double RightLineX
        {
            get { return XToPixels(Model.RightLineXNormalized); }
            set { Model.RightLineXNormalized = XToNormalized(value); }
        }

        /// <summary>
        /// The setter also marks the matching line as moving through the attached Movement
        /// property; Both sets neither flag, so a tracker drag shows no moving state on either
        /// line.
        /// </summary>
        private LineSelected LineSelectedForDrag
        {
            get { return _lineSelectedForDrag; }
            set
            {
                _lineSelectedForDrag = value;
                Movement.SetIsMoving(LeftLine, _lineSelectedForDrag == LineSelected.Left);
                Movement.SetIsMoving(RightLine, _lineSelectedForDrag == LineSelected.Right);
            }
        }

        /// <summary>
        /// Captured at mouse-down so a dragged line keeps its grab point instead of jumping to the
        /// cursor: a line at 240 pressed at 236 gives +4, and a move to 300 puts the line at 304.
        /// </summary>
        private double MouseToLeftLineHorizontalOffset { get; set; }
        private double MouseToRightLineHorizontalOffset { get; set; }

        /// <summary>
        /// No pixel conversion is done, because the animated values are already width fractions.
        /// </summary>
        private static void LeftLineXMarginChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var screenPlaneSetupControl = dependencyObject as ScreenPlaneSetupControl;
            if (screenPlaneSetupControl != null)
            {
                screenPlaneSetupControl.Model.LeftLineXNormalized = (double) dependencyPropertyChangedEventArgs.NewValue;
            }
        }

        private static void RightLineXMarginChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var screenPlaneSetupControl = dependencyObject as ScreenPlaneSetupControl;
            if (screenPlaneSetupControl != null)
            {
                screenPlaneSetupControl.Model.RightLineXNormalized = (double) dependencyPropertyChangedEventArgs.NewValue;
            }
        }

        private ViewModels.ScreenPlaneSetupViewModel Model
        {
            get
            {
                // Resolved lazily, because DataContext is not yet known when the constructor runs.
                _viewModel = _viewModel ?? DataContext as ViewModels.ScreenPlaneSetupViewModel;
                return _viewModel;
            }
        }

        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Each line is read through the pixel conversion and converted back, which yields the
            // same fractions at the current width. The new setup keeps the old one's tracker
            // specifications and aspect ratio, and Apply runs only after it is stored.
            var display = Model.MovingLinesScreenPlaneSetup;
            var leftDragLineXNormalized = XToNormalized(LeftLineX);
            var rightDragLineXNormalized = XToNormalized(RightLineX);
            Model.MovingLinesScreenPlaneSetup = new MovingLinesScreenPlaneSetup(display.EyeTrackerSpecifications,
                display.MonitorAspectRatio,
                leftDragLineXNormalized, rightDragLineXNormalized);

            Model.Apply();
        }

        private void ThisDisplayButton_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as UIElement;
            if (button != null)
            {
                button.IsEnabled = false; // Avoid double clicks
            }

            // The callback runs only after both the move-and-fade storyboard and the tracker
            // cross-fade finish. The page-load animations are queued on the dispatcher after
            // DisplaySelected, so they run on a later dispatcher pass.
            AnimateFlatEyeTrackerAndFadeOutScreen(() =>
            {
                Model.DisplaySelected();

                Dispatcher.InvokeAsync(RunPageLoadAnimations);
            });
        }

        private void WindowPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The cursor shape is refreshed on every move; line positions change only while a drag
            // selection is active.
            var mouseCursorPosition = e.GetPosition(this);
            SetMouseCursor(mouseCursorPosition, e.LeftButton);

            if (LineSelectedForDrag == LineSelected.None) return;

            if (LineSelectedForDrag == LineSelected.Left || LineSelectedForDrag == LineSelected.Both)
            {
                // For Both, each line uses its own offset, so the distance between them stays
                // fixed; each setter stores a width fraction in the view model.
                LeftLineX = mouseCursorPosition.X + MouseToLeftLineHorizontalOffset;
            }

            if (LineSelectedForDrag == LineSelected.Right || LineSelectedForDrag == LineSelected.Both)
            {
                RightLineX = mouseCursorPosition.X + MouseToRightLineHorizontalOffset;
            }
        }

        private void WindowPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            LineSelectedForDrag = LineSelected.None;
        }

        /// <summary>
        /// Hit tests run in the order left line, right line, tracker, so where a handle overlaps
        /// the tracker the line wins. A press on none of them leaves the selection as it was.
        /// </summary>
        private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var mouseCursorPosition = e.GetPosition(this);

            if (CursorIsOnLeftLine(mouseCursorPosition))
            {
                LineSelectedForDrag = LineSelected.Left;
                MouseToLeftLineHorizontalOffset = LeftLineX - mouseCursorPosition.X;
            }
            else if (CursorIsOnRightLine(mouseCursorPosition))
            {
                LineSelectedForDrag = LineSelected.Right;
                MouseToRightLineHorizontalOffset = RightLineX - mouseCursorPosition.X;
            }
            else if (CursorIsOnEyeTracker())
            {
                LineSelectedForDrag = LineSelected.Both;
                MouseToLeftLineHorizontalOffset = LeftLineX - mouseCursorPosition.X;
                MouseToRightLineHorizontalOffset = RightLineX - mouseCursorPosition.X;
            }
        }

        private void WindowMouseLeave(object sender, MouseEventArgs e)
        {
            // Ending the drag on leave covers a button release outside the control, which the
            // preview mouse-up here would not see.
            LineSelectedForDrag = LineSelected.None;
        }

        /// <summary>
        /// Converts x from pixels to normalized scale
        /// </summary>
        /// <param name="x">x in pixels</param>
        /// <returns>normalized version of x</returns>
        private double XToNormalized(double x)
        {
            return x / ActualWidth;
        }

        /// <summary>
        /// Converts x from normalized scale to pixels
        /// </summary>
        /// <param name="x">x in normalized scale</param>
        /// <returns>pixel version of x</returns>
        private double XToPixels(double x)
        {
            return x * ActualWidth;
        }

        private void SetMouseCursor(Point mouseCursorPosition, MouseButtonState leftButtonState)
        {
            // While the button is held, the cursor only reflects whether a drag is active, so
            // passing over other handles mid-drag does not change it; otherwise the three hover
            // flags are refreshed first.
            if (leftButtonState == MouseButtonState.Pressed)
            {
                Cursor = LineSelectedForDrag == LineSelected.None ? Cursors.Arrow : Cursors.SizeWE;
            }
            else
            {
                IsMouseOverTracker = CursorIsOnEyeTracker();
                IsMouseOverLeftLine = CursorIsOnLeftLine(mouseCursorPosition);
                IsMouseOverRightLine = CursorIsOnRightLine(mouseCursorPosition);
                Cursor = IsMouseOverLeftLine || IsMouseOverRightLine || IsMouseOverTracker
                    ? Cursors.SizeWE
                    : Cursors.Arrow;
            }
        }

        private bool CursorIsOnLeftLine(Point mouseCursorPosition)
        {
            // The hit area is the handle's width centred on the line's x, from the handle's top
            // down: a control 600 high with a 200-high, 20-wide handle at x 240 hits x 230–250 and
            // y ≥ 400.
            return CursorIsOnLine(mouseCursorPosition, LeftLineX, LeftLine.ActualWidth/2,
                ActualHeight - LeftLine.ActualHeight);
        }

        private bool CursorIsOnRightLine(Point mouseCursorPosition)
        {
            return CursorIsOnLine(mouseCursorPosition, RightLineX, RightLine.ActualWidth/2,
                ActualHeight - RightLine.ActualHeight);
        }

        private static bool CursorIsOnLine(Point mouseCursorPosition, double lineX, double width, double lineY)
        {
            // The Y test has no lower bound, so any point below the computed top counts as long as
            // X is within range.
            return Math.Abs(mouseCursorPosition.X - lineX) <= width &&
                   mouseCursorPosition.Y >= lineY;
        }

        private bool CursorIsOnEyeTracker()
        {
            return EyeTrackerRectangle.IsMouseOver;
        }

        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            // In the designer there is no view model, so setup stops here.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The tracker's picture gives it its height; from here on the lines and the tracker
            // follow the view model's positions and the control's width.
            EyeTrackerRectangle.Children.Add(CreateTrackerPicture(false));
            // View-model changes and resizes both reposition the line handles and the tracker
            // horizontally, and the direct call places them at once. Only the view-model
            // subscription is removed on unload.
            Model.PropertyChanged += PositionHorizontally;
            Unloaded += (o, args) => Model.PropertyChanged -= PositionHorizontally;
            SizeChanged += PositionHorizontally;
            PositionHorizontally(this, EventArgs.Empty);

            if (Model.ShowIntro)
            {
                // With the intro, a second picture, on-screen where the model has one, goes into
                // the flat tracker shown on the screen.
                FlatEyeTrackerOnScreen.Children.Add(CreateTrackerPicture(true));
            }
            else
            {
                // Without the intro the tracker stands in its place from the start.
                EyeTrackerRectangle.Opacity = 1;
            }
            PositionTrackerAndRunPageLoadAnimations();
        }

        /// <summary>
        /// The picture of the tracker model that the view model chooses; on the intro's screen the
        /// model's on-screen picture where there is one.
        /// </summary>
        private UIElement CreateTrackerPicture(bool onScreen)
        {
            // Any model not listed falls through to the default picture.
            switch (Model.DisplayedEyeTrackerModel)
            {
                case EyeTrackerModel.G6Large:
                    return new G6LargeController();
                case EyeTrackerModel.EyeMobilePlus:
                    return onScreen ? (UIElement) new EyeMobilePlusOnScreen() : new EyeMobilePlus();
                default:
                    return new EyeXController();
            }
        }

        /// <summary>
        /// Centres each line handle on its line's x and places the tracker at the view model's left
        /// and width, in pixels of the current width.
        /// </summary>
        private void PositionHorizontally(object sender, EventArgs e)
        {
            // Only Canvas.Left and Width are set here; vertical placement is done separately by
            // PositionEyeTrackerAndDragLines.
            LeftLine.SetValue(Canvas.LeftProperty, LeftLineX - LeftLine.ActualWidth/2);
            RightLine.SetValue(Canvas.LeftProperty, RightLineX - RightLine.ActualWidth/2);
            EyeTrackerRectangle.SetValue(Canvas.LeftProperty, XToPixels(Model.TrackerLeft));
            EyeTrackerRectangle.SetValue(WidthProperty, XToPixels(Model.TrackerWidth));
        }

        private void PositionTrackerAndRunPageLoadAnimations()
        {
            // Every vertical position below is computed from the tracker's height, so while it is
            // still zero the method waits for the first height change and then runs again.
            if (EyeTrackerRectangle.ActualHeight.IsCloseToZero())
            {
                EyeTrackerRectangle.SizeChanged += EyeTrackerRectangleOnSizeChanged;
            }
            else if (Model.ShowIntro)
            {
                // The intro's flat tracker stands low on the screen, over the flat part of the
                // tracker's own place, so "This display" brings the tracker down to that place.
                FlatEyeTrackerOnScreen.SetValue(Canvas.TopProperty,
                    MaxCanvasTopPositionOfEyeTracker + OffsetFromEyeTrackerTopToFlatPartOfEyeTracker);
                RunPageLoadAnimations();
            }
            else
            {
                PositionEyeTrackerAndDragLines(MaxCanvasTopPositionOfEyeTracker);
                RunPageLoadAnimations();
            }
        }

        private void EyeTrackerRectangleOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            if (sizeChangedEventArgs.HeightChanged)
            {
                // Unsubscribing before the retry means this handler fires at most once per wait.
                EyeTrackerRectangle.SizeChanged -= EyeTrackerRectangleOnSizeChanged;
                PositionTrackerAndRunPageLoadAnimations();
            }
        }

        private void RunPageLoadAnimations()
        {
            ((Storyboard) FindResource(Model.ShowIntro ? "FadeInIntroText" : "FadeInExplainingText")).Begin();
            ((Storyboard) FindResource("FadeInButtons")).Begin();

            // The flag is cleared after the fade starts, so later calls, such as the one after the
            // display button, do not replay the background fade.
            if (Model.FadeInBackground)
            {
                ((Storyboard)FindResource("FadeInBackground")).Begin();
                Model.FadeInBackground = false;
            }

            // The line animation runs only without the intro; with it, the lines stay put until a
            // display is chosen.
            if (!Model.ShowIntro)
            {
                AnimateDragLineMovements();
            }
        }

        private double MaxCanvasTopPositionOfEyeTracker
        {
            get
            {
                // The largest Canvas.Top at which the tracker still leaves the bottom margin: a
                // container of 600 with an 80-pixel tracker gives 600 − 80 − 150 = 370.
                return DragLinesContainer.ActualHeight - EyeTrackerRectangle.ActualHeight -
                       MarginFromEyeTrackerToBottomOfScreen;
            }
        }

        private double OffsetFromEyeTrackerTopToFlatPartOfEyeTracker
        {
            get
            {
                // Reads the cached field directly, so Model must have been read first, as
                // OnViewLoaded does. The result is 0 when LineIsOnSide, otherwise a quarter of the
                // tracker's height.
                if (_viewModel.LineIsOnSide)
                {
                    return 0;
                }
                return EyeTrackerRectangle.ActualHeight/4;
            }
        }

        private double OffsetFromEyeTrackerTopToDragLineTop
        {
            get
            {
                // Lines begin half the tracker's height below its top when LineIsOnSide, otherwise
                // a quarter down; an 80-pixel tracker gives 40 or 20.
                if (_viewModel.LineIsOnSide)
                {
                    return EyeTrackerRectangle.ActualHeight/2;
                }
                return EyeTrackerRectangle.ActualHeight/4;
            }
        }

        private void AnimateFlatEyeTrackerAndFadeOutScreen(Action completedAction)
        {
            const double animationMilliSeconds = 1000;
            var timeSpan = TimeSpan.FromMilliseconds(animationMilliSeconds);
            var duration = new Duration(timeSpan);
                
            double startFlatEyeTrackerLeft = (double)FlatEyeTrackerOnScreen.GetValue(Canvas.LeftProperty);
            double stopFlatEyeTrackerLeft = XToPixels(Model.TrackerLeft);
            var leftAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = startFlatEyeTrackerLeft,
                To = stopFlatEyeTrackerLeft,
                EasingFunction = new QuadraticEase {EasingMode = EasingMode.EaseInOut}
            };
            Storyboard.SetTarget(leftAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(leftAnimation,
                new PropertyPath(Canvas.LeftProperty));

            // The start width comes from ActualWidth, because Width may never have been set on the
            // flat tracker.
            var startFlatEyeTrackerWidth = (double)FlatEyeTrackerOnScreen.GetValue(ActualWidthProperty);
            var stopFlatEyeTrackerWidth = XToPixels(Model.TrackerWidth);
            var widthAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = startFlatEyeTrackerWidth,
                To = stopFlatEyeTrackerWidth,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(widthAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(widthAnimation,
                new PropertyPath(WidthProperty));

            var startCanvasTopPositionOfEyeTrackerValue = (double)FlatEyeTrackerOnScreen.GetValue(Canvas.TopProperty);
            // The tracker's new top is clamped so it keeps the bottom margin, and the flat picture
            // ends one offset below it. With start 390, offset 20 and max 370, the top stays 370
            // and the flat picture ends at 390, so it does not move vertically.
            var stopCanvasTopPositionOfEyeTrackerValue = Math.Min(
                startCanvasTopPositionOfEyeTrackerValue - OffsetFromEyeTrackerTopToFlatPartOfEyeTracker,
                MaxCanvasTopPositionOfEyeTracker);
            var canvasTopAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = startCanvasTopPositionOfEyeTrackerValue,
                To = stopCanvasTopPositionOfEyeTrackerValue + OffsetFromEyeTrackerTopToFlatPartOfEyeTracker,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(canvasTopAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(canvasTopAnimation, new PropertyPath(Canvas.TopProperty));

            var fadeOutScreenAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = 1.0,
                To = 0.0
            };
            Storyboard.SetTarget(fadeOutScreenAnimation, Screen);
            Storyboard.SetTargetProperty(fadeOutScreenAnimation,
                new PropertyPath(OpacityProperty));

            var storyboardMovingAndFadingOutTracker = new Storyboard
            {
                Children =
                {
                    leftAnimation,
                    widthAnimation,
                    canvasTopAnimation,
                    fadeOutScreenAnimation
                }
            };
            // The cross-fade resource storyboard is chained after all four animations, and
            // completedAction waits for the cross-fade to finish.
            storyboardMovingAndFadingOutTracker.Completed += (sender, args) =>
            {
                var fadingOutAndInTrackersStoryboard = (Storyboard) FindResource("FadeInOutEyeTrackers");
                fadingOutAndInTrackersStoryboard.Completed += (o, eventArgs) => completedAction();
                fadingOutAndInTrackersStoryboard.Begin();
            };

            // The real tracker and lines are placed at the end position before the animation
            // starts, so the cross-fade reveals them exactly under the flat picture's final place.
            PositionEyeTrackerAndDragLines(stopCanvasTopPositionOfEyeTrackerValue);
            storyboardMovingAndFadingOutTracker.Begin();
        }

        private void PositionEyeTrackerAndDragLines(double canvasTopProperty)
        {
            EyeTrackerRectangle.SetValue(Canvas.TopProperty, canvasTopProperty);
            // The lines start one offset below the tracker's top and stretch to the container's
            // bottom: top 370, offset 20 and container 600 put the lines at 390 with height 210.
            LeftLine.SetValue(Canvas.TopProperty, canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop);
            RightLine.SetValue(Canvas.TopProperty, canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop);
            LeftLine.SetValue(HeightProperty,
                DragLinesContainer.ActualHeight - (canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop));
            RightLine.SetValue(HeightProperty,
                DragLinesContainer.ActualHeight - (canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop));
        }

        private void AnimateDragLineMovements()
        {
            const double animationMilliSeconds = 1500;

            var timeSpan = TimeSpan.FromMilliseconds(animationMilliSeconds);
            var duration = new Duration(timeSpan);

            // Each line starts one hundredth of the width outside its target, left to the left and
            // right to the right, and eases back with a slight overshoot. Because these properties
            // write through to the view model, its fractions change while the animation runs, for
            // example from 0.29 to 0.30.
            var leftDragLineAnimation = CreateDragLineAnimation(Model.LeftLineXNormalized - 0.01,
                Model.LeftLineXNormalized,
                duration);
            Storyboard.SetTargetProperty(leftDragLineAnimation, new PropertyPath(LeftLineXMarginProperty));

            var rightDragLineAnimation = CreateDragLineAnimation(Model.RightLineXNormalized + 0.01,
                Model.RightLineXNormalized,
                duration);
            Storyboard.SetTargetProperty(rightDragLineAnimation, new PropertyPath(RightLineXMarginProperty));

            var storyboard = new Storyboard
            {
                Children = {leftDragLineAnimation, rightDragLineAnimation}
            };
            storyboard.Begin();
        }

        private DoubleAnimation CreateDragLineAnimation(double startValue, double stopValue, Duration duration)
        {
            var animation = new DoubleAnimation
            {
                Duration = duration,
                From = startValue,
                To = stopValue,
                EasingFunction = new BackEase {EasingMode = EasingMode.EaseInOut},
            };
            // Targets this control, where the margin dependency properties the animations drive
            // are declared.
            Storyboard.SetTarget(animation, this);
            return animation;
        }
    }
}
