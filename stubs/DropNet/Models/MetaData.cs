// Stand-in for the DropNet library's MetaData model: a file or folder of the user's Dropbox.
using System.Collections.Generic;

namespace DropNet.Models
{
    public class MetaData
    {
        public string Path { get; set; }

        public bool Is_Dir { get; set; }

        public List<MetaData> Contents { get; set; }

        public string Name
        {
            get
            {
                return Path.Substring(Path.LastIndexOf('/') + 1);
            }
        }
    }
}
