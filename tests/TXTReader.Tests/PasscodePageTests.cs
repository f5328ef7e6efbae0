/*
 * Walks through the whole passcode lifecycle from the settings page. It sets a code, checking the
 * empty and mismatch cases, and sees every page locked after a relaunch. It then changes the code,
 * disables it by giving the current one, and sees the lock gone after the next launch.
 */
using Xunit;

namespace TXTReader.Tests
{
    public class PasscodePageTests : PhoneSession
    {
        [Fact]
        public void PasscodeLocksEveryPageUntilItIsEntered()
        {
            Phone.Launch();
            Do("back", "swipe right Panorama", "tap settings", "tap change lock code");
            // Pressing done with the fields empty asks for a new passcode.
            Assert.Contains("Please enter a new passcode", Do("appbar done"));
            Assert.Contains("do not match", Do("dialog 0", "type NewPasswordBox 1234", "type RepeatPasswordBox 4321", "appbar done"));
            // Only a matching repeat turns the passcode on.
            Assert.Contains("PasscodeTextBlock: on", Do("dialog 0", "type RepeatPasswordBox 1234", "appbar done"));

            string screen = Do("launch");
            // After a relaunch, the app shows an empty passcode box before anything else.
            Assert.Contains("\nPasswordBox: []", screen);
            Assert.Contains("dialog: Incorrect passcode.", Do("type PasswordBox 9", "key PasswordBox Enter"));
            Do("dialog 0", "swipe right Panorama");
            foreach (string page in new[] { "settings", "sleep", "about" })
            {
                // Each of the settings, sleep and about pages locks itself again when it is
                // opened.
                Assert.Contains("\nPasswordBox: []", Do("tap " + page));
                Do("back");
            }
            screen = Do("tap settings", "tap change lock code");
            Assert.Contains("\nPasswordBox: []", screen);
            // The change page hides its app bar until the passcode is entered, so it cannot be
            // saved or cancelled first.
            Assert.DoesNotContain("appbar:", screen);
            screen = Do("type PasswordBox 1234", "key PasswordBox Enter");
            Assert.DoesNotContain("\nPasswordBox:", screen);
            Assert.Contains("appbar: [done] [cancel]", screen);

            Do("type CurrentPasswordBox 0000", "type NewPasswordBox 5678", "type RepeatPasswordBox 5678");
            // A wrong current passcode is rejected even when the new code and its repeat agree.
            Assert.Contains("The current passcode is incorrect.", Do("appbar done"));
            Assert.Contains("PasscodeTextBlock: on", Do("dialog 0", "type CurrentPasswordBox 1234", "appbar done"));
            // The code is now 5678, so disabling with 1234 fails and the retry with 5678 turns the
            // lock off.
            Do("tap change lock code", "tap DisableRadioButton", "type CurrentPasswordBox 1234", "key CurrentPasswordBox Enter");
            Assert.Contains("PasscodeTextBlock: off", Do("dialog 0", "type CurrentPasswordBox 5678", "key CurrentPasswordBox Enter"));
            Assert.DoesNotContain("\nPasswordBox:", Do("launch"));
        }
    }
}
