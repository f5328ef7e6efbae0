/*
 * A lock-screen overlay that asks for the stored passcode before the app's content can be used.
 * When IsEnabled turns true, the change handler finds the hosting page. If that page's application
 * bar is showing, the handler hides it and remembers it, then focuses the password box. Pressing
 * Enter compares the typed text with the saved passcode. On a match it marks the App as
 * authorized, disables and collapses the overlay, and shows the remembered bar again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TXTReader.Reader;
using Tomers.Phone.Controls;
using TXTReader.Resources;

namespace TXTReader.Controls
{
    public partial class PasscodeVerificationControl : UserControl
    {
        /// <summary>
        /// Holds the application bar this overlay hid, or null when none was visible, so a correct
        /// passcode never shows a bar that was already hidden.
        /// </summary>
        private IApplicationBar applicationBar;
        public PasscodeVerificationControl()
        {
            InitializeComponent();
        }

        private void PasswordBox_KeyDown(object sender,  KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string passcodeOrignal = SettingHelper.GetSetting(SettingHelper.SETTING_PASSCODE) as string;
                // A missing passcode setting yields null, which the typed text never equals, so
                // every attempt is then rejected.
                if (!PasswordBox.Password.Equals(passcodeOrignal))
                {
                    // On a wrong passcode the dialog's OK command does nothing, leaving the
                    // overlay shown for another try.
                    NotificationBox.Show(
                            AppResources.Passcode_PasscodeIncorrect, "",
                            new NotificationBoxCommand(AppResources.Passcode_OK, () =>
                            {
                            }));
                    return;
                }
                else
                {
                    PasswordBox.Password = "";
                    (Application.Current as App).IsAuthorized = true;
                    // Disabling raises IsEnabledChanged again, but the change handler acts only
                    // when IsEnabled is true, so the bar is not hidden a second time.
                    IsEnabled = false;
                    Visibility = Visibility.Collapsed;
                    if (applicationBar != null)
                    {
                        applicationBar.IsVisible = true;
                    }
                }
            }
        }

        private void UserControl_IsEnabledChanged(object sender,  DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
            {
                PhoneApplicationPage page = TxtReaderUtilities.GetPageFromVisualTree(this);
                if (page != null)
                {
                    if (page.ApplicationBar != null
                        && page.ApplicationBar.IsVisible)
                    {
                        applicationBar = page.ApplicationBar;
                        page.ApplicationBar.IsVisible = false;
                    }
                    else
                    {
                        // Clearing the remembered bar here keeps a bar that was already hidden
                        // from being shown after success.
                        applicationBar = null;
                    }
                }
                PasswordBox.Focus();
            }
        }
    }
}
