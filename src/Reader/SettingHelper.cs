/*
 * Wraps the application's IsolatedStorageSettings as typed getters and setters keyed by the
 * SETTING_ constants. Every read and write goes through GetSetting and SaveSetting under one lock.
 * The typed GetSetting<T> returns a default when a key is missing or holds a value of another
 * type. SaveSettingToStorageNow writes the dictionary to storage at once. The websites and
 * recent-list helpers keep the lock for their whole read-modify-write, so parallel callers do not
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using TXTReader.Model;

namespace TXTReader.Reader
{
    public static class SettingHelper
    {
        /// <summary>
        /// These strings are the stored keys, so changing a key's text makes values stored under
        /// the old text unreachable.
        /// </summary>
        public const string SETTING_PASSCODE = "SettingPasscode";
        public const string SETTING_IS_PASSCODE_ON = "SettingIsPasscodeOn";
        public const string SETTING_USER_TOKEN = "SettingUserToken";
        public const string SETTING_USER_SECRET = "SettingUserSecret";
        public const string SETTING_USER_EMAIL = "SettingUserEmail";
        public const string SETTING_IS_FIRST_TIME_LAUNCH = "SettingIsFirstTimeLaunch";
        public const string SETTING_IS_AUTO_LOAD_ON = "SettingIsAutoLoadOn";
        public const string SETTING_IS_LAST_TIME_READING = "SettingIsLastTimeReading";
        public const string SETTING_IS_AUTO_FORMAT_ON = "SettingIsAutoFormatOn";
        public const string SETTING_UPDATE_APP_TILE_ON = "SettingUpdateAppTileOn";
        public const string SETTING_IS_READING_ORIENTATION_LOCKED = "SettingIsReadingOrientationLocked";
        public const string SETTING_HAS_SHOWN_TAP_ZONE = "SettingHasShownTapZone";
        public const string SETTING_HAS_SHOWN_AUTO_FORMAT_REMINDER = "SettingHasShownAutoFormatReminder";
        public const string SETTING_DO_YOU_KNOW_BING_TRANSLATOR_REMINDER = "SettingDoYouKnowBingTranslatorReminder";
        public const string SETTING_BING_TRANSLATOR_GESTURE = "SettingBingTranslatorGesture";
        public const string SETTING_TRANS_TARGET_LANGUAGE_CODE = "SettingTransTargetLanguageCode";
        public const string SETTING_READING_FONT_FAMILY = "SettingReadingFontFamily";
        public const string SETTING_READING_FONT_SIZE = "SettingReadingFontSize";
        public const string SETTING_READING_LINE_HEIGHT = "SettingReadingLineHeight";
        public const string SETTING_READING_BACKGROUND_COLOR = "SettingReadingBackgroundColor";
        public const string SETTING_READING_FOREGROUND_COLOR = "SettingReadingForegroundColor";
        public const string SETTING_READING_LIGHTNESS = "SettingReadingLightness";
        public const string SETTING_BACKGROUND_TYPE = "SettingBackgroundType";
        public const string SETTING_FILE_SORTING_TYPE = "SettingFileSortingType";
        public const string SETTING_SELECTED_WHITE_NOISE_INDEX = "SettingSelectedWhiteNoiseIndex";
        public const string SETTING_SELECTED_TIMER_INDEX = "SettingSelectedTimerIndex";
        public const string SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME = "SettingLastAppConfigDownloadDateTime";
        public const string SETTING_APP_CONFIGURATION = "SettingAppConfiguration";
        public const string SETTING_WEBSITES = "SettingWebsites";
        public const string SETTING_RECENT_LIST = "SettingRecentList";

        // settings are read and written from the UI thread and from download threads
        private static readonly object settingLock = new object();

        // the library list must be (re)loaded
        public static bool ShouldLoadLib { get; set; } = true;

        #region Generic settings

        public static object GetSetting(string key)
        {
            lock (settingLock)
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // SaveSetting removes a key instead of storing null, so null here means the key is
                // absent.
                return settings.Contains(key) ? settings[key] : null;
            }
        }

        private static T GetSetting<T>(string key, T defaultValue)
        {
            object value = GetSetting(key);
            // A type mismatch gives the default. For example, an int stored under
            // SETTING_READING_FONT_SIZE reads as 26.0, because it is not a double.
            return value is T ? (T)value : defaultValue;
        }

        // null forgets the setting
        public static void SaveSetting(string key, object value)
        {
            lock (settingLock)
            {
                if (value == null)
                {
                    // Removing a key that is not there does nothing.
                    IsolatedStorageSettings.ApplicationSettings.Remove(key);
                }
                else
                {
                    // The indexer adds the key or replaces its value.
                    IsolatedStorageSettings.ApplicationSettings[key] = value;
                }
            }
        }

        public static void RemoveSetting(string key)
        {
            // This removes the key, the same as saving null.
            SaveSetting(key, null);
        }

        public static void SaveSettingToStorageNow()
        {
            lock (settingLock)
            {
                // This writes the whole dictionary, and it holds the lock so no write can happen
                // halfway through.
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        #endregion

        #region Passcode, launch and general switches

        public static bool IsPasscodeOn()
        {
            // The passcode is off until a value is stored.
            return GetSetting(SETTING_IS_PASSCODE_ON, false);
        }

        public static void SetIsPasscodeOn(bool value)
        {
            SaveSetting(SETTING_IS_PASSCODE_ON, value);
        }

        public static bool IsFirstTimeLaunch()
        {
            // This reads true until SetIsFirstTimeLaunch(false) has been stored.
            return GetSetting(SETTING_IS_FIRST_TIME_LAUNCH, true);
        }

        public static void SetIsFirstTimeLaunch(bool value)
        {
            SaveSetting(SETTING_IS_FIRST_TIME_LAUNCH, value);
        }

        public static bool IsAutoLoadOn()
        {
            // Auto load is on unless a value is stored.
            return GetSetting(SETTING_IS_AUTO_LOAD_ON, true);
        }

        public static bool IsLastTimeReading()
        {
            return GetSetting(SETTING_IS_LAST_TIME_READING, false);
        }

        public static bool IsAutoFormatOn()
        {
            return GetSetting(SETTING_IS_AUTO_FORMAT_ON, false);
        }

        public static void SetIsAutoFormatOn(bool value)
        {
            SaveSetting(SETTING_IS_AUTO_FORMAT_ON, value);
        }

        public static bool IsUpdateAppTileOn()
        {
            // Tile updates are on unless a value is stored.
            return GetSetting(SETTING_UPDATE_APP_TILE_ON, true);
        }

        public static bool IsReadingOrientationLocked()
        {
            return GetSetting(SETTING_IS_READING_ORIENTATION_LOCKED, false);
        }

        public static bool IsDropboxConfigured()
        {
            // Both values must be non-empty strings, and a value of any other type counts as
            // absent.
            return !String.IsNullOrEmpty(GetSetting(SETTING_USER_TOKEN) as string)
                && !String.IsNullOrEmpty(GetSetting(SETTING_USER_SECRET) as string);
        }

        public static FileSortingTypeEnum GetFileSortingType()
        {
            // The default sort is by date and time, descending.
            return GetSetting(SETTING_FILE_SORTING_TYPE, FileSortingTypeEnum.SortByDateTimeDesc);
        }

        public static BackgroundTypeEnum GetBackgroundType()
        {
            return GetSetting(SETTING_BACKGROUND_TYPE, BackgroundTypeEnum.default_background);
        }

        public static void SetBackgroundType(BackgroundTypeEnum value)
        {
            SaveSetting(SETTING_BACKGROUND_TYPE, value);
        }

        #endregion

        #region Reading

        public static bool HasShownTapZone()
        {
            return GetSetting(SETTING_HAS_SHOWN_TAP_ZONE, false);
        }

        public static void SetHasShownTapZone(bool value)
        {
            SaveSetting(SETTING_HAS_SHOWN_TAP_ZONE, value);
        }

        public static bool HasShownAutoFormatReminder()
        {
            return GetSetting(SETTING_HAS_SHOWN_AUTO_FORMAT_REMINDER, false);
        }

        public static void SetHasShownAutoFormatReminder(bool value)
        {
            SaveSetting(SETTING_HAS_SHOWN_AUTO_FORMAT_REMINDER, value);
        }

        public static bool DoYouKnowBingTranslator()
        {
            return GetSetting(SETTING_DO_YOU_KNOW_BING_TRANSLATOR_REMINDER, false);
        }

        public static BingTranslatorGestureTypeEnum GetBingTranslatorGesture()
        {
            return GetSetting(SETTING_BING_TRANSLATOR_GESTURE, BingTranslatorGestureTypeEnum.tap_hold_or_swipe_up);
        }

        public static void SetBingTranslatorGesture(BingTranslatorGestureTypeEnum value)
        {
            SaveSetting(SETTING_BING_TRANSLATOR_GESTURE, value);
        }

        public static string GetTransTargetLanguageCode()
        {
            return GetSetting(SETTING_TRANS_TARGET_LANGUAGE_CODE, "en");
        }

        public static void SetTransTargetLanguageCode(string value)
        {
            SaveSetting(SETTING_TRANS_TARGET_LANGUAGE_CODE, value);
        }

        public static string GetReadingFontFamily()
        {
            return GetSetting(SETTING_READING_FONT_FAMILY, "Segoe WP");
        }

        public static void SetReadingFontFamily(string value)
        {
            SaveSetting(SETTING_READING_FONT_FAMILY, value);
        }

        public static double GetReadingFontSize()
        {
            // The defaults of 26.0 and 40.0 are doubles, so setters must store doubles for the
            // stored value to be read back.
            return GetSetting(SETTING_READING_FONT_SIZE, 26.0);
        }

        public static void SetReadingFontSize(double value)
        {
            SaveSetting(SETTING_READING_FONT_SIZE, value);
        }

        public static double GetReadingLineHeight()
        {
            return GetSetting(SETTING_READING_LINE_HEIGHT, 40.0);
        }

        public static void SetReadingLineHeight(double value)
        {
            SaveSetting(SETTING_READING_LINE_HEIGHT, value);
        }

        public static Color GetReadingBackgroundColor()
        {
            // The default colors are white for the background and black for the text.
            return GetSetting(SETTING_READING_BACKGROUND_COLOR, Colors.White);
        }

        public static void SetReadingBackgroundColor(Color value)
        {
            SaveSetting(SETTING_READING_BACKGROUND_COLOR, value);
        }

        public static Color GetReadingForegroundColor()
        {
            return GetSetting(SETTING_READING_FOREGROUND_COLOR, Colors.Black);
        }

        public static void SetReadingForegroundColor(Color value)
        {
            SaveSetting(SETTING_READING_FOREGROUND_COLOR, value);
        }

        // 0..1, 1 means no dimming
        public static double GetReadingLightness()
        {
            // The default of 1.0 means full lightness.
            return GetSetting(SETTING_READING_LIGHTNESS, 1.0);
        }

        public static void SetReadingLightness(double value)
        {
            SaveSetting(SETTING_READING_LIGHTNESS, value);
        }

        #endregion

        #region Websites and app configuration

        public static AppConfiguration GetAppConfiguration()
        {
            // This gives null when nothing is stored or when the stored value is not an
            // AppConfiguration.
            return GetSetting(SETTING_APP_CONFIGURATION) as AppConfiguration;
        }

        public static void SetAppConfiguration(AppConfiguration value)
        {
            SaveSetting(SETTING_APP_CONFIGURATION, value);
        }

        // never null: the stored instance, so that changes made to it are kept
        public static WebsitesInfo GetWebsites()
        {
            // The lock is held across the read and the first save, so two callers cannot each
            // create a default. Monitor locks are reentrant, so the nested GetSetting and
            // SaveSetting calls on the same thread do not block.
            lock (settingLock)
            {
                WebsitesInfo websites = GetSetting(SETTING_WEBSITES) as WebsitesInfo;
                if (websites == null)
                {
                    // The default is a set home page and an empty favorites collection, and it is
                    // saved right away so later calls get this same object.
                    websites = new WebsitesInfo();
                    websites.HomePage = new WebsiteInfo("Project Gutenberg", "http://www.gutenberg.org/");
                    websites.Favorites = new ObservableCollection<WebsiteInfo>();
                    SaveSetting(SETTING_WEBSITES, websites);
                }
                return websites;
            }
        }

        public static void SetWebsites(WebsitesInfo value)
        {
            SaveSetting(SETTING_WEBSITES, value);
        }

        #endregion

        #region Recent list and downloads

        // a copy, most recent first
        public static LinkedList<string> GetRecentList()
        {
            lock (settingLock)
            {
                List<string> recentList = GetSetting(SETTING_RECENT_LIST) as List<string>;
                // A LinkedList copy is returned, so changes to it do not touch the stored list.
                // When nothing is stored the result is null, not an empty list.
                return recentList == null ? null : new LinkedList<string>(recentList);
            }
        }

        public static void AddFirstInRecentList(string path)
        {
            lock (settingLock)
            {
                // A new empty list is used when none is stored or the stored value is not a
                // List<string>.
                List<string> recentList = GetSetting(SETTING_RECENT_LIST, new List<string>());
                // Earlier copies are removed before inserting at the front. For example, [b, a, c]
                // plus a gives [a, b, c].
                recentList.RemoveAll(p => p == path);
                recentList.Insert(0, path);
                // Saving is needed when the list was just created, and it also replaces a value of
                // another type.
                SaveSetting(SETTING_RECENT_LIST, recentList);
            }
        }

        public static void RemoveFromRecentList(string path)
        {
            lock (settingLock)
            {
                List<string> recentList = GetSetting(SETTING_RECENT_LIST) as List<string>;
                if (recentList != null)
                {
                    recentList.RemoveAll(p => p == path);
                }
            }
        }

        // download tasks are not kept between runs
        public static ObservableCollection<DownloadTask> GetDownloadList()
        {
            return null;
        }

        #endregion
    }
}
