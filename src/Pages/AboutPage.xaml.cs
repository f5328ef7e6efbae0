/*
 * Sets up the about page each time it is shown. It raises the passcode overlay when a passcode is
 * on and the app is not yet authorized, paints the background and fills in the version text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using TXTReader.Reader;
using TXTReader.Controls;

namespace TXTReader.Pages
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png");
            // The app version is inserted into the localized format's placeholder.
            VersionTextBlock.Text = String.Format(TXTReader.Resources.AppResources.About_Version, TxtReaderUtilities.GetAppVersion());
        }
    }
}
