/*
 * Changes every option on the settings page, relaunches and checks each one was kept. The options
 * are three toggles, a custom background photo, the translator gesture and the target language.
 * The photo is written outside the app's store and deleted before the relaunch, so the custom
 * background must come from the app's own copy. The last step switches back to the default
 * background.
 */
using Xunit;

namespace TXTReader.Tests
{
    public class SettingsPageTests : PhoneSession
    {
        [Fact]
        public void SettingsAreKeptAcrossLaunches()
        {
            Phone.Launch();
            string screen = Do("back", "swipe right Panorama", "tap settings");
            Assert.Contains("AutoLoadToggleSwitch: open the last book at start | (on)", screen);
            Assert.Contains("AutoFormatToggleSwitch: auto-format books | (off)", screen);
            Assert.Contains("AppTileToggleSwitch: show the book on the app tile | (on)", screen);
            Assert.Contains("BackgroundTextBlock: default", screen);
            // Changing the tile option updates the app tile at once.
            Assert.Contains("tile updated: READU", Do("toggle AutoLoadToggleSwitch", "toggle AutoFormatToggleSwitch", "toggle AppTileToggleSwitch"));
            // The photo sits beside the store folder, outside the app's storage, under a name
            // unique to this session.
            string photo = Path.Combine(Storage, "..", Path.GetFileName(Storage) + ".jpg");
            File.WriteAllBytes(photo, new byte[] { 1, 2, 3 });
            Assert.Contains("launch: photo chooser", Do("tap choose a picture"));
            Assert.Contains("BackgroundTextBlock: custom", Do("choose " + photo));
            // The chosen picture is copied byte for byte into the store as rexu_background.jpg.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Storage, "rexu_background.jpg")));
            Do("swipe left Panorama", "pick TranslatorGestureListPicker 2", "pick TargetLanguageListPicker 3");
            File.Delete(photo);

            // The wait lets the page finish loading the saved values before they are read.
            screen = Do("launch", "swipe right Panorama", "tap settings", "wait 1");
            Assert.Contains("AutoLoadToggleSwitch: open the last book at start | (off)", screen);
            Assert.Contains("AutoFormatToggleSwitch: auto-format books | (on)", screen);
            Assert.Contains("AppTileToggleSwitch: show the book on the app tile | (off)", screen);
            Assert.Contains("BackgroundTextBlock: custom", screen);
            screen = Do("swipe left Panorama");
            Assert.Contains("translator gesture: swipe up", screen);
            // Entry 2 of the gesture list is swipe up and entry 3 of the language list is Chinese
            // Simplified.
            Assert.Contains("translate into: Chinese Simplified", screen);
            Assert.Contains("BackgroundTextBlock: default", Do("swipe right Panorama", "tap default background"));
        }
    }
}
