/*
 * WPF window for a mapping session whose DataContext is expected to be a MonitorMappingModel. It
 * forwards the cancel, next and previous routed commands, and a session lock, to the model. It
 * closes itself when the model raises NotifyCloseWindow and shows the model's message boxes owned
 * by itself. Model handlers follow DataContext changes and are removed on close or on the model's
 * close request. Every handler does nothing when DataContext is not a MonitorMappingModel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.MonitorMapping.ViewModels;

namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public partial class MonitorMappingWindow : Window
    {
        public MonitorMappingWindow()
        {
            // ResolveStyles runs before InitializeComponent loads the XAML.
            ResourceDictionaryResolver.ResolveStyles();
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // SystemEvents.SessionSwitch is a static event, so this handler keeps the window
            // reachable until it is removed, which closing the window does, together with the
            // handlers on the model.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            // Removes the static session handler and the model handlers, so a closed window gets
            // no more events.
            Closed += (sender, args) =>
            {
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                if (DataContext is MonitorMappingModel)
                {
                    (DataContext as MonitorMappingModel).NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                    (DataContext as MonitorMappingModel).ShowMessageBox -= ModelOnShowMessageBox;
                }
            };
        }

        /// <summary>
        /// Only SessionLock acts: locking the session aborts the mapping, and other reasons are
        /// ignored.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    if (DataContext is MonitorMappingModel)
                    {
                        (DataContext as MonitorMappingModel).StopMapping();
                    }
                    break;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs
            dependencyPropertyChangedEventArgs)
        {
            // The handlers move from the old model to the new one, so only the current model
            // reaches this window.
            if (dependencyPropertyChangedEventArgs.OldValue is MonitorMappingModel)
            {
                (dependencyPropertyChangedEventArgs.OldValue as MonitorMappingModel).NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                (dependencyPropertyChangedEventArgs.OldValue as MonitorMappingModel).ShowMessageBox -= ModelOnShowMessageBox;
            }
            if (dependencyPropertyChangedEventArgs.NewValue is MonitorMappingModel)
            {
                (dependencyPropertyChangedEventArgs.NewValue as MonitorMappingModel).NotifyCloseWindow += ModelOnNotifyCloseWindow;
                (dependencyPropertyChangedEventArgs.NewValue as MonitorMappingModel).ShowMessageBox += ModelOnShowMessageBox;
            }
        }

        /// <summary>
        /// Reports Aborted through the model without closing the window here; the window closes
        /// when the model raises NotifyCloseWindow.
        /// </summary>
        private void OnCancel(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is MonitorMappingModel)
            {
                (DataContext as MonitorMappingModel).StopMapping();
            }
        }

        /// <summary>
        /// The model only logs when there is no next monitor, so nothing changes then.
        /// </summary>
        private void OnMoveToNextDisplay(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is MonitorMappingModel)
            {
                (DataContext as MonitorMappingModel).MoveToNextDisplay();
            }
        }

        private void OnMoveToPreviousDisplay(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is MonitorMappingModel)
            {
                (DataContext as MonitorMappingModel).MoveToPreviousDisplay();
            }
        }

        /// <summary>
        /// Unsubscribes before Close so no model event reaches a closing window. The Closed handler
        /// removes the same handlers again, which does nothing for delegates already removed.
        /// </summary>
        private void ModelOnNotifyCloseWindow(object sender, EventArgs eventArgs)
        {
            if (DataContext is MonitorMappingModel)
            {
                (DataContext as MonitorMappingModel).NotifyCloseWindow -= ModelOnNotifyCloseWindow;
                (DataContext as MonitorMappingModel).ShowMessageBox -= ModelOnShowMessageBox;
            }

            Close();
        }

        /// <summary>
        /// Passing this window as owner ties the box to the mapping dialog, unlike the model's
        /// fallback with a null owner.
        /// </summary>
        private void ModelOnShowMessageBox(object sender, MessageBoxEventArgs messageBoxEventArgs)
        {
            MessageBoxPresenter.ShowMessageBox(this, messageBoxEventArgs);
        }
    }
}
