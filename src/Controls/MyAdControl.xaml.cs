/*
 * Shows rotating banner ads, but only in the trial build and only when the app configuration lists
 * at least one ad unit; in the full build the ad area is collapsed. A DispatcherTimer drives the
 * rotation. On each tick it picks an ad unit using the shared adIdx counter and removes the
 * previous banner. It then adds a new AdControl if the unit is a banner with an ID, and advances
 * the counter. The timer starts at once, restarts on Loaded and stops on Unloaded. A separate
 * button handler opens the marketplace detail page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using TXTReader.Model;
using TXTReader.Reader;

namespace TXTReader.Controls
{
    public partial class MyAdControl : UserControl
    {
        /// <summary>
        /// Rotation counter shared by the tick handler and GetNextAd; taken modulo the unit count,
        /// so with 3 units ticks use units 0, 1, 2, 0, and so on.
        /// </summary>
        private int adIdx = 0;
        /// <summary>
        /// The banner currently in LayoutRoot, replaced on every tick that finds a usable banner
        /// unit.
        /// </summary>
        private Microsoft.Advertising.Mobile.UI.AdControl AdBanner;

        public MyAdControl()
        {
            InitializeComponent();

            if (TxtReaderUtilities.IsTrial())
            {
                AppConfiguration appConfig = SettingHelper.GetAppConfiguration();

                if (appConfig != null
                    && appConfig.AdConfiguration != null
                    && appConfig.AdConfiguration.AdUnits != null 
                    && appConfig.AdConfiguration.AdUnits.Count > 0)
                {
                    AdConfiguration adConfig = appConfig.AdConfiguration;
                    Microsoft.Advertising.Mobile.UI.AdControl.TestMode = false;
                    LayoutRoot.Visibility = Visibility.Visible;

                    // Zero or negative configured intervals fall back to this 30-second default.
                    int intervalSeconds = 30;
                    if (adConfig.IntervalSeconds > 0)
                    {
                        intervalSeconds = adConfig.IntervalSeconds;
                    }

                    System.Windows.Threading.DispatcherTimer dt = new System.Windows.Threading.DispatcherTimer();
                    dt.Interval = new System.TimeSpan(0, 0, 0, intervalSeconds, 0);
                    dt.Tick += new System.EventHandler((sender, args) =>
                    {
                        // Example: with 2 units and adIdx 5, unit 5 % 2 = 1 is shown.
                        AdUnitConfiguration adUnit = adConfig.AdUnits[adIdx % adConfig.AdUnits.Count];

                        // remove old ad banner if exists
                        if (AdBanner != null && LayoutRoot.Children.Contains(AdBanner))
                        {
                            // Removing before adding keeps at most one banner in LayoutRoot.
                            LayoutRoot.Children.Remove(AdBanner);
                        }

                        // A null unit, blank ID or non-banner type leaves the area empty for this
                        // interval, while the index still advances.
                        if (adUnit != null
                            && !string.IsNullOrWhiteSpace(adUnit.UnitId)
                            && adUnit.UnitType == AdUnitType.Banner)
                        {
                            AdBanner = new Microsoft.Advertising.Mobile.UI.AdControl(adConfig.ApplicationId, adUnit.UnitId, Microsoft.Advertising.Mobile.UI.AdModel.Contextual, true);
                            AdBanner.Height = 80;
                            AdBanner.Width = 480;
                            LayoutRoot.Children.Add(AdBanner);
                            AdBanner.Visibility = Visibility.Visible;
                        }

                        // Advanced even when the unit was skipped, so an unusable unit cannot
                        // stall the rotation.
                        adIdx++;
                    });
                    dt.Start();
                    // Stopping on Unloaded and restarting on Loaded halts rotation while the
                    // control is off the page.
                    Loaded += (sender, args) => dt.Start();
                    Unloaded += (sender, args) => dt.Stop();
                }
            }
            else
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides the banner when adIdx is a multiple of 3 and shows it otherwise (for example
        /// hidden at 0, 3 and 6), and it also advances the same counter the tick handler uses.
        /// </summary>
        private void GetNextAd(object sender, System.EventArgs e)
        {
            if ((adIdx % 3) == 0)
            {
                AdBanner.Visibility = Visibility.Collapsed;
            }
            else
            {
                AdBanner.Visibility = Visibility.Visible;
            }

            adIdx++;
        }

        /// <summary>
        /// Opens the marketplace detail task for application content; any exception from Show is
        /// swallowed, so a failed launch does nothing visible.
        /// </summary>
        private void DefaultAdButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Phone.Tasks.MarketplaceDetailTask marketplacedetailstask = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
                marketplacedetailstask.ContentType = Microsoft.Phone.Tasks.MarketplaceContentType.Applications;
                marketplacedetailstask.Show();
            }
            catch
            {
            }
        }
    }
}
