/*
 * Lets the user enable, change or disable the app passcode stored through SettingHelper. On each
 * navigation the page shows the lock overlay if a passcode is set and the app is not yet
 * authorized. It then sets the starting mode: Change when a passcode is on, Enable when it is off.
 * The radio buttons switch the mode, and UpdateUI shows the password boxes that the mode needs.
 * Done, reached from the check button or from Enter in the last field, validates only the visible
 * boxes and writes the setting for currentAction. It then navigates back, while Cancel goes back
 * without saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TXTReader.Resources;
using Tomers.Phone.Controls;
using TXTReader.Reader;

namespace TXTReader.Pages
{
    public partial class PasscodePage : PhoneApplicationPage
    {
        /// <summary>
        /// Page mode; decides which boxes UpdateUI shows and what Done writes.
        /// </summary>
        private enum PasscodeAction
        {
            Enable,
            Disable,
            Change,
        }

        /// <summary>
        /// Set by UpdatePage and the radio handlers; read by Done and the current-box Enter
        /// handler.
        /// </summary>
        private PasscodeAction currentAction;

        // Constructor
        public PasscodePage()
        {
            InitializeComponent();

            BuildApplicationBar();
        }

        #region Application Bar
        /// <summary>
        /// Build the application bar
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();
            // With the menu disabled, only the two icon buttons appear.
            ApplicationBar.IsMenuEnabled = false;
            ApplicationBar.Opacity = 0.5;
            // Done
            ApplicationBarIconButton btnDone =
                new ApplicationBarIconButton(new Uri("/Images/appbar.check.rest.png", UriKind.Relative));
            btnDone.Text = AppResources.Lockcode_Done;
            btnDone.Click += new EventHandler(DoneButton_Click);
            ApplicationBar.Buttons.Add(btnDone);

            // Cancel
            ApplicationBarIconButton btnCancel =
                new ApplicationBarIconButton(new Uri("/Images/appbar.cancel.rest.png", UriKind.Relative));
            btnCancel.Text = AppResources.Lockcode_Cancel;
            btnCancel.Click += new EventHandler(CancelButton_Click);
            ApplicationBar.Buttons.Add(btnCancel);
        }
        #endregion

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The overlay appears only when a passcode exists and the app-wide IsAuthorized flag
            // on App is still false.
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png");
            
            // The mode is recomputed on every navigation here, so returning to the page resets it
            // to Change or Enable.
            UpdatePage();
        }

        #region Core methods
        private void UpdatePage()
        {
            // Disable is never chosen here; it is reached only through DisableRadioButton.
            if (SettingHelper.IsPasscodeOn())
            {
                // Passcode is currently on
                currentAction = PasscodeAction.Change;
            }
            else
            {
                // Passcode is currently off
                currentAction = PasscodeAction.Enable;
            }
            UpdateUI(currentAction);
        }

        /// <summary>
        /// Each case sets all three radio states and all six box visibilities, so no state is left
        /// over from the previous mode; ValidateInputs decides what to check by these visibilities.
        /// </summary>
        private void UpdateUI(PasscodeAction action)
        {
            switch (action)
            {
                // Enable shows only the new and repeat boxes, because there is no old passcode to
                // check.
                case PasscodeAction.Enable:
                    {
                        this.EnableRadioButton.Visibility = Visibility.Visible;
                        this.DisableRadioButton.Visibility = Visibility.Collapsed;
                        this.ChangeRadioButton.Visibility = Visibility.Collapsed;
                        this.EnableRadioButton.IsChecked = true;
                        this.DisableRadioButton.IsChecked = false;
                        this.ChangeRadioButton.IsChecked = false;

                        this.CurrentTextBlock.Visibility = Visibility.Collapsed; ;
                        this.NewTextBlock.Visibility = Visibility.Visible;
                        this.RepeatTextBlock.Visibility = Visibility.Visible;
                        this.CurrentPasswordBox.Visibility = Visibility.Collapsed;
                        this.NewPasswordBox.Visibility = Visibility.Visible;
                        this.RepeatPasswordBox.Visibility = Visibility.Visible;
                        
                        break;
                    }
                // Disable shows only the current box, so validation checks only the old passcode.
                case PasscodeAction.Disable:
                    {
                        this.EnableRadioButton.Visibility = Visibility.Collapsed;
                        this.DisableRadioButton.Visibility = Visibility.Visible;
                        this.ChangeRadioButton.Visibility = Visibility.Visible;
                        this.EnableRadioButton.IsChecked = false;
                        this.DisableRadioButton.IsChecked = true;
                        this.ChangeRadioButton.IsChecked = false;

                        this.CurrentTextBlock.Visibility = Visibility.Visible;
                        this.NewTextBlock.Visibility = Visibility.Collapsed;
                        this.RepeatTextBlock.Visibility = Visibility.Collapsed;
                        this.CurrentPasswordBox.Visibility = Visibility.Visible;
                        this.NewPasswordBox.Visibility = Visibility.Collapsed;
                        this.RepeatPasswordBox.Visibility = Visibility.Collapsed;

                        break;
                    }
                // Change shows all three boxes, so both the old-passcode check and the new/repeat
                // checks run.
                case PasscodeAction.Change:
                    {
                        this.EnableRadioButton.Visibility = Visibility.Collapsed;
                        this.DisableRadioButton.Visibility = Visibility.Visible;
                        this.ChangeRadioButton.Visibility = Visibility.Visible;
                        this.EnableRadioButton.IsChecked = false;
                        this.DisableRadioButton.IsChecked = false;
                        this.ChangeRadioButton.IsChecked = true;

                        this.CurrentTextBlock.Visibility = Visibility.Visible;
                        this.NewTextBlock.Visibility = Visibility.Visible;
                        this.RepeatTextBlock.Visibility = Visibility.Visible;
                        this.CurrentPasswordBox.Visibility = Visibility.Visible;
                        this.NewPasswordBox.Visibility = Visibility.Visible;
                        this.RepeatPasswordBox.Visibility = Visibility.Visible;
                        
                        break;
                    }
            }
        }

        private void DoneButton_Click(object sender, EventArgs e)
        {
            Done();
        }

        private void Done()
        {
            // On failure nothing is saved and the page stays open; ValidateInputs has already
            // shown the message.
            if (ValidateInputs())
            {
                switch (currentAction)
                {
                    case PasscodeAction.Enable:
                        {
                            SettingHelper.SetIsPasscodeOn(true);
                            SettingHelper.SaveSetting(SettingHelper.SETTING_PASSCODE, NewPasswordBox.Password);
                            (Application.Current as App).IsAuthorized = true;
                            break;
                        }
                    case PasscodeAction.Disable:
                        {
                            SettingHelper.SetIsPasscodeOn(false);
                            // The stored passcode is cleared to null together with turning the
                            // flag off.
                            SettingHelper.SaveSetting(SettingHelper.SETTING_PASSCODE, null);
                            break;
                        }
                    case PasscodeAction.Change:
                        {
                            // Change keeps the flag on and overwrites the stored passcode with the
                            // new one.
                            SettingHelper.SetIsPasscodeOn(true);
                            SettingHelper.SaveSetting(SettingHelper.SETTING_PASSCODE, NewPasswordBox.Password);
                            break;
                        }
                }

                // Only reached after a successful save.
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Checks the visible boxes in order (current, new, repeat) and stops at the first failure,
        /// which shows a notification whose OK button focuses the offending box. Example: in Change
        /// with the correct current code, new "1234" and repeat "1235", only the mismatch check
        /// fails and New gets focus.
        /// </summary>
        private bool ValidateInputs()
        {
            string passcode;
            if (CurrentPasswordBox.Visibility == Visibility.Visible &&
                SettingHelper.IsPasscodeOn())
            {
                // If the stored value is null, Equals returns false, so any typed text is
                // rejected.
                passcode = SettingHelper.GetSetting(SettingHelper.SETTING_PASSCODE) as string;
                if (!CurrentPasswordBox.Password.Equals(passcode))
                {
                    NotificationBox.Show(AppResources.Lockcode_Error, AppResources.Lockcode_InvalidPasscode, new NotificationBoxCommand(AppResources.Lockcode_OK, () => { CurrentPasswordBox.Focus(); }));
                    return false;
                }
            }

            // Both boxes are visible in Enable and Change modes only.
            if (NewPasswordBox.Visibility == Visibility.Visible &&
                RepeatPasswordBox.Visibility == Visibility.Visible)
            {
                if (string.IsNullOrEmpty(NewPasswordBox.Password))
                {
                    NotificationBox.Show(AppResources.Lockcode_Error, AppResources.Lockcode_MissingNewPasscode, new NotificationBoxCommand(AppResources.Lockcode_OK, () => { NewPasswordBox.Focus(); }));
                    return false;
                }
                if (string.IsNullOrEmpty(RepeatPasswordBox.Password))
                {
                    NotificationBox.Show(AppResources.Lockcode_Error, AppResources.Lockcode_MissingRepeatPasscode, new NotificationBoxCommand(AppResources.Lockcode_OK, () => { RepeatPasswordBox.Focus(); }));
                    return false;
                }
                // string.Equals is an ordinal, case-sensitive comparison.
                if (!NewPasswordBox.Password.Equals(RepeatPasswordBox.Password))
                {
                    NotificationBox.Show(AppResources.Lockcode_Error, AppResources.Lockcode_PasscodeMismatch, new NotificationBoxCommand(AppResources.Lockcode_OK, () => { NewPasswordBox.Focus(); }));
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Application Bar Click
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Leaves without saving; anything typed into the boxes is discarded.
            NavigationService.GoBack();
        }
        #endregion

        #region Radio Button Click
        private void ChangeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The mode is set before the UI update, so Done and the key handlers act on the new
            // mode.
            currentAction = PasscodeAction.Change;
            UpdateUI(PasscodeAction.Change);
        }

        private void DisableRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            currentAction = PasscodeAction.Disable;
            UpdateUI(PasscodeAction.Disable);
        }
        #endregion

        #region Editing key down
        /// <summary>
        /// Enter in the current box submits in Disable, where it is the only field, and moves to
        /// the new box in Change.
        /// </summary>
        private void CurrentPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (currentAction == PasscodeAction.Disable)
                {
                    Done();
                }
                else if (currentAction == PasscodeAction.Change)
                {
                    NewPasswordBox.Focus();
                }
            }
        }

        private void NewPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter moves from the new box to the repeat box.
                RepeatPasswordBox.Focus();
            }
        }

        private void RepeatPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the last field submits, and validation still covers every visible box.
                Done();
            }
        }
        #endregion
    }
}
