/*
 * Shows the download page with its background image, first covering it with the passcode control
 * when a passcode is set and the app has not yet been authorized.
 */
#region Namespaces

using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TXTReader.Resources;
using System.Xml.Serialization;
using System.IO.IsolatedStorage;
using TXTReader.Controls;
using TXTReader.Reader;

#endregion

namespace TXTReader.Pages
{
    public partial class DownloadingPage : PhoneApplicationPage
    {
        public DownloadingPage()
        {
            InitializeComponent();
        }
        
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The overlay appears only when both conditions hold; otherwise the page content is
            // reachable directly.
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png"); 
        }
    }

}
