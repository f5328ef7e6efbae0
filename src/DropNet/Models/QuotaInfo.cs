/*
 * Plain data holder for three long storage quota figures.
 */
namespace DropNet.Models
{
    public class QuotaInfo
    {
        public long shared { get; set; }
        public long quota { get; set; }
        public long normal { get; set; }
    }
}
