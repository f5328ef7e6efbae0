// Stand-in for the phone store's licence (Microsoft.Phone.Marketplace): this copy of the app is the unpaid trial.
namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}
