// Stand-in for Salient's IsolatedFastZip (SharpZipLib over isolated storage), handing on to SharpZipLib's FastZip.
using System.IO.IsolatedStorage;
using ICSharpCode.SharpZipLib.Zip;

namespace Salient.SharpZipLib.Zip
{
    public class IsolatedFastZip
    {
        public void ExtractZip(string zipFileName, string targetDirectory, string fileFilter)
        {
            new FastZip().ExtractZip(IsolatedStorageFile.Resolve(zipFileName), IsolatedStorageFile.Resolve(targetDirectory), fileFilter);
        }
    }
}
