/*
 * A serializable bookmark that stores a file offset, a percentage and a description. Its two
 * display properties also read an older layout, in which the percentage was kept at the start of
 * the description as "<number>% <text>".
 */
using System.Runtime.Serialization;

namespace TXTReader.Model
{
    [DataContract]
    public class BookMark
    {
        [DataMember]
        public long FileOffset { get; set; }

        [DataMember]
        public double Percentage { get; set; }

        [DataMember]
        public string Description { get; set; }

        [IgnoreDataMember]
        public string PercentageDisplay
        {
            get
            {
                // 兼容旧版本的数据格式
                if (this.Percentage == 0 && this.FileOffset > 0
                    && !string.IsNullOrEmpty(Description) && Description.Contains("% "))
                {
                    var percentageString = this.Description.Substring(0, this.Description.IndexOf("% "));
                    double percentage = 0;
                    try
                    {
                        // double.Parse uses the current culture. For example, "12.5% Chapter 3"
                        // stores 12.5 and leaves Description as "Chapter 3". If the parse fails,
                        // nothing changes and the bookmark shows "0%".
                        percentage = double.Parse(percentageString);
                        this.Percentage = percentage;
                        this.Description = this.Description.Substring(this.Description.IndexOf("% ") + "% ".Length);
                    }
                    catch { }

                    return string.Format("{0:0.##}", this.Percentage) + "%";
                }

                // The format "0.##" shows at most two decimals, so 33.333 becomes "33.33" and 50
                // becomes "50".
                return string.Format("{0:0.##}", this.Percentage) + "%";
            }
        }

        [IgnoreDataMember]
        public string DescriptionDisplay
        {
            get
            {
                // This strips everything up to and including the first "% " but leaves Description
                // unchanged, so old-layout text displays without its percentage prefix.
                if (!string.IsNullOrEmpty(Description) && Description.Contains("% "))
                {
                    return Description.Substring(Description.IndexOf("% ") + "% ".Length);
                }
                return Description;
            }
        }
    } 
}
