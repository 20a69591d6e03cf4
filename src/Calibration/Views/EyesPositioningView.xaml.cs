/*
 * An eye-positioning screen that places the LeftEye and RightEye controls from the model's
 * relative positions and lets the user move on by key, mouse or gamepad. Activate runs when the
 * data context changes or the view becomes visible; it detects a gamepad, binds input handlers on
 * the host window and plays the entry animation. Accepted input, or the model's MoveForwardEvent,
 * runs a blink and sometimes an exit animation, then calls MoveForward on the model, and input is
 * unbound so it cannot start this again. While the view is loaded, the host window is pushed back
 * to the foreground whenever it is deactivated.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using Common.Timers;
    using Microsoft.Win32;
    using SharpDX.XInput;
    using Tobii.EyeX.Common.Extensions;
    using ViewModels;
    using Controller = SharpDX.XInput.Controller;

    public partial class EyesPositioningView
    {
        /// <summary>
        /// The first connected XInput controller found by CheckForGamepads, or null.
        /// </summary>
        private Controller _gamepad;
        private EyesPositioningViewModel _model;
        /// <summary>
        /// Key from the last KeyDown; a KeyUp counts only when it releases this same key, so a
        /// release whose press was not seen here is ignored.
        /// </summary>
        private Key _lastPressedKey;
        /// <summary>
        /// Guards Activate and DeActivate, so input is bound only once per activation.
        /// </summary>
        private bool _actived;
        private DispatcherTimer _controllerTimer;
        /// <summary>
        /// The last gamepad state, compared on each poll; a changed PacketNumber means the
        /// controller reported new input.
        /// </summary>
        private State _previousState;

        public EyesPositioningView()
        {
            ResourceDictionaryResolver.ResolveStyles();
            InitializeComponent();

            DataContextChanged += EyesPositioningView_DataContextChanged;
            Loaded += OnLoaded;
            // The static event would keep the view alive, so it is held only while loaded.
            Unloaded += (s, e) => { SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch; };
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SetTrackBoxToGoldenRatio();

            var window = Window.GetWindow(this);
            if(window != null)
            {
                // Kept in a variable so the same delegate can be removed from Deactivated on
                // unload.
                EventHandler deactivatedDelegate = (a, d) => { SetForeground(window, "Deactivated"); };

                Unloaded += (s, e) =>
                            {
                                window.Deactivated -= deactivatedDelegate;
                            };

                SetForeground(window, "Loaded");

                window.Deactivated += deactivatedDelegate;
            }
        }

        /// <summary>
        /// Waits 100 ms, then brings the window to the front unless the foreground window already
        /// belongs to this window's process; the outcome is logged with the window handle in hex.
        /// </summary>
        private static async void SetForeground(Window window, string logEventName)
        {
            var user32 = new Tobii.EyeX.Common.Interop.User32();
            var windowHandle = window.GetHandle();

            uint windowProcessId;
            user32.GetWindowThreadProcessId(windowHandle, out windowProcessId);
            var result = await Task.Delay(100).ContinueWith(_ =>
            {
                IntPtr foregroundWindow = user32.GetForegroundWindow();
                uint foregroundProcessId;
                user32.GetWindowThreadProcessId(foregroundWindow, out foregroundProcessId);

                if(windowProcessId == foregroundProcessId)
                {
                    window.LogDebug($"Window '{logEventName}', SetTopmostStatus: IGNORE - same process");
                    return false;
                }

                return user32.SetForegroundWindow(windowHandle);
            });
            window.LogDebug($"Window '{logEventName}', SetTopmostStatus: {result}, (0x{(long)windowHandle:X2})");
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            var sessionSwitchReason = e.Reason;
            if(sessionSwitchReason == SessionSwitchReason.SessionLock)
            {
                _model?.Cancel();
            }
        }

        private void SetTrackBoxToGoldenRatio()
        {
            // Sizes the middle grid cell: for an ActualHeight of 900 the row gets 400 and the
            // column gets 400 × 1.618, which truncates to 647.
            int newHeight = (int)(ActualHeight / 2.25);
            int newWidth = (int)(newHeight * 1.618);
            MainContentGrid.RowDefinitions[1].Height = new GridLength(newHeight);
            MainContentGrid.ColumnDefinitions[1].Width = new GridLength(newWidth);
        }

        private static Point ConvertRelativePointToAbsolute(Point relativePoint, double actualWidth, double actualHeight, int stimuliSize)
        {
            // Scales the relative point to the canvas and subtracts half the element size to
            // centre it: (0.5, 0.25) on an 800×600 canvas with size 40 gives (380, 130).
            return new Point
                   {
                       X = relativePoint.X * actualWidth - stimuliSize * 1.0 / 2,
                       Y = relativePoint.Y * actualHeight - stimuliSize * 1.0 / 2
                   };
        }

        private void EyesPositioningView_KeyUp(object sender, KeyEventArgs e)
        {
            // Moves forward only on the release of the key pressed last; the stored press is
            // cleared either way.
            if (_lastPressedKey == e.Key)
                if (TryMoveForward(false))
                    e.Handled = true;

            _lastPressedKey = Key.None;
        }

        private bool TryMoveForward(bool force)
        {
            if (_model != null)
            {
                // force skips the model's own checks; it is used when the model itself raised
                // MoveForwardEvent.
                if (force || _model.CanMoveForward || _model.IsAlwaysClosable)
                {
                    ApplyExitAnimationAndMoveForward();
                    // Input is unbound right after the exit starts, so more keys, clicks or
                    // gamepad releases cannot start it again.
                    UnbindKeyAndMouseEvents();
                    return true;
                }
            }
            return false;
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
           TryMoveForward(false);
        }

        private void EyesPositioningView_KeyDown(object sender, KeyEventArgs e)
        {
            _lastPressedKey = e.Key;
        }

        private void BindPositionToEyeControl(FrameworkElement eyeControl, Point? position)
        {
            if(position == null)
            {
                eyeControl.Visibility = Visibility.Hidden;
                return;
            }

            eyeControl.Visibility = Visibility.Visible;
            var absolutePosition = ConvertRelativePointToAbsolute(position.Value, MainContentCanvas.ActualWidth, MainContentCanvas.ActualHeight, (int)eyeControl.Width);
            Canvas.SetLeft(eyeControl, absolutePosition.X);
            Canvas.SetTop(eyeControl, absolutePosition.Y);
        }

        private void ApplyExitAnimationAndMoveForward()
        {
            RunBlinkAnimation(() =>
                      {
                          // When the model is always closable, the exit animation is skipped and
                          // the model moves on right after the blink.
                          if (_model.IsAlwaysClosable)
                          {
                              _model.MoveForward();
                              return;
                          }

                          var exitAnimation = (Storyboard)FindResource("ExitAnimation");
                          exitAnimation.Completed += (sender, args) =>
                              {
                                  _model.MoveForward();
                              };
                          exitAnimation.Begin();

                      });
        }

        private void EyesPositioningView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldModel = e.OldValue as EyesPositioningViewModel;
            if(oldModel != null)
            {
                oldModel.PropertyChanged -= _model_PropertyChanged;
                oldModel.MoveForwardEvent -= MoveForward;
            }
            _model = e.NewValue as EyesPositioningViewModel;
            if(_model != null)
            {
                _model.PropertyChanged += _model_PropertyChanged;
                _model.MoveForwardEvent += MoveForward;
            }
            // Activate does nothing if the view is already active or if the new context is not an
            // EyesPositioningViewModel.
            Activate();
        }

        private void MoveForward(object sender, EventArgs e)
        {
            // Queues the forced move on the view's dispatcher, so it runs on the UI thread
            // whichever thread raised the event.
            this.Dispatcher.BeginInvoke(
                new Action(() =>
                           {
                               TryMoveForward(true);
                           }));
        }

        private void BindKeyAndMouseEvents()
        {
            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            // Handlers go on the host window, the key ones on its Preview events, so input is seen
            // wherever focus sits inside the window.
            window.PreviewKeyUp += EyesPositioningView_KeyUp;
            window.PreviewKeyDown += EyesPositioningView_KeyDown;
            window.MouseUp += OnMouseUp;

            if (_gamepad != null)
            {
                // Seeds the poll baseline with the controller's current state; the timer then
                // checks every 100 ms.
                _previousState = _gamepad.GetState();
                _controllerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                _controllerTimer.Tick += OnGamepadButtonDown;
                _controllerTimer.StartTimer();
            }
        }

        private void OnGamepadButtonDown(object sender, EventArgs e)
        {
            State state;
            // A controller unplugged since the last tick has no state to read.
            if (!_gamepad.GetState(out state))
            {
                return;
            }

            if (state.PacketNumber != _previousState.PacketNumber)
            {
                // Acts on release: it fires when every button is up and some were down in the
                // previous state, as when A is held and then let go.
                if (state.Gamepad.Buttons == 0 && _previousState.Gamepad.Buttons != 0)
                {
                    TryMoveForward(false);
                    _model?.HandleGamePadEvent("calibration.gamepad.used");
                }

                // The baseline updates on every new packet, whether or not it was a release.
                _previousState = state;
            }
        }

        private void UnbindKeyAndMouseEvents()
        {
            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            window.PreviewKeyUp -= EyesPositioningView_KeyUp;
            window.PreviewKeyDown -= EyesPositioningView_KeyDown;
            window.MouseUp -= OnMouseUp;

            // Stopped and dropped, so the next bind creates a fresh timer.
            if (_controllerTimer != null)
            {
                _controllerTimer.Tick -= OnGamepadButtonDown;
                _controllerTimer.StopTimer();
                _controllerTimer = null;
            }
        }

        private void EyesPositioningView_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing the view activates it, and hiding it unbinds input.
            if((bool)e.NewValue)
            {
                Activate();
            }
            else
            {
                DeActivate();
            }
        }

        private void DeActivate()
        {
            // Unbinding happens only after an activation; repeated hides are ignored.
            if(!_actived)
            {
                return;
            }

            UnbindKeyAndMouseEvents();
            _actived = false;
        }

        private void Activate()
        {
            if(this._actived || this._model == null)
            {
                return;
            }

            // Gamepad detection comes first because BindKeyAndMouseEvents starts polling only when
            // a controller was found.
            CheckForGamepads();
            _model.Activate();
            BindKeyAndMouseEvents();
            AnimateEyes();
            _actived = true;
        }

        private void _model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null position hides the matching eye control; otherwise the control is placed on
            // the canvas.
            if(e.PropertyName == "LeftEyePosition")
            {
                BindPositionToEyeControl(LeftEye, _model.LeftEyePosition);
            }
            if(e.PropertyName == "RightEyePosition")
            {
                BindPositionToEyeControl(RightEye, _model.RightEyePosition);
            }
        }

        private void AnimateEyes()
        {
            var localStoryBoard = (Storyboard)FindResource("ContentEntryFadeInWithWelcomeText");
            localStoryBoard.Begin(this);
        }

        private void RunBlinkAnimation(Action completedHandler)
        {
            var blinkAnimationDuration = TimeSpan.FromMilliseconds(400);

            ScaleTransform transform = new ScaleTransform();
            RightEye.RenderTransform = transform;
            // Scales the right eye's height from 0 to 1 over 400 ms about a vertical centre at
            // half EyeSize and holds the end value; completion runs the handler.
            DoubleAnimation anim = new DoubleAnimation(0, 1, blinkAnimationDuration, FillBehavior.HoldEnd);
            transform.CenterY = _model.EyeSize / 2;
            anim.Completed += (sender, args) =>
                {
                    completedHandler.Invoke();
                };
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        private void CheckForGamepads()
        {
            try
            {
                // Cleared first, so a failed or empty search leaves no stale controller.
                _gamepad = null;

                // Takes the first connected controller among user indexes One to Four.
                foreach (var selectControler in new[] { new Controller(UserIndex.One), new Controller(UserIndex.Two), new Controller(UserIndex.Three), new Controller(UserIndex.Four) }.Where(selectControler => selectControler.IsConnected))
                {
                    _gamepad = selectControler;
                    break;
                }

                if (_gamepad == null)
                {
                    this.LogDebug("No XInput controller plugged in.");
                }
                else
                {
                    _model?.HandleGamePadEvent("calibration.gamepad.connected");
                }
            }
            catch (Exception)
            {
                // An exception while querying XInput is logged and leaves gamepad input off, while
                // keyboard and mouse still work.
                this.LogDebug("Failed to load XInput, skipping gamepads no problems.");
            }
        }
    }
}
