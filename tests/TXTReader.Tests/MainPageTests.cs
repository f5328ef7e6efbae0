using Xunit;

namespace TXTReader.Tests
{
    public class MainPageTests : PhoneSession
    {
        [Fact]
        public void FirstLaunchCreatesTheSampleBookAndShowsTheHelp()
        {
            string screen = Phone.Launch();
            Assert.Contains("PageNumTextBlock: 1 / 7", screen);
            for (int i = 0; i < 6; i++) screen = Do("tap NextButton");
            screen = Do("tap CloseButton");
            Assert.Contains("dialog: Tip", screen);
            screen = Do("dialog 0", "swipe left Panorama");
            Assert.Contains("[0] Pride and Prejudice", screen);
        }
    }
}
