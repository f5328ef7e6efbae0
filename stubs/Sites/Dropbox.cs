// Stand-in for the Dropbox API (v0) the DropNet client calls: sign-in, folder metadata and files of data/dropbox.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sites
{
    public sealed partial class SitesServer
    {
        // Any non-empty email and password sign in; the token and secret are hashes of them.
        // Metadata and files need a token (oauth_token), any non-empty one.
        private Reply Dropbox(Uri uri, NameValueCollection query)
        {
            string root = Path.Combine(dataDirectory, "dropbox");
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (path == "/0/token")
            {
                if (string.IsNullOrEmpty(query["email"]) || string.IsNullOrEmpty(query["password"]))
                {
                    return Json(401, new { error = "Invalid email or password." });
                }
                return Json(200, new { token = Hash(query["email"]), secret = Hash(query["email"] + "\n" + query["password"]) });
            }
            if (string.IsNullOrEmpty(query["oauth_token"]))
            {
                return Json(401, new { error = "Not signed in." });
            }
            if (path.StartsWith("/0/files/dropbox/"))
            {
                return FileReply(root + path.Substring(16));
            }
            if (path.StartsWith("/0/metadata/dropbox"))
            {
                path = "/" + path.Substring(19).Trim('/');
                if (Directory.Exists(root + path))
                {
                    // The metadata gives only path, is_dir and contents, while the Dropbox API's
                    // metadata also holds fields such as size and modified time.
                    return Json(200, new
                    {
                        path = path,
                        is_dir = true,
                        contents = Directory.GetFileSystemEntries(root + path).OrderBy(entry => entry).Select(entry => new
                        {
                            path = path.TrimEnd('/') + "/" + Path.GetFileName(entry),
                            is_dir = Directory.Exists(entry)
                        })
                    });
                }
            }
            return null;
        }

        private static Reply Json(int status, object value)
        {
            return new Reply(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        private static string Hash(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
