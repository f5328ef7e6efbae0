using System.IO.IsolatedStorage;

namespace TXTReader.Tests
{
    /// <summary>Each test starts with an empty isolated store and no settings, as a newly installed app.</summary>
    public abstract class PhoneTest : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "txtreader-tests", Guid.NewGuid().ToString("N"));

        protected PhoneTest()
        {
            // Each test points isolated storage at its own empty folder.
            IsolatedStorageFile.RootPath = Directory.CreateDirectory(root).FullName;
            // Reset drops settings cached by an earlier test. Dispose resets again so none carry
            // over.
            IsolatedStorageSettings.Reset();
        }

        public virtual void Dispose()
        {
            IsolatedStorageSettings.Reset();
            Directory.Delete(root, true);
        }
    }
}
