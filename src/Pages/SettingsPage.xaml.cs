/*
 * Settings panorama that signs the user into Dropbox, stores reading options and sets background
 * and translation preferences, all persisted through SettingHelper. On each arrival
 * UpdateSettingsPage copies stored values into the controls, a passcode overlay is raised if
 * needed, and a one-shot timer fills the target language list a second later. Login validates the
 * form and calls DropNetClient.LoginAsync; HandleLoginResponse either restores the form with an
 * error box or saves token, secret and email and moves on to the book download page. Toggle,
 * picker and button handlers write each change straight back to the settings.
 */
#region Namespaces

using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using TXTReader.Resources;
using TXTReader.Reader;
using RestSharp;
using DropNet;
using DropNet.Models;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;
using TXTReader.Translation;
using Tomers.Phone.Controls;

#endregion

namespace TXTReader.Pages
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Trimmed email kept from Login because HandleLoginResponse runs later, after the
        /// asynchronous call, and saves it alongside the token.
        /// </summary>
        string email;
        PhotoChooserTask photoChooserTask;

        public SettingsPage()
        {
            InitializeComponent();
            // Background and query-string handling run in PageLoaded once the page has loaded.
            Loaded += PageLoaded;
        }
        
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The passcode overlay covers the page while a passcode is set and the app has not yet
            // been authorized.
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            // Refreshes every control from stored settings on each arrival, so changes made on
            // other pages, such as a new passcode, show when the user comes back.
            UpdateSettingsPage();           

            // set up a timer to check and see if languages are available after navigating to this page, in case not cached during
            // app's first launch
            DispatcherTimer dt = new DispatcherTimer();
            // Fires once, about one second after arrival; the handler queues
            // UpdateTargetLanguageList on the page dispatcher and then stops this timer so it does
            // not repeat.
            dt.Interval = new TimeSpan(0, 0, 0, 1);
            dt.Tick += (object obj, EventArgs EventArgs) =>
            {
                this.Dispatcher.BeginInvoke(() =>
                {                    
                    UpdateTargetLanguageList();
                });

                dt.Stop();
            };
            dt.Start();
        }
 
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            TxtReaderUtilities.ReadBackground(Panorama, "/Images/PanoramaBackground.png");

            // Any value of the login query key works; its presence alone puts focus in the email
            // box so the user can type at once.
            string directive = null;
            if(NavigationContext.QueryString.TryGetValue("login", out directive))
            {
                EmailTextBox.Focus();
            }
        }

        void UpdateSettingsPage()
        {
            // An empty or missing stored email means signed out: the login form is enabled and
            // shown; otherwise the stored email is shown read-only, the password is cleared and
            // only the logout button is offered.
            string userEmail = (string)SettingHelper.GetSetting(SettingHelper.SETTING_USER_EMAIL);
            if (string.IsNullOrEmpty(userEmail))
            {
                EmailTextBox.IsEnabled = true;
                EmailTextBox.Text = "";
                PasswordTextBox.IsEnabled = true;
                LoginButton.IsEnabled = true;
                LoginPanel.Visibility = Visibility.Visible;
                LogoutButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmailTextBox.IsEnabled = false;
                EmailTextBox.Text = userEmail;
                PasswordTextBox.Password = "";
                PasswordTextBox.IsEnabled = false;
                LoginButton.IsEnabled = false;
                LoginPanel.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Visible;
            }

            // Setting IsChecked here can raise the toggle's Checked or Unchecked handlers, which
            // only store the value that was just read.
            if (SettingHelper.IsAutoLoadOn())
            {
                AutoLoadToggleSwitch.IsChecked = true;
            }
            else
            {
                AutoLoadToggleSwitch.IsChecked = false;
            }

            if (SettingHelper.IsAutoFormatOn())
            {
                AutoFormatToggleSwitch.IsChecked = true;
            }
            else
            {
                AutoFormatToggleSwitch.IsChecked = false;
            }

            if (SettingHelper.IsUpdateAppTileOn())
            {
                AppTileToggleSwitch.IsChecked = true;
            }
            else
            {
                AppTileToggleSwitch.IsChecked = false;
            }

            if (SettingHelper.IsPasscodeOn())
            {
                PasscodeTextBlock.Text = AppResources.Settings_On;
            }
            else
            {
                PasscodeTextBlock.Text = AppResources.Settings_Off;
            }

            // Only the customized type shows the custom label; any other type counts as default.
            if (SettingHelper.GetBackgroundType() == BackgroundTypeEnum.customized_background)
            {
                BackgroundTextBlock.Text = AppResources.Settings_CustomBackground;
            }
            else
            {
                BackgroundTextBlock.Text = AppResources.Settings_DefaultBackground;
            }

            // set up bing translator gesture picker list
            BingTranslatorGestureTypeEnum translatorGestureType = SettingHelper.GetBingTranslatorGesture();
            // The picker index is the enum's integer value, so the picker items must follow the
            // order of BingTranslatorGestureTypeEnum; for example a stored value of 2 selects the
            // third item.
            TranslatorGestureListPicker.SelectedIndex = (int)translatorGestureType;
          
            // set up a task to be launched if the user chooses to change background image
            photoChooserTask = new PhotoChooserTask();
            // A new task is built on each refresh, and the Completed handler is attached to the
            // instance that ChangeBackgroundButton_Click will show.
            photoChooserTask.Completed += new EventHandler<PhotoResult>(PhotoChooserTaskCompleted);
        }

        void UpdateTargetLanguageList()
        {
            // Fills the picker from BingTranslator and selects the entry matching the stored code;
            // SelectionChanged is attached only after the selection is set, so this initial
            // selection does not write the code back.
            TargetLanguageListPicker.ItemsSource = BingTranslator.GetAllTranslationLanguages();
            TargetLanguageListPicker.SelectedItem = BingTranslator.GetTranslationLanguageByCode(SettingHelper.GetTransTargetLanguageCode());
            TargetLanguageListPicker.SelectionChanged += new SelectionChangedEventHandler(TargetLanguageListPicker_SelectionChanged);
        }

        //---- DROPBOX ACCOUNT -----
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing token, secret and email signs out locally; UpdateSettingsPage then finds no
            // email and brings back the login form.
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_TOKEN, null);
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_SECRET, null);
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_EMAIL, null);
            
            UpdateSettingsPage();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Login();
        }

        /// <summary>
        /// Inputs are disabled and the progress bar shown before validation; each early return
        /// hides the bar and re-enables all three inputs so the user can correct the form.
        /// </summary>
        private void Login()
        {
            LoginButton.IsEnabled = false;
            EmailTextBox.IsEnabled = false;
            PasswordTextBox.IsEnabled = false;
            SettingProgressBar.Visibility = Visibility.Visible;

            email = EmailTextBox.Text.Trim();
            string password = PasswordTextBox.Password;

            // Email is checked before password, so when both are wrong only the email error
            // appears, and OK on the box puts focus back in the failing field.
            if (!TxtReaderUtilities.IsValidEmail(email))
            {
                SettingProgressBar.Visibility = Visibility.Collapsed;
                NotificationBox.Show(AppResources.Settings_Error, 
                    AppResources.Settings_InvalidEmail, 
                    new NotificationBoxCommand[] 
                    {
                        new NotificationBoxCommand(AppResources.Settings_OK, () => EmailTextBox.Focus())
                    });
                LoginButton.IsEnabled = true;
                EmailTextBox.IsEnabled = true;
                PasswordTextBox.IsEnabled = true;
                return;
            }
            else if (string.IsNullOrEmpty(password))
            {
                SettingProgressBar.Visibility = Visibility.Collapsed;
                NotificationBox.Show(AppResources.Settings_Error, 
                    AppResources.Settings_MissingPassword, 
                    new NotificationBoxCommand[] 
                    {
                        new NotificationBoxCommand(AppResources.Settings_OK, () => PasswordTextBox.Focus())
                    });
                LoginButton.IsEnabled = true;
                EmailTextBox.IsEnabled = true;
                PasswordTextBox.IsEnabled = true;
                return;
            }

            // The call returns at once and HandleLoginResponse receives the result; until then the
            // inputs stay disabled and the progress bar stays visible.
            DropNetClient client = new DropNetClient(DropboxHelper.API_KEY, DropboxHelper.API_SECRET);
            client.LoginAsync(email, password, HandleLoginResponse);
        }

        /// <summary>
        /// Three outcomes: no response or no data is reported as a missing connection, data lacking
        /// token or secret as an email and password mismatch, and a full token pair is saved and
        /// leads to the book download page. Both failures clear the password and re-enable the
        /// form.
        /// </summary>
        private void HandleLoginResponse(RestResponse<UserLogin> response)
        {
            if (response != null && response.Data != null)
            {
                UserLogin login = response.Data;

                if (string.IsNullOrEmpty(login.Token) || string.IsNullOrEmpty(login.Secret))
                {
                    SettingProgressBar.Visibility = Visibility.Collapsed;
                    NotificationBox.Show(AppResources.Settings_DropboxLoginFailure, 
                        AppResources.Settings_EmailPasswordMismatch, 
                        new NotificationBoxCommand[] 
                        {
                            new NotificationBoxCommand(AppResources.Settings_OK, () => EmailTextBox.Focus())
                        });
                    PasswordTextBox.Password = "";
                    LoginButton.IsEnabled = true;
                    EmailTextBox.IsEnabled = true;
                    PasswordTextBox.IsEnabled = true;
                    return;
                }

                // Stored before UpdateSettingsPage runs, which reads the email back to switch the
                // form to its signed-in state.
                SettingHelper.SaveSetting(SettingHelper.SETTING_USER_TOKEN, login.Token);
                SettingHelper.SaveSetting(SettingHelper.SETTING_USER_SECRET, login.Secret);
                SettingHelper.SaveSetting(SettingHelper.SETTING_USER_EMAIL, email);

                SettingProgressBar.Visibility = Visibility.Collapsed;
                UpdateSettingsPage();
                this.NavigationService.Navigate(new Uri("/Pages/BookDownloadPage.xaml", UriKind.Relative));
            }
            else
            {
                SettingProgressBar.Visibility = Visibility.Collapsed;
                NotificationBox.Show(AppResources.Settings_DropboxLoginFailure, 
                    AppResources.Settings_NoInternetConn, 
                    new NotificationBoxCommand[] 
                    {
                        new NotificationBoxCommand(AppResources.Settings_OK, () => EmailTextBox.Focus())
                    });
                PasswordTextBox.Password = "";
                LoginButton.IsEnabled = true;
                EmailTextBox.IsEnabled = true;
                PasswordTextBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Enter in the email box moves to the password box; Enter there submits through the same
        /// Login path as the button.
        /// </summary>
        private void EmailTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PasswordTextBox.Focus();
            }
        }

        private void PasswordTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login();
            }
        }

        /// <summary>
        /// Checked and Unchecked share one body because storing IsChecked covers both states; it is
        /// saved as a nullable bool here, while the auto-format handlers pass IsChecked.Value.
        /// </summary>
        void AutoLoadToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            SettingHelper.SaveSetting(SettingHelper.SETTING_IS_AUTO_LOAD_ON, AutoLoadToggleSwitch.IsChecked);
        }

        void AutoLoadToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            SettingHelper.SaveSetting(SettingHelper.SETTING_IS_AUTO_LOAD_ON, AutoLoadToggleSwitch.IsChecked);
        }

        void AutoFormatToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            SettingHelper.SetIsAutoFormatOn(AutoFormatToggleSwitch.IsChecked.Value);
        }

        void AutoFormatToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            SettingHelper.SetIsAutoFormatOn(AutoFormatToggleSwitch.IsChecked.Value);
        }

        void AppTileToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            SettingHelper.SaveSetting(SettingHelper.SETTING_UPDATE_APP_TILE_ON, AppTileToggleSwitch.IsChecked);
        }

        void AppTileToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            // Turning tile updates off resets the tile to a plain title and logo with a zero count
            // and an empty back side.
            SettingHelper.SaveSetting(SettingHelper.SETTING_UPDATE_APP_TILE_ON, AppTileToggleSwitch.IsChecked);

            //clear app tile
            foreach (ShellTile tile in ShellTile.ActiveTiles)
            {
                if (tile != null)
                {
                    StandardTileData data = new StandardTileData
                    {
                        Title = "READU",
                        BackgroundImage = new Uri("Images/icon.logo.png", UriKind.Relative),
                        Count = 0,
                        BackTitle = "",
                        BackBackgroundImage = new Uri("", UriKind.Relative),
                        BackContent = ""
                    };

                    tile.Update(data);
                }
                // The break ends the loop after the first active tile, so only that tile is reset;
                // the platform lists the app's primary tile first.
                break;
            }
        }
              
        //---- PASSCODE -----

        void ChangePasscodeButton_Click(object sender, RoutedEventArgs e)
        {
            // Coming back from the passcode page runs OnNavigatedTo again, which refreshes the
            // passcode on/off label.
            this.NavigationService.Navigate(new Uri("/Pages/PasscodePage.xaml", UriKind.Relative));
        }
 
        //---- BACKGROUND IMAGE -----
        void DefaultBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            // Stores the default type, updates the label and reloads the panorama background at
            // once, without waiting for the next visit.
            SettingHelper.SetBackgroundType(BackgroundTypeEnum.default_background);
            BackgroundTextBlock.Text = AppResources.Settings_DefaultBackground;
            TxtReaderUtilities.ReadBackground(Panorama, "/Images/PanoramaBackground.png"); 
        }
 
        void ChangeBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from showing the chooser is caught and the page is left unchanged.
                photoChooserTask.Show();
            }
            catch (Exception ex)
            {
            }
        }

        void PhotoChooserTaskCompleted(object sender, PhotoResult e)
        {
            // Only a confirmed pick is handled; a cancel leaves the current background and type as
            // they were.
            if (e.TaskResult == TaskResult.OK)
            {
                using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Any earlier custom background is deleted so CreateFile starts from an empty
                    // file.
                    if (userStore.FileExists(TxtReaderUtilities.BACKGROUND_FILE_NAME))
                    {
                        userStore.DeleteFile(TxtReaderUtilities.BACKGROUND_FILE_NAME);
                    }

                    IsolatedStorageFileStream imageFile = userStore.CreateFile(TxtReaderUtilities.BACKGROUND_FILE_NAME);
                    BitmapImage bmp = new BitmapImage();
                    bmp.SetSource(e.ChosenPhoto);
                    WriteableBitmap wb = new WriteableBitmap(bmp);
                    // Re-encodes the chosen photo as JPEG at its full pixel size with quality 85,
                    // so the stored file is JPEG whatever format was picked.
                    wb.SaveJpeg(imageFile, wb.PixelWidth, wb.PixelHeight, 0, 85);
                    imageFile.Close();           

                    // The type switches to customized only after the file has been written and
                    // closed.
                    SettingHelper.SetBackgroundType(BackgroundTypeEnum.customized_background);

                    BackgroundTextBlock.Text = AppResources.Settings_CustomBackground;
                    TxtReaderUtilities.ReadBackground(Panorama, "/Images/PanoramaBackground.png");
                }              
            }
        }

        void DownloadImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the phone's browser at a fixed image search address; a failure to launch is
            // caught and ignored.
            try
            { 
                WebBrowserTask browserTask;
                String searchURL = "http%3A%2F%2Fwww.google.com%2Fsearch%3Ftbm%3Disch%26hl%3Den%26biw%3D1676%26bih%3D833%26gbv%3D2%26cr%3D%26safe%3Dimages%26q%3Dwallpaper%26tbs%3Disz%3Aex%2Ciszw%3A1000%2Ciszh%3A800%2Cift%3Ajpg";

                browserTask = new WebBrowserTask();
                browserTask.URL = searchURL;
                browserTask.Show();
            }
            catch (Exception ex)
            {
            }
        }

        void TranslatorGestureListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the picker field being null when the event arrives.
            if (TranslatorGestureListPicker != null)
            {
                int selectedIndex = TranslatorGestureListPicker.SelectedIndex;
                // Indices 0 to 3 are cast straight to the enum and saved; -1, meaning no
                // selection, and any higher index are ignored.
                if (selectedIndex >= 0 &&
                    selectedIndex <= 3)
                {
                    BingTranslatorGestureTypeEnum selectedType = (BingTranslatorGestureTypeEnum)selectedIndex;
                    SettingHelper.SetBingTranslatorGesture(selectedType);
                }
            }
        }

        void TargetLanguageListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is ignored; otherwise the selected item's language code becomes
            // the stored translation target.
            if (TargetLanguageListPicker.SelectedItem != null)
            {
                TranslationLanguage selectedLanguage = TargetLanguageListPicker.SelectedItem as TranslationLanguage;                
                SettingHelper.SetTransTargetLanguageCode(selectedLanguage.Code);
            }
        }
    }
}
