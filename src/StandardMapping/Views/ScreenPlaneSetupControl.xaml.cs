/*
 * A WPF control in which the user drags two vertical lines, or the eye tracker shape between them
 * to move both at once, to mark where the tracker sits under the screen. The view model keeps line
 * positions as fractions of the control's width, and LeftLineX and RightLineX convert them to and
 * from pixels through ActualWidth. Window-level preview mouse handlers pick a drag target on
 * press, move it on each move, and release it on button up or when the mouse leaves. On load it
 * either plays intro animations or places the tracker and lines and then animates them. The two
 * dependency properties let storyboards animate the normalized positions, with their callbacks
 * writing each value into the model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.StandardMapping.ViewModels;

namespace Tobii.EyeX.Configuration.StandardMapping.Views
{
    /// <summary>
    /// Interaction logic for ScreenPlaneSetupControl.xaml
    /// </summary>
    public partial class ScreenPlaneSetupControl
    {
        /// <summary>
        /// Animation target for the left line; the value is a fraction of the control's width, and
        /// the change callback copies it into Model.LeftLineXNormalized.
        /// </summary>
        public static readonly DependencyProperty LeftLineXMarginProperty 
            = DependencyProperty.Register("LeftLineXMargin", typeof(double), typeof(ScreenPlaneSetupControl), new PropertyMetadata(default(double), LeftLineXMarginChanged));

        public static readonly DependencyProperty RightLineXMarginProperty
           = DependencyProperty.Register("RightLineXMargin", typeof(double), typeof(ScreenPlaneSetupControl), new PropertyMetadata(default(double), RightLineXMarginChanged));

        /// <summary>
        /// What a mouse press grabbed; Both means the eye tracker shape was pressed, so both lines
        /// move together.
        /// </summary>
        private enum LineSelected
        {
            None,
            Left,
            Right,
            Both
        }

        private ScreenPlaneSetupViewModel _viewModel;

        private LineSelected _lineSelectedForDrag;
        /// <summary>
        /// Pixels kept free below the eye tracker when computing its highest allowed Canvas.Top.
        /// </summary>
        private const double MarginFromEyeTrackerToBottomOfScreen = 150;

        public ScreenPlaneSetupControl()
        {
            InitializeComponent();
            // Assigned through the property so its setter also clears the Movement.IsMoving flag
            // on both lines.
            LineSelectedForDrag = LineSelected.None;

            this.Loaded += OnViewLoaded;
        }

        /// Convenience property
        public double DistanceBetweenLines { get { return RightLineX - LeftLineX; } }

        /// <summary>
        /// Enables IsMouseOver for eye tracker
        /// </summary>
        public bool IsMouseOverTracker { get; set; }
        /// <summary>
        /// Enables IsMouseOver for left line
        /// </summary>
        public bool IsMouseOverLeftLine { get; set; }
        /// <summary>
        /// Enables IsMouseOver for right line
        /// </summary>
        public bool IsMouseOverRightLine { get; set; }


        /// <summary>
        /// Pixel position is the normalized model value times ActualWidth, e.g. 0.25 in an 800 px
        /// wide control gives 200; the setter divides by the width again.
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
        /// The setter mirrors the state onto the lines: only Left or Right marks a line as moving,
        /// while Both and None leave both flags false.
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
        /// Distance from cursor to line captured at mouse down, so the line keeps its grip point
        /// instead of jumping to the cursor: line at 200, press at 195 gives 5, and a move to 260
        /// puts the line at 265.
        /// </summary>
        private double MouseToLeftLineHorizontalOffset
        {
            get;
            set;
        }
        private double MouseToRightLineHorizontalOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Ignores senders that are not this control and forwards the animated value straight to
        /// the model without pixel conversion.
        /// </summary>
        private static void LeftLineXMarginChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ScreenPlaneSetupControl screenPlaneSetupControl = dependencyObject as ScreenPlaneSetupControl;
            if (screenPlaneSetupControl != null)
            {
                screenPlaneSetupControl.Model.LeftLineXNormalized = (double) dependencyPropertyChangedEventArgs.NewValue;
            }
        }
        private static void RightLineXMarginChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ScreenPlaneSetupControl screenPlaneSetupControl = dependencyObject as ScreenPlaneSetupControl;
            if (screenPlaneSetupControl != null)
            {
                screenPlaneSetupControl.Model.RightLineXNormalized = (double)dependencyPropertyChangedEventArgs.NewValue;
            }
        }

        /// <summary>
        /// Caches the DataContext as the view model the first time it is not null; after that later
        /// DataContext changes are not picked up. Returns null while the DataContext is not that
        /// type.
        /// </summary>
        private ScreenPlaneSetupViewModel Model
        {
            get
            {
                _viewModel = _viewModel ?? DataContext as ScreenPlaneSetupViewModel;
                return _viewModel;
            }
        }

        /// <summary>
        /// LeftLineX gives pixels and XToNormalized divides them back, so the stored values are the
        /// model's fractions; the tracker specifications and aspect ratio are carried over from the
        /// old setup before Apply.
        /// </summary>
        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            MovingLinesScreenPlaneSetup oldScreenPlane = Model.MovingLinesScreenPlaneSetup;
            double leftLineX = XToNormalized(LeftLineX);
            double rightLineX = XToNormalized(RightLineX);
            Model.MovingLinesScreenPlaneSetup = new MovingLinesScreenPlaneSetup(oldScreenPlane.EyeTrackerSpecifications, oldScreenPlane.MonitorAspectRatio, leftLineX, rightLineX);
            Model.Apply();
        }

        /// <summary>
        /// The button is disabled so it cannot be clicked again while the animation runs; once the
        /// animation ends, the display is selected and the page animations are queued on the
        /// dispatcher.
        /// </summary>
        private void ThisDisplayButton_OnClick(object sender, RoutedEventArgs e)
        {
            var senderControl = sender as UIElement;
            if (senderControl != null)
            {
                senderControl.IsEnabled = false;
            }

            AnimateFlatEyeTrackerAndFadeOutScreen(() =>
            {
                Model.DisplaySelected();
                Dispatcher.InvokeAsync(RunPageLoadAnimations);
            });
        }

        /// <summary>
        /// The cursor is updated on every move, even when nothing is being dragged.
        /// </summary>
        private void WindowPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePositionInThisControl = e.GetPosition(this);
            SetMouseCursor(mousePositionInThisControl, e.LeftButton);

            if (LineSelectedForDrag == LineSelected.None)
            {
                return;
            }

            // With Both, each line uses its own offset, so the gap between the lines stays the
            // same while the tracker is dragged.
            if (LineSelectedForDrag == LineSelected.Left || LineSelectedForDrag == LineSelected.Both)
            {
                LeftLineX = mousePositionInThisControl.X + MouseToLeftLineHorizontalOffset;
            }
            if (LineSelectedForDrag == LineSelected.Right || LineSelectedForDrag == LineSelected.Both)
            {
                RightLineX = mousePositionInThisControl.X + MouseToRightLineHorizontalOffset;
            }
        }

        private void WindowPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            LineSelectedForDrag = LineSelected.None;
        }

        /// <summary>
        /// Checks run in order, so where they overlap the left line wins over the right, and either
        /// line wins over the tracker.
        /// </summary>
        private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var mouseCursorPosition = e.GetPosition(this);
            if (CursorIsOnLeftLine(mouseCursorPosition))
            {
                LineSelectedForDrag = LineSelected.Left;
                MouseToLeftLineHorizontalOffset = LeftLineX - mouseCursorPosition.X;
                return;
            }
            if (CursorIsOnRightLine(mouseCursorPosition))
            {
                LineSelectedForDrag = LineSelected.Right;
                MouseToRightLineHorizontalOffset = RightLineX - mouseCursorPosition.X;
                return;
            }
            if (CursorIsOnEyeTracker())
            {
                LineSelectedForDrag = LineSelected.Both;
                MouseToLeftLineHorizontalOffset = LeftLineX - mouseCursorPosition.X;
                MouseToRightLineHorizontalOffset = RightLineX - mouseCursorPosition.X;
                return;
            }
        }

        /// <summary>
        /// Ends any drag when the mouse leaves, so a button released outside the window does not
        /// leave a line attached to the cursor.
        /// </summary>
        private void WindowMouseLeave(object sender, MouseEventArgs e)
        {
            LineSelectedForDrag = LineSelected.None;
        }

        private double XToNormalized(double x)
        {
            return x / ActualWidth;
        }

        private double XToPixels(double x)
        {
            return x * ActualWidth;
        }

        /// <summary>
        /// While the button is held, the hover flags are not refreshed and the cursor only shows
        /// whether a drag is active; otherwise the flags are recomputed and any hover shows the
        /// resize cursor.
        /// </summary>
        private void SetMouseCursor(Point mouseCursorPosition, MouseButtonState leftButtonState)
        {
            if (leftButtonState == MouseButtonState.Pressed)
            {
                Cursor = (LineSelectedForDrag == LineSelected.None) ? Cursors.Arrow : Cursors.SizeWE;
                return;
            }

            IsMouseOverTracker = CursorIsOnEyeTracker();
            IsMouseOverLeftLine = CursorIsOnLeftLine(mouseCursorPosition);
            IsMouseOverRightLine = CursorIsOnRightLine(mouseCursorPosition);

            Cursor = (IsMouseOverLeftLine || IsMouseOverRightLine || IsMouseOverTracker) ? Cursors.SizeWE : Cursors.Arrow;
        }


        /// <summary>
        /// Hit zone is half the line's width on each side of its X and everything below the line's
        /// top, which is taken as ActualHeight minus the line's height.
        /// </summary>
        private bool CursorIsOnLeftLine(Point mouseCursorPosition)
        {
            return CursorIsOnLine(mouseCursorPosition, LeftLineX, LeftLine.ActualWidth / 2, ActualHeight - LeftLine.ActualHeight);
        }
        private bool CursorIsOnRightLine(Point mouseCursorPosition)
        {
            return CursorIsOnLine(mouseCursorPosition, RightLineX, RightLine.ActualWidth / 2, ActualHeight - RightLine.ActualHeight);
        }

        /// <summary>
        /// Example: lineX 200, width 5, lineY 300: point (203, 350) hits, while (206, 350) and
        /// (200, 290) miss.
        /// </summary>
        private static bool CursorIsOnLine(Point mouseCursorPosition, double lineX, double width, double lineY)
        {
            return Math.Abs(mouseCursorPosition.X - lineX) <= width && mouseCursorPosition.Y >= lineY;
        }

        private bool CursorIsOnEyeTracker()
        {
            return EyeTrackerRectangle.IsMouseOver;
        }

        /// <summary>
        /// In the designer it returns early, so no animations start and Model is not read.
        /// </summary>
        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The intro only fades in text; otherwise the tracker and lines are placed before the
            // animations begin.
            if (Model.ShowIntro)
            {
                RunPageLoadAnimations();
            }
            else
            {
                PositionTrackerAndRunPageLoadAnimations();
            }
        }

        private void PositionTrackerAndRunPageLoadAnimations()
        {
            if (EyeTrackerRectangle.ActualHeight.IsCloseToZero())
            {
                // Work around for a mysterious issue with height of the Eye Tracker being 0 on some setups
                EyeTrackerRectangle.SizeChanged += EyeTrackerRectangleOnSizeChanged;
            }
            else
            {
                // Places the tracker at its lowest allowed position, leaving the bottom margin
                // below it.
                PositionEyeTrackerAndDragLines(MaxCanvasTopPositionOfEyeTracker);
                RunPageLoadAnimations();
            }
        }

        private void EyeTrackerRectangleOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            if (sizeChangedEventArgs.HeightChanged)
            {
                // Unsubscribes before retrying, so this runs once per wait; if the height is still
                // near zero, the retry subscribes again.
                EyeTrackerRectangle.SizeChanged -= EyeTrackerRectangleOnSizeChanged;
                PositionTrackerAndRunPageLoadAnimations();
            }
        }

        /// <summary>
        /// Picks the intro or explaining text storyboard. The background fades in only once because
        /// the model flag is cleared, and the lines are nudged only when no intro is shown.
        /// </summary>
        private void RunPageLoadAnimations()
        {
            ((Storyboard)FindResource(Model.ShowIntro ? "FadeInIntroText" : "FadeInExplainingText")).Begin();
            ((Storyboard)FindResource("FadeInButtons")).Begin();
            if (Model.FadeInBackground)
            {
                ((Storyboard)FindResource("FadeInBackground")).Begin();
                Model.FadeInBackground = false;
            }

            if (!Model.ShowIntro)
            {
                AnimateDragLineMovements();
            }
        }

        /// <summary>
        /// Example: container 900 and tracker 60 give 900 - 60 - 150 = 690.
        /// </summary>
        private double MaxCanvasTopPositionOfEyeTracker
        {
            get { return DragLinesContainer.ActualHeight - EyeTrackerRectangle.ActualHeight - MarginFromEyeTrackerToBottomOfScreen; }
        }

        /// <summary>
        /// Reads the cached _viewModel field rather than Model, so Model must have been read before
        /// this is used.
        /// </summary>
        private double OffsetFromEyeTrackerTopToFlatPartOfEyeTracker
        {
            get
            {
                return _viewModel.LineIsOnSide ? 0 : EyeTrackerRectangle.ActualHeight / 4;
            }
        }

        /// <summary>
        /// Drag lines start half the tracker height below its top when LineIsOnSide, otherwise a
        /// quarter.
        /// </summary>
        private double OffsetFromEyeTrackerTopToDragLineTop
        {
            get
            {
                return _viewModel.LineIsOnSide ? EyeTrackerRectangle.ActualHeight / 2 : EyeTrackerRectangle.ActualHeight / 4;
            }
        }

        /// <summary>
        /// Runs four one-second animations together: the flat tracker slides to TrackerLeft, widens
        /// to TrackerWidth and shifts vertically while the screen fades out. The
        /// FadeInOutEyeTrackers resource storyboard then plays, and completedAction runs when it
        /// finishes.
        /// </summary>
        private void AnimateFlatEyeTrackerAndFadeOutScreen(Action completedAction)
        {
            var fadeOutAnimationDuration = TimeSpan.FromMilliseconds(1000);
            var duration = new Duration(fadeOutAnimationDuration);

            var moveAnimationFrom = (double) FlatEyeTrackerOnScreen.GetValue(Canvas.LeftProperty);
            var moveAnimationTo = XToPixels(Model.TrackerLeft);
            var moveAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = moveAnimationFrom,
                To = moveAnimationTo,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(moveAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(moveAnimation, new PropertyPath(Canvas.LeftProperty));

            var widthFrom = (double) FlatEyeTrackerOnScreen.GetValue(ActualWidthProperty);
            var widthTo = XToPixels(Model.TrackerWidth);
            var scaleHorizontalAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = widthFrom,
                To = widthTo,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(scaleHorizontalAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(scaleHorizontalAnimation, new PropertyPath(WidthProperty));

            var topFrom = (double) FlatEyeTrackerOnScreen.GetValue(Canvas.TopProperty);
            var offsetToFlatPart = OffsetFromEyeTrackerTopToFlatPartOfEyeTracker;
            // The target top is clamped to the lowest allowed position: topFrom 700 with offset 15
            // gives 685 (under 690), so topNew is back at 700; topFrom 720 gives 705, clamped to
            // 690, so topNew is 705.
            var topTo = Math.Min(topFrom - offsetToFlatPart, MaxCanvasTopPositionOfEyeTracker);
            var topNew = topTo + offsetToFlatPart;
            var moveVerticalAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = topFrom,
                To = topNew,
                EasingFunction = new QuadraticEase {EasingMode = EasingMode.EaseInOut}
            };
            Storyboard.SetTarget(moveVerticalAnimation, FlatEyeTrackerOnScreen);
            Storyboard.SetTargetProperty(moveVerticalAnimation, new PropertyPath(Canvas.TopProperty));

            var fadeScreenAnimation = new DoubleAnimation
            {
                Duration = duration,
                From = 1,
                To = 0
            };
            Storyboard.SetTarget(fadeScreenAnimation, Screen);
            Storyboard.SetTargetProperty(fadeScreenAnimation, new PropertyPath(OpacityProperty));

            var storyBoard = new Storyboard { Children = { moveAnimation, scaleHorizontalAnimation, moveVerticalAnimation, fadeScreenAnimation } };
            storyBoard.Completed += (sender, args) =>
            {
                var fadeInOut = (Storyboard)FindResource("FadeInOutEyeTrackers");
                fadeInOut.Completed += (o, eventArgs) =>
                {
                    completedAction.Invoke();
                };
                fadeInOut.Begin();
            };

            // The real tracker and lines are moved to their final place before the storyboard
            // starts, beneath the flat tracker being animated.
            PositionEyeTrackerAndDragLines(topTo);

            storyBoard.Begin();
        }

        /// <summary>
        /// Lines begin at the tracker's top plus the offset and reach the container's bottom:
        /// container 900, top 690 and offset 30 give a line top of 720 and a height of 180.
        /// </summary>
        private void PositionEyeTrackerAndDragLines(double canvasTopProperty)
        {
            EyeTrackerRectangle.SetValue(Canvas.TopProperty, canvasTopProperty);
            LeftLine.SetValue(Canvas.TopProperty, canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop);
            RightLine.SetValue(Canvas.TopProperty, canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop);
            LeftLine.SetValue(FrameworkElement.HeightProperty, DragLinesContainer.ActualHeight - (canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop));
            RightLine.SetValue(FrameworkElement.HeightProperty, DragLinesContainer.ActualHeight - (canvasTopProperty + OffsetFromEyeTrackerTopToDragLineTop));
        }

        /// <summary>
        /// Each line starts 0.01 of the width further out (left lower, right higher) and settles on
        /// its model value over 1.5 s. The values go through the dependency properties, whose
        /// callbacks write the model.
        /// </summary>
        private void AnimateDragLineMovements()
        {
            var lineMovementAnimationDuration = TimeSpan.FromMilliseconds(1500);
            var duration = new Duration(lineMovementAnimationDuration);

            var moveLeftLineAnimation = CreateDragLineAnimation(Model.LeftLineXNormalized-0.01, Model.LeftLineXNormalized, duration);
            Storyboard.SetTargetProperty(moveLeftLineAnimation, new PropertyPath(LeftLineXMarginProperty));

            var moveRightLineAnimation = CreateDragLineAnimation(Model.RightLineXNormalized+0.01, Model.RightLineXNormalized, duration);
            Storyboard.SetTargetProperty(moveRightLineAnimation, new PropertyPath(RightLineXMarginProperty));

            var storyBoard = new Storyboard { Children = { moveLeftLineAnimation, moveRightLineAnimation } };
            storyBoard.Begin();
        }

        /// <summary>
        /// Targets this control so the property paths resolve to its LeftLineXMargin and
        /// RightLineXMargin properties.
        /// </summary>
        private DoubleAnimation CreateDragLineAnimation(double startValue, double stopValue, Duration duration)
        {
            var animation = new DoubleAnimation
            {
                Duration = duration,
                From = startValue,
                To = stopValue,
            };
            animation.EasingFunction = new BackEase { EasingMode = EasingMode.EaseInOut };
            Storyboard.SetTarget(animation, this);
            return animation;
        }
    }
}
