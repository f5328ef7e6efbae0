/*
 * Plain data holder for account details, with a nested QuotaInfo for storage figures.
 */
namespace DropNet.Models
{
    public class AccountInfo
    {
        public string referral_link { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string display_name { get; set; }
        public QuotaInfo quota_info { get; set; }
        public long uid { get; set; }
    }
}
