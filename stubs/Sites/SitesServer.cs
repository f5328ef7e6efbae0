// Stand-in for the internet: an HTTP/1.1 server on 127.0.0.1 that the phone uses as its HTTP proxy.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Sites
{
    public sealed partial class SitesServer : IDisposable
    {
        private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>
        {
            { ".txt", "text/plain" },
            { ".epub", "application/epub+zip" },
            { ".zip", "application/zip" },
            { ".pdf", "application/pdf" },
            { ".html", "text/html; charset=utf-8" },
            { ".xml", "text/xml; charset=utf-8" }
        };

        private readonly string dataDirectory;
        private readonly TcpListener listener;

        private SitesServer(string dataDirectory, int port)
        {
            this.dataDirectory = dataDirectory;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ProxyUri = new Uri("http://127.0.0.1:" + Port + "/");
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public Uri ProxyUri { get; private set; }

        public static SitesServer Start(string dataDirectory = null, int port = 0)
        {
            return new SitesServer(dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data"), port);
        }

        public static void Main(string[] args)
        {
            SitesServer server = Start(null, args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("Sites serves as the HTTP proxy " + server.ProxyUri);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // Only the request target is read: the method and headers are skipped and any
                    // request body is never read, so every method gets the answer a GET would,
                    // unlike a real web server.
                    string target = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    Reply reply;
                    try
                    {
                        reply = Handle(new Uri(target)) ?? new Reply(404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    }
                    catch (Exception e)
                    {
                        reply = new Reply(500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                    }
                    reply.WriteTo(stream);
                }
                catch (IOException)
                {
                }
            }
        }

        private Reply Handle(Uri uri)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            switch (uri.Host)
            {
                case "m.gutenberg.org":
                    return Gutenberg(uri, query);
                case "www.feedbooks.com":
                    return Feedbooks(uri, query);
                case "api.microsofttranslator.com":
                    return Translator(uri, query);
                case "api.dropbox.com":
                case "api-content.dropbox.com":
                    return Dropbox(uri, query);
            }

            Match text = Regex.Match(uri.AbsolutePath, @"^/cache/epub/(\d+)/pg\1\.txt$");
            if (uri.Host == "www.gutenberg.org" && text.Success)
            {
                return FileReply(FindFile("gutenberg", text.Groups[1].Value + ".txt"));
            }

            string file = Path.Combine(dataDirectory, "web", uri.Host) + Uri.UnescapeDataString(uri.AbsolutePath);
            return FileReply(file.EndsWith("/") ? file + "index.html" : file);
        }

        private string FindFile(string folder, string fileName)
        {
            string[] files = Directory.GetFiles(Path.Combine(dataDirectory, folder), fileName, SearchOption.AllDirectories);
            return files.Length > 0 ? files[0] : null;
        }

        // A data file as it is served: an .epub file holds the text the EPUB is built from, a .txt file says
        // its charset (utf-8 when it decodes as UTF-8, else gbk), and a sidecar "<file>.headers" adds or replaces header lines.
        private static Reply FileReply(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            string extension = Path.GetExtension(file).ToLowerInvariant();
            Reply reply = new Reply(200, "application/octet-stream", extension == ".epub" ? Epub(File.ReadAllText(file)) : File.ReadAllBytes(file));
            if (contentTypes.ContainsKey(extension))
            {
                reply.ContentType = contentTypes[extension];
            }
            if (extension == ".txt")
            {
                reply.ContentType += IsUtf8(reply.Body) ? "; charset=utf-8" : "; charset=gbk";
            }
            if (File.Exists(file + ".headers"))
            {
                foreach (string line in File.ReadAllLines(file + ".headers"))
                {
                    if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        reply.ContentType = line.Substring(13).Trim();
                    }
                    else
                    {
                        reply.Headers.Add(line);
                    }
                }
            }
            return reply;
        }

        private static bool IsUtf8(byte[] bytes)
        {
            try
            {
                new UTF8Encoding(false, true).GetString(bytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }

    internal sealed class Reply
    {
        public Reply(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
            Headers = new List<string>();
        }

        public int Status { get; private set; }

        public string ContentType { get; set; }

        public byte[] Body { get; private set; }

        public List<string> Headers { get; private set; }

        public void WriteTo(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 " + Status + " " + (HttpStatusCode)Status + "\r\n");
            head.Append("Content-Type: " + ContentType + "\r\n");
            head.Append("Content-Length: " + Body.Length + "\r\n");
            // Each connection serves one request and then closes, while an HTTP/1.1 server by
            // default keeps the connection open for further requests.
            head.Append("Connection: close\r\n");
            foreach (string header in Headers)
            {
                head.Append(header + "\r\n");
            }
            head.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(Body, 0, Body.Length);
        }
    }
}
