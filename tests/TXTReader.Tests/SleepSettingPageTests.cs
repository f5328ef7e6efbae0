/*
 * Drives the sleep page through the phone session. It checks the default picks, that white noise
 * loops, that the timer stops the sound, and that the chosen noise and timer are still selected
 * after a relaunch.
 */
using Xunit;

namespace TXTReader.Tests
{
    public class SleepSettingPageTests : PhoneSession
    {
        [Fact]
        public void WhiteNoiseLoopsUntilTheTimerOrStop()
        {
            Phone.Launch();
            string screen = Do("back", "swipe right Panorama", "tap sleep");
            Assert.Contains("WhiteNoicePickerBox: storm", screen);
            Assert.Contains("TimerPickerBox: none", screen);
            Assert.Contains("sound: play storm.wav (looped)", Do("tap play"));
            // With the timer set to none, a long wait produces no sound event, so the loop keeps
            // playing.
            Assert.DoesNotContain("sound:", Do("wait 36000"));
            Assert.Contains("StopButton: stop | (disabled)", Do("tap StopButton"));

            Do("tap WhiteNoicePickerBox", "pick 1", "tap TimerPickerBox", "pick 1");
            Assert.Contains("sound: play beach.wav (looped)", Do("tap play"));
            // A 15-minute timer is 900 seconds: nothing happens after 890, and the sound stops
            // after 10 more.
            Assert.DoesNotContain("sound:", Do("wait 890"));
            Assert.Contains("sound: stop beach.wav", Do("wait 10"));

            screen = Do("launch", "swipe right Panorama", "tap sleep");
            Assert.Contains("WhiteNoicePickerBox: beach", screen);
            Assert.Contains("TimerPickerBox: 15 minutes", screen);
            // "*" marks the selected entry, so index 1 is still chosen after the relaunch.
            Assert.Contains("[1] * beach", Do("tap WhiteNoicePickerBox"));
            Assert.Contains("[1] * 15 minutes", Do("back", "tap TimerPickerBox"));
        }
    }
}
