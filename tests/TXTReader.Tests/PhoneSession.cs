using Phone;
using Sites;
using Xunit;

namespace TXTReader.Tests
{
    /// <summary>A phone with the app installed, reaching the Sites stand-in; tests drive it as a user would.</summary>
    public abstract class PhoneSession : IDisposable
    {
        /// <summary>
        /// A fresh folder per test keeps tests from sharing a store. Dispose removes the whole
        /// folder, including files placed beside the store.
        /// </summary>
        protected readonly string Storage = Path.Combine(Path.GetTempPath(), "txtreader-phone", Guid.NewGuid().ToString("N"), "store");
        protected readonly SitesServer Sites = SitesServer.Start();
        protected readonly PhoneHost Phone;

        protected PhoneSession()
        {
            Phone = new PhoneHost(Storage, Sites.ProxyUri);
        }

        /// <summary>Runs the commands in order and returns the screen after the last.</summary>
        protected string Do(params string[] commands)
        {
            // Stays null when no commands are given.
            string screen = null;
            foreach (string command in commands)
            {
                screen = Phone.Do(command);
                // Any error or crash text fails the test at the command that caused it.
                Assert.DoesNotContain("error:", screen);
                Assert.DoesNotContain("crash:", screen);
            }
            return screen;
        }

        /// <summary>Lets the phone's clock run until the screen shows the text (at most 30 s of real time: the network is real).</summary>
        protected string WaitFor(string text)
        {
            string screen = Do("screen");
            // Each "wait 1" advances the phone's clock. The stopwatch bounds the real time spent.
            for (var watch = System.Diagnostics.Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30 && !screen.Contains(text);) screen = Do("wait 1");
            Assert.Contains(text, screen);
            return screen;
        }

        public void Dispose()
        {
            Phone.Dispose();
            Sites.Dispose();
            Directory.Delete(Path.GetDirectoryName(Storage), true);
        }
    }
}
