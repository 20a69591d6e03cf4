namespace Tobii.EyeX.Configuration.Calibration.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Tobii.EyeX.Configuration.Calibration.ViewModels;

    /// <summary>
    /// Interaction logic for ProfileInfoControl.xaml
    /// </summary>
    public partial class ProfileInfoControl : UserControl
    {
        public ProfileInfoControl()
        {
            this.InitializeComponent();

            this.ProfileName.GotKeyboardFocus += this.ProfileNameOnGotKeyboardFocus;
            this.ProfileName.MouseDoubleClick += this.ProfileNameOnMouseDoubleClick;
            // Typed text is checked before insertion; rejected characters are marked handled and
            // never reach the box.
            this.ProfileName.PreviewTextInput += this.ProfileNameOnPreviewTextInput;

            // allow paste commands only if the pasted text is valid
            DataObject.AddPastingHandler(this.ProfileName, this.PasteHandler);

            this.Loaded += this.OnLoaded;
            this.Unloaded += (sender, args) => DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .RemoveValueChanged(this.ErrorMessage, this.OnErrorMessageChanged);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // make sure the owner window is no longer kept on top
            var owner = Window.GetWindow(this);

            if (owner != null)
            {
                // The calibration window may be topmost, and it is released here so the profile
                // dialog can take focus.
                owner.Topmost = false;
            }

            // focus the profile name to save some time giving it a name/length
            this.ProfileName.Focus();

            // if a new error message exists then focus the profile name so user can correct it straight away
            DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
            // TextBlock raises no Text change event, so a descriptor watches the bound Text. It is
            // registered on every Loaded and removed on Unloaded.
            dependencyPropertyDescriptor.AddValueChanged(this.ErrorMessage, this.OnErrorMessageChanged);
        }

        private void OnErrorMessageChanged(object sender, EventArgs eventArgs)
        {
            // An empty message means the error was cleared, so focus is left where it is.
            if (!string.IsNullOrEmpty(this.ErrorMessage.Text))
            {
                this.ProfileName.Focus();
            }
        }

        private void PasteHandler(object sender, DataObjectPastingEventArgs dataObjectPastingEventArgs)
        {
            // Pastes without text are left alone.
            if (!dataObjectPastingEventArgs.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                return;
            }

            var text = dataObjectPastingEventArgs.SourceDataObject.GetData(DataFormats.Text) as string;

            if (!this.ValidateText(text))
            {
                // Cancels the whole paste rather than trimming it, so invalid pasted text never
                // enters the box.
                dataObjectPastingEventArgs.CancelCommand();
            }
        }

        private bool ValidateText(string text)
        {
            var profile = this.DataContext as NewProfileViewModel;
            // Without a NewProfileViewModel DataContext, all input is rejected.
            return profile != null && profile.ValidateTextInput(text);
        }

        private void ProfileNameOnPreviewTextInput(object sender, TextCompositionEventArgs textCompositionEventArgs)
        {
            if (!this.ValidateText(textCompositionEventArgs.Text))
            {
                textCompositionEventArgs.Handled = true;
            }
        }

        private void ProfileNameOnMouseDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            this.ProfileName.SelectAll();
        }

        private void ProfileNameOnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs keyboardFocusChangedEventArgs)
        {
            // Focusing selects the whole name so typing replaces it.
            this.ProfileName.SelectAll();
        }
    }
}
