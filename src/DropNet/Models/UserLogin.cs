#if SILVERLIGHT
using System.Windows;
#else
#endif
using RestSharp;

namespace DropNet.Models
{
    public class UserLogin
    {
        public string Token { get; set; }

        public string Secret { get; set; }

        public string Error { get; set; }
    }
}
