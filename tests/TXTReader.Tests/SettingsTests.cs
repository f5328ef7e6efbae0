/*
 * Checks, through SettingHelper, that stored values survive a restart, that saving null removes a
 * setting, and that the recent list holds each path once with the newest first. A restart is
 * simulated by calling SaveSettingToStorageNow and then IsolatedStorageSettings.Reset, so every
 * read made after that pair must come back from storage. The first test covers book, passcode,
 * timer, date, font, colour, gesture, favorite and recent-list values in a single round trip.
 */
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows.Media;
using TXTReader.Model;
using TXTReader.Reader;
using Xunit;

namespace TXTReader.Tests
{
    public class SettingsTests : PhoneTest
    {
        [Fact]
        public void SettingsSurviveARestart()
        {
            // "Text." is five bytes in UTF-8, so the offset of 3 set below lies inside the file.
            FileHelper.CreateTxtFile("Book.txt", Encoding.UTF8.GetBytes("Text."));
            ((BookInfo)SettingHelper.GetSetting("ROOT\\Book.txt")).LastReadFileOffset = 3;
            SettingHelper.SetIsPasscodeOn(true);
            SettingHelper.SaveSetting(SettingHelper.SETTING_PASSCODE, "1234");
            SettingHelper.SaveSetting(SettingHelper.SETTING_SELECTED_TIMER_INDEX, 2);
            SettingHelper.SaveSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME, new DateTime(2012, 3, 4));
            SettingHelper.SetReadingFontSize(30);
            SettingHelper.SetReadingBackgroundColor(Color.FromArgb(255, 1, 2, 3));
            SettingHelper.SetBingTranslatorGesture(BingTranslatorGestureTypeEnum.swipe_up);
            SettingHelper.GetWebsites().Favorites.Add(new WebsiteInfo("Books", "http://books.example/"));
            SettingHelper.AddFirstInRecentList("ROOT\\Book.txt");
            // Flushing must come before the reset; the reset on the next line then forces each
            // assertion below to read persisted values.
            SettingHelper.SaveSettingToStorageNow();
            IsolatedStorageSettings.Reset();

            Assert.Equal(3, ((BookInfo)SettingHelper.GetSetting("ROOT\\Book.txt")).LastReadFileOffset);
            Assert.True(SettingHelper.IsPasscodeOn());
            Assert.Equal("1234", SettingHelper.GetSetting(SettingHelper.SETTING_PASSCODE));
            Assert.Equal(2, SettingHelper.GetSetting(SettingHelper.SETTING_SELECTED_TIMER_INDEX));
            Assert.Equal(new DateTime(2012, 3, 4), SettingHelper.GetSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME));
            Assert.Equal(30, SettingHelper.GetReadingFontSize());
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), SettingHelper.GetReadingBackgroundColor());
            Assert.Equal(BingTranslatorGestureTypeEnum.swipe_up, SettingHelper.GetBingTranslatorGesture());
            // Assert.Single also fails if the favorite was stored twice or if another favorite is
            // present.
            Assert.Equal("http://books.example/", Assert.Single(SettingHelper.GetWebsites().Favorites).URL);
            // GetRecentList returns a LinkedList, which is compared element by element with the
            // array.
            Assert.Equal(new[] { "ROOT\\Book.txt" }, SettingHelper.GetRecentList());
        }

        [Fact]
        public void NullForgetsASetting()
        {
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_TOKEN, "token");
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_SECRET, "secret");
            Assert.True(SettingHelper.IsDropboxConfigured());

            // The token is still set, so IsDropboxConfigured must need both the token and the
            // secret to return true.
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_SECRET, null);
            Assert.False(SettingHelper.IsDropboxConfigured());
            Assert.Null(SettingHelper.GetSetting(SettingHelper.SETTING_USER_SECRET));
        }

        [Fact]
        public void RecentListKeepsEachBookOnceNewestFirst()
        {
            SettingHelper.AddFirstInRecentList("ROOT\\a.txt");
            SettingHelper.AddFirstInRecentList("ROOT\\b.txt");
            SettingHelper.AddFirstInRecentList("TEMP\\c.txt");
            // Trace: [a], then [b,a], then [c,b,a]; adding a again moves it to the front, giving
            // [a,c,b] with no second copy.
            SettingHelper.AddFirstInRecentList("ROOT\\a.txt");
            Assert.Equal(new[] { "ROOT\\a.txt", "TEMP\\c.txt", "ROOT\\b.txt" }, SettingHelper.GetRecentList());

            LinkedList<string> recent = SettingHelper.GetRecentList();
            SettingHelper.RemoveFromRecentList("TEMP\\c.txt");
            // The list fetched before the removal still has three items, so RemoveFromRecentList
            // must not change a list that was returned earlier.
            Assert.Equal(3, recent.Count);
            Assert.Equal(new[] { "ROOT\\a.txt", "ROOT\\b.txt" }, SettingHelper.GetRecentList());
        }
    }
}
