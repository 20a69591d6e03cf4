/*
 * Code-behind for the mapping dialog. It sends the cancel, next-display and previous-display
 * commands, and session locks, to the MonitorMappingModel in its DataContext. It also shows that
 * model's message boxes with this window as owner. The window listens to the current model's
 * NotifyCloseWindow and ShowMessageBox and closes itself when asked. Closing removes those
 * handlers from the model in the DataContext.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.StandardMapping.ViewModels;

namespace Tobii.EyeX.Configuration.StandardMapping.Views
{
    public partial class StandardMappingWindow
    {
        public StandardMappingWindow()
        {
            ResourceDictionaryResolver.ResolveStyles();

            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Locking the session aborts mapping, which ends with the model raising
            // NotifyCloseWindow and this window closing. The static event would keep the window
            // alive, so closing removes the handler, and the handlers on the model.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Closed += (sender, args) =>
            {
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                // ModelOnNotifyCloseWindow may already have removed these handlers, and removing a
                // delegate that is not attached does nothing.
                var model = DataContext as MonitorMappingModel;
                if (model != null)
                {
                    model.NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                    model.ShowMessageBox -= ModelOnShowMessageBox;
                }
            };
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Only SessionLock is handled; unlocking and other session switches leave the mapping
            // running.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    var model = DataContext as MonitorMappingModel;
                    if (model != null)
                    {
                        model.StopMapping();
                    }
                    break;
            }
        }

        /// <summary>
        /// Each model assigned as DataContext gets this window's close and message-box handlers;
        /// the model it replaces loses them.
        /// </summary>
        private void OnDataContextChanged(object sender,
                                          DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var oldModel = dependencyPropertyChangedEventArgs.OldValue as MonitorMappingModel;
            if (oldModel != null)
            {
                oldModel.NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                oldModel.ShowMessageBox -= ModelOnShowMessageBox;
            }
            var model = dependencyPropertyChangedEventArgs.NewValue as MonitorMappingModel;
            if (model != null)
            {
                model.NotifyCloseWindow += ModelOnNotifyCloseWindow;
                model.ShowMessageBox += ModelOnShowMessageBox;
            }
        }

        /// <summary>
        /// These command handlers do nothing when the DataContext is not a MonitorMappingModel, for
        /// example before one is assigned.
        /// </summary>
        private void OnCancel(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as MonitorMappingModel;
            if (model != null)
            {
                model.StopMapping();
            }
        }

        private void OnMoveToNextDisplay(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as MonitorMappingModel;
            if (model != null)
            {
                model.MoveToNextDisplay();
            }
        }

        private void OnMoveToPreviousDisplay(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as MonitorMappingModel;
            if (model != null)
            {
                model.MoveToPreviousDisplay();
            }
        }

        /// <summary>
        /// The handlers are removed before Close, so a later NotifyCloseWindow from this model,
        /// such as the one HandleCompleted raises after its delay, cannot reach this window again.
        /// </summary>
        private void ModelOnNotifyCloseWindow(object sender, System.EventArgs eventArgs)
        {
            var model = DataContext as MonitorMappingModel;
            if (model != null)
            {
                model.NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                model.ShowMessageBox -= ModelOnShowMessageBox;
            }
            Close();
        }

        /// <summary>
        /// Unlike the model's fallback, which shows the box with no owner, this passes the window
        /// as owner.
        /// </summary>
        private void ModelOnShowMessageBox(object sender, MessageBoxEventArgs messageBoxEventArgs)
        {
            MessageBoxPresenter.ShowMessageBox(this, messageBoxEventArgs);
        }
    }
}
