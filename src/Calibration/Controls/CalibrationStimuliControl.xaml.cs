/*
 * Draws a calibration target (a grid holding an ellipse, an inner dot and a cross) and animates it
 * to each position written to StimuliPosition. Positions are given as fractions of the control's
 * actual width and height. The coerce callback on that property compares the new point with the
 * remembered last point and starts one of three storyboards: a first point appears at the centre
 * and glides out after half a second, a repeated point re-runs the shrink in place, and any other
 * point moves from the old position to the new one. Each path ends with the shared
 * shrink-and-focus sequence. On completion the control runs StimuliActivatedCommand, raises
 * StimuliActivated and starts pulsing, and pulsing is stopped again when the next position
 * arrives. Reset forgets the last point, so the next position is treated as a first one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Calibration.Views;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Tobii.EyeX.Configuration.Calibration.Controls
{
    /// <summary>
    /// Interaction logic for CalibrationStimuliControl.xaml
    /// </summary>
    public partial class CalibrationStimuliControl
    {
        /// <summary>
        /// Full size of the target in device-independent units. Margins are computed as (51 - d)/2,
        /// so 51 minus both margins equals d.
        /// </summary>
        private const int StimuliDefaultSize = 51;
        /// <summary>
        /// Height that CrossHorizontal's animation grows it to during the shrink and then snaps
        /// back from.
        /// </summary>
        public const double CrossSize = 10;

        /// <summary>
        /// Timing of a move: the glide takes 0.6 s and the 200 ms pause follows. Then comes the 0.4
        /// s shrink, then 0.01 s TransformDuration steps that snap the final size and colours. A
        /// moved target therefore activates about 1.21 s after the move starts.
        /// </summary>
        private static readonly Duration MoveDuration = TimeSpan.FromSeconds(0.6);
        private static readonly Duration ShrinkDuration = TimeSpan.FromSeconds(0.4);
        private static readonly Duration TransformDuration = TimeSpan.FromSeconds(0.01);
        private static readonly Duration AfterMovePauseDuration = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Built when _dot loads and begun in ActivateStimuli; it is null until _dot has loaded.
        /// </summary>
        private Storyboard _storyboardPulsate;
        /// <summary>
        /// Last position in relative coordinates, not canvas coordinates; null means the next
        /// position is handled as the first and starts from the centre.
        /// </summary>
        private Point? _lastPoint;

        public CalibrationStimuliControl()
        {
            InitializeComponent();

            // Setting it here fires StimuliSizeChanged, because the registered default is 0, which
            // sets the grid's width to 51.
            StimuliSize = StimuliDefaultSize;
            // Each fill gets its own clone, so the colour animations on Fill.Color change only
            // this control's copy and not the shared resource brush.
            _ellipse.Fill = ((Brush) FindResource("CalibrationDotBrush")).Clone();
            _dot.Fill = ((Brush) FindResource("DarkThemeBackgroundBrush")).Clone();
            CrossHorizontal.Fill = ((Brush) FindResource("CalibrationBackgroundBrush")).Clone();
            CrossVertical.Fill = ((Brush)FindResource("CalibrationBackgroundBrush")).Clone();

            // Need to create the pulsating animation when the content is loaded, since we need the original, unstreatch size
            _dot.Loaded += (sender, args) => CreatePulsatingAnimation();
        }

        #region Dependency Properties

        /// <summary>
        /// Registered with a coerce callback rather than a changed callback. WPF runs coercion on
        /// every SetValue, even with an equal value, which is what lets a repeated point trigger
        /// the stay-in-place animation.
        /// </summary>
        public static readonly DependencyProperty StimuliPositionProperty = DependencyProperty.Register(
            "StimuliPosition", typeof (Point?), typeof (CalibrationStimuliControl),
            new PropertyMetadata(null, null, BeforeStimuliPositionChanged));

        public Point StimuliPosition
        {
            get { return (Point) GetValue(StimuliPositionProperty); }
            set { SetValue(StimuliPositionProperty, value); }
        }

        /// <summary>
        /// Changes resize the grid through StimuliSizeChanged; half of the value is also subtracted
        /// from each converted position so the grid centres on it.
        /// </summary>
        public static readonly DependencyProperty StimuliSizeProperty = DependencyProperty.Register(
            "StimuliSize",
            typeof (int), typeof (CalibrationStimuliControl), new PropertyMetadata(StimuliSizeChanged));

        public int StimuliSize
        {
            get { return (int) GetValue(StimuliSizeProperty); }
            set { SetValue(StimuliSizeProperty, value); }
        }

        /// <summary>
        /// Optional; when null, only the StimuliActivated event reports activation.
        /// </summary>
        public static readonly DependencyProperty StimuliActivatedCommandProperty = DependencyProperty.Register(
            "StimuliActivatedCommand", typeof (ICommand), typeof (CalibrationStimuliControl), new PropertyMetadata(null));

        public ICommand StimuliActivatedCommand
        {
            get { return (ICommand) GetValue(StimuliActivatedCommandProperty); }
            set { SetValue(StimuliActivatedCommandProperty, value); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Starts with an empty delegate, so raising it needs no subscribers.
        /// </summary>
        public event EventHandler StimuliActivated = delegate { };

        #endregion

        #region Public Methods

        /// <summary>
        /// Only clears the remembered point; it stops no running storyboard and does not hide the
        /// grid, so the next position animates in from the centre.
        /// </summary>
        public void Reset()
        {
            _lastPoint = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Async void so the 500 ms delay does not block the UI thread. The grid is placed at the
        /// centre and made visible before the delay, then moved to startPoint.
        /// </summary>
        private static async void BeginFirstPointAnimation(CalibrationStimuliControl control, Point startPoint)
        {
            var middlePoint = ConvertRelativePointToAbsolute(new Point(0.5, 0.5), control.ActualWidth, control.ActualHeight,
                control.StimuliSize);

            control._grid.SetValue(Canvas.LeftProperty, middlePoint.X);
            control._grid.SetValue(Canvas.TopProperty, middlePoint.Y);
            control._grid.SetValue(UIElement.VisibilityProperty, Visibility.Visible);

            await Task.Delay(500);

            // Passing true skips the margin and colour reset steps that a move between two points
            // adds.
            BeginMoveToPointAnimation(control, middlePoint, startPoint, true);
        }

        private static void BeginMoveToPointAnimation(CalibrationStimuliControl control, Point oldPoint, Point newPoint,
            bool isStartingCalibration)
        {
            var calibrationDotBrush = (SolidColorBrush) control.FindResource("CalibrationDotBrush");
            // The dot's small size in DIU, derived from the ellipse's MinHeight taken as a
            // fraction of the canvas width; here only the reset branch below uses it.
            var targetDotDiuSize = FindStimuliSizeInDiuPixels(control,
                new Vector(control.BgCanvas.ActualWidth, control.BgCanvas.ActualHeight),
                control._ellipse.MinHeight);
            var story = new Storyboard();

            var beginTime = TimeSpan.FromSeconds(0);
            var colorAnimationDuration = TimeSpan.FromSeconds(0);
            // Between points the ellipse still has the shrunken margin from the last activation.
            // Its margin therefore animates back to 0 over the move, while zero-length animations
            // set fill to the dot colour and stroke to transparent.
            if (!isStartingCalibration)
            {
                var thicknessStory = AnimationHelpers.CreateThicknessAnimationStoryboard(control._ellipse,
                    FrameworkElement.MarginProperty,
                    (StimuliDefaultSize - targetDotDiuSize)/2, 0,
                    MoveDuration.TimeSpan, false);

                story.Children.Add(thicknessStory);

                var colorStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                    new PropertyPath("(Shape.Fill).(SolidColorBrush.Color)"),
                    calibrationDotBrush.Color, calibrationDotBrush.Color,
                    colorAnimationDuration, false, beginTime);
                var borderStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                    new PropertyPath("(Stroke).(SolidColorBrush.Color)"),
                    Colors.Transparent, Colors.Transparent, colorAnimationDuration, false, beginTime);

                story.Children.Add(colorStory);
                story.Children.Add(borderStory);
            }

            var leftStory = AnimationHelpers.CreateDoubleAnimationStoryboard(control._grid, Canvas.LeftProperty,
                oldPoint.X, newPoint.X,
                MoveDuration, false, beginTime, new QuadraticEase {EasingMode = EasingMode.EaseInOut});
            var topStory = AnimationHelpers.CreateDoubleAnimationStoryboard(control._grid, Canvas.TopProperty, oldPoint.Y,
                newPoint.Y,
                MoveDuration, false, beginTime, new QuadraticEase {EasingMode = EasingMode.EaseInOut});

            story.Children.Add(leftStory);
            story.Children.Add(topStory);

            // Shrink starts 0.8 s in: the 0.6 s move plus the 0.2 s pause.
            var afterMovePauseBeginTime = beginTime + MoveDuration.TimeSpan + AfterMovePauseDuration.TimeSpan;
            AddShrinkAndFocusAnimation(control, story, afterMovePauseBeginTime);

            // Completed fires once every child, including the shrink sequence, has finished; only
            // then are the command, event and pulse triggered.
            story.Completed += (sender, args) => control.ActivateStimuli();

            // Not begun as controllable; the next position's storyboard takes over the same
            // properties when it begins.
            story.Begin(control);
        }

        private void ActivateStimuli()
        {
            OnStimuliActivated();
            // Begun as controllable (second argument true) so BeforeStimuliPositionChanged can
            // Stop it on _ellipse.
            _storyboardPulsate.Begin(_ellipse, true);
        }

        /// <summary>
        /// Used when the same relative point is set again. Zero-length animations snap the margin
        /// back to 0 and reset fill and stroke. The usual shrink then runs from 0.8 s, the same
        /// delay a move would have even though nothing moves.
        /// </summary>
        private static void BeginStayAtSamePointAnimation(CalibrationStimuliControl control)
        {
            var calibrationDotBrush = (SolidColorBrush) control.FindResource("CalibrationDotBrush");
            var story = new Storyboard();

            var beginTime = TimeSpan.FromSeconds(0);
            var shrinkDuration = TimeSpan.FromSeconds(0);

            var thicknessStory = AnimationHelpers.CreateThicknessAnimationStoryboard(control._ellipse,
                FrameworkElement.MarginProperty,
                0, 0,
                shrinkDuration, false);

            story.Children.Add(thicknessStory);

            var colorStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                new PropertyPath("(Shape.Fill).(SolidColorBrush.Color)"),
                calibrationDotBrush.Color, calibrationDotBrush.Color, shrinkDuration, false, beginTime);
                
            var borderStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                new PropertyPath("(Stroke).(SolidColorBrush.Color)"),
                Colors.Transparent, Colors.Transparent, shrinkDuration, false, beginTime);

            story.Children.Add(colorStory);
            story.Children.Add(borderStory);

            var afterMovePauseBeginTime = beginTime + MoveDuration.TimeSpan + AfterMovePauseDuration.TimeSpan;
            AddShrinkAndFocusAnimation(control, story, afterMovePauseBeginTime);

            story.Completed += (sender, args) => control.ActivateStimuli();

            story.Begin(control);
        }

        /// <summary>
        /// Only appends children to story; the caller begins it. From startTime the ellipse margin
        /// grows over 0.4 s, shrinking it to 1.5 times the dot size, while CrossHorizontal gets the
        /// background fill and grows to CrossSize. At startTime + 0.4 s, 0.01 s steps snap the
        /// ellipse to the dot size, return the cross height to 0, set the fill and turn on the
        /// border colour.
        /// </summary>
        private static void AddShrinkAndFocusAnimation(CalibrationStimuliControl control, Storyboard story,
            TimeSpan startTime)
        {
            var calibrationBackgroundBrush = (SolidColorBrush)control.FindResource("CalibrationBackgroundBrush");
            var calibrationDotBorderBrush = (SolidColorBrush)control.FindResource("CalibrationDotBorderBrush");
            var calibrationDotBrush = (SolidColorBrush)control.FindResource("CalibrationDotBrush");
            var targetDotDiuSize = FindStimuliSizeInDiuPixels(control,
                new Vector(control.BgCanvas.ActualWidth, control.BgCanvas.ActualHeight),
                control._ellipse.MinHeight);

            var colorSinglePointDuration = TimeSpan.FromSeconds(0);
            // Example: a 13-DIU dot gives 19.5, so the shrink ends at a margin of (51 - 19.5)/2 =
            // 15.75 and then snaps to (51 - 13)/2 = 19.
            var targetDotDiuSizeMargin = targetDotDiuSize * 1.5;
            var afterShrinkBeginTime = startTime + ShrinkDuration.TimeSpan;

            var thicknessStory = AnimationHelpers.CreateThicknessAnimationStoryboard(control._ellipse,
                FrameworkElement.MarginProperty,
                0, (StimuliDefaultSize - targetDotDiuSizeMargin) / 2,
                ShrinkDuration.TimeSpan, false, startTime, new QuadraticEase { EasingMode = EasingMode.EaseOut });

            // Zero duration, so the cross fill jumps to the background colour the moment the
            // shrink starts.
            var hideCrossStory = AnimationHelpers.CreateColorAnimationStoryboard(control.CrossHorizontal,
                new PropertyPath("(Shape.Fill).(SolidColorBrush.Color)"),
                Colors.Transparent, calibrationBackgroundBrush.Color, colorSinglePointDuration, false,
                startTime);
            var hideCrossVerticalStory = AnimationHelpers.CreateDoubleAnimationStoryboard(control.CrossHorizontal,
                FrameworkElement.HeightProperty,  0, CrossSize,
                ShrinkDuration.TimeSpan, false, startTime, new QuadraticEase { EasingMode = EasingMode.EaseOut });

            var showCrossStory = AnimationHelpers.CreateDoubleAnimationStoryboard(control.CrossHorizontal,
                FrameworkElement.HeightProperty, CrossSize, 0,
                TransformDuration, false, afterShrinkBeginTime);

            // dot color transition, static dot
            var colorStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                new PropertyPath("(Shape.Fill).(SolidColorBrush.Color)"),
                calibrationDotBrush.Color, calibrationDotBrush.Color, TransformDuration, false,
                afterShrinkBeginTime);
            var marginStory = AnimationHelpers.CreateThicknessAnimationStoryboard(control._ellipse,
                FrameworkElement.MarginProperty,
                (StimuliDefaultSize - targetDotDiuSizeMargin) / 2, (StimuliDefaultSize - targetDotDiuSize) / 2,
                TransformDuration.TimeSpan, false, afterShrinkBeginTime);
            var borderColorStory = AnimationHelpers.CreateColorAnimationStoryboard(control._ellipse,
                new PropertyPath("(Stroke).(SolidColorBrush.Color)"),
                Colors.Transparent,
                calibrationDotBorderBrush.Color, TransformDuration, false, afterShrinkBeginTime);

            story.Children.Add(thicknessStory);
            story.Children.Add(hideCrossStory);
            story.Children.Add(hideCrossVerticalStory);
            story.Children.Add(showCrossStory);
            story.Children.Add(colorStory);
            story.Children.Add(marginStory);
            story.Children.Add(borderColorStory);
        }

        /// <summary>
        /// Turns a size given as a fraction of the canvas width into DIU, rounded to an odd whole
        /// number of device pixels. The canvas size is transformed to device pixels when the
        /// control has a presentation source; otherwise DIU are used as pixels. Only the width and
        /// the X of the converted point are used.
        /// </summary>
        private static double FindStimuliSizeInDiuPixels(UserControl control, Vector screenPixelDimensions, double normalizedStimuliSize)
        {
            // Calculate display size in pixels
            var pixels = new Size(screenPixelDimensions.X, screenPixelDimensions.Y);
            var presentationSource = PresentationSource.FromVisual(control);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                pixels = (Size) presentationSource.CompositionTarget.TransformToDevice.Transform(screenPixelDimensions);
            }

            // Rounds to the nearest odd pixel count: a width of 1920 px and a size of 0.02 give
            // 38.4, then (37.4)/2 = 18.7, which rounds to 19, so 39 px.
            var stimuliInPixels = Math.Round((pixels.Width*normalizedStimuliSize - 1)/2)*2 + 1;
            var stimuliInDiu = ScreenManager.PixelsToDiu(Window.GetWindow(control), new Point(stimuliInPixels, 0));

            return stimuliInDiu.X;
        }

        /// <summary>
        /// Turns fractions of the given width and height into the top-left corner of a StimuliSize
        /// box centred on that point. For example, (0.5, 0.5) on 1920×1080 with size 51 gives
        /// (934.5, 514.5).
        /// </summary>
        private static Point ConvertRelativePointToAbsolute(Point relativePoint, double actualWidth, double actualHeight,
            int stimuliSize)
        {
            return new Point
            {
                X = relativePoint.X*actualWidth - stimuliSize*1d/2,
                Y = relativePoint.Y*actualHeight - stimuliSize*1d/2
            };
        }

        #endregion

        #region Dependency Property Callbacks

        /// <summary>
        /// Returns the value unchanged every time; it only picks and starts an animation. Null
        /// points and senders of another type pass through without animating.
        /// </summary>
        private static object BeforeStimuliPositionChanged(DependencyObject sender, object value)
        {
            var newPoint = value as Point?;
            if (newPoint == null)
            {
                return value;
            }

            var control = sender as CalibrationStimuliControl;

            if (control == null)
            {
                return value;
            }

            // Pulsing from the previous activation is stopped before any new storyboard starts.
            if (control._storyboardPulsate != null)
            {
                control._storyboardPulsate.Stop(control._ellipse);
            }

            // Both points are converted with the current ActualWidth and ActualHeight, since
            // _lastPoint is kept in relative units.
            var newPointAbs = ConvertRelativePointToAbsolute(newPoint.Value, control.ActualWidth, control.ActualHeight, control.StimuliSize);

            if (control._lastPoint == null)
            {
                BeginFirstPointAnimation(control, newPointAbs);
            }
            else if (newPoint.Value.Equals(control._lastPoint.Value))
            {
                // Equality is exact, per component, on the relative points.
                BeginStayAtSamePointAnimation(control);
            }
            else
            {
                var oldPointAbs = ConvertRelativePointToAbsolute(control._lastPoint.Value, control.ActualWidth, control.ActualHeight, control.StimuliSize);

                BeginMoveToPointAnimation(control, oldPointAbs, newPointAbs, false);
            }

            // Stored only after the branch is chosen, so the comparison above sees the previous
            // point.
            control._lastPoint = newPoint;

            return value;
        }

        /// <summary>
        /// Keeps the grid width equal to StimuliSize whenever the property changes, including the
        /// 51 set in the constructor.
        /// </summary>
        private static void StimuliSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as CalibrationStimuliControl;
            if (control == null)
            {
                return;
            }

            control._grid.Width = (int) e.NewValue;
        }

        #endregion

        #region Event Raisers

        /// <summary>
        /// The command runs first, with a null parameter and only when CanExecute(null) is true;
        /// the event is raised afterwards regardless of the command.
        /// </summary>
        private void OnStimuliActivated()
        {
            if (StimuliActivatedCommand != null && StimuliActivatedCommand.CanExecute(null))
            {
                StimuliActivatedCommand.Execute(null);
            }

            var handler = StimuliActivated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region Callbacks registration

        /// <summary>
        /// Runs from _dot's Loaded handler. Width and height are divided by their device-pixel
        /// size: at 150% scaling a 10-unit width maps to 15 device pixels and becomes 10/15 ≈ 0.67,
        /// and without a presentation source both become 1. The storyboard fades the dot's opacity
        /// from 0 to 1 and the ellipse stroke from the border colour to the dot colour, each over
        /// 300 ms.
        /// </summary>
        private void CreatePulsatingAnimation()
        {
            var calibrationDotBrush = (SolidColorBrush)FindResource("CalibrationDotBrush");
            var calibrationDotBorderBrush = (SolidColorBrush)FindResource("CalibrationDotBorderBrush");           

            var durationSinglePulse = TimeSpan.FromMilliseconds(300);            

            // Remove dpi scaling from animated parameters to make them perform better.
            var targetDpi = new Size(_dot.Width, _dot.Height);
            var presentationSource = PresentationSource.FromVisual(_dot);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                targetDpi = (Size)presentationSource.CompositionTarget.TransformToDevice.Transform(new Vector(_dot.Width, _dot.Height));
            }
            _dot.Width /= targetDpi.Width;
            _dot.Height /= targetDpi.Height;

            _storyboardPulsate = new Storyboard();
            var storyboardPulsateShrink = AnimationHelpers.CreateColorAnimationStoryboard(_ellipse,
                new PropertyPath("(Stroke).(SolidColorBrush.Color)"),
                    calibrationDotBorderBrush.Color, calibrationDotBrush.Color, durationSinglePulse, true);            
            var ellipseAnimation = AnimationHelpers.CreateDoubleAnimationStoryboard(_dot,
                UIElement.OpacityProperty,
                0, 1, durationSinglePulse, true);
            _storyboardPulsate.Children.Add(ellipseAnimation);
            _storyboardPulsate.Children.Add(storyboardPulsateShrink);
        }

        #endregion
    }
}
