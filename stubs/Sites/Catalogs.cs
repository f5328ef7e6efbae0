// Stand-in for the Project Gutenberg (OPDS) and Feedbooks (Atom) catalogs, built from the book folders under data/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Sites
{
    public sealed partial class SitesServer
    {
        /// <summary>
        /// Pages hold 4 entries in this stub, fewer than the Project Gutenberg and Feedbooks
        /// catalogs send per page.
        /// </summary>
        private const int PageSize = 4;
        private const string AtomType = "application/atom+xml";
        private static readonly XNamespace atom = "http://www.w3.org/2005/Atom";

        private Reply Gutenberg(Uri uri, NameValueCollection query)
        {
            string root = Path.Combine(dataDirectory, "gutenberg");
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            List<Book> books = null;
            if (path == "/ebooks/")
            {
                return Feed(uri, query, "Project Gutenberg", Shelves(root).Select(shelf =>
                    Entry("http://m.gutenberg.org/ebooks/bookshelf/" + Uri.EscapeDataString(shelf), shelf)));
            }
            if (path.StartsWith("/ebooks/bookshelf/"))
            {
                books = Books(Path.Combine(root, path.Substring(18)), SearchOption.TopDirectoryOnly);
            }
            else if (path == "/ebooks/search.opds/")
            {
                books = Search(root, query["query"]);
            }
            // Gutenberg shelf and book entries carry no link elements, only an address as their
            // id, unlike Project Gutenberg's OPDS feeds, which link each entry to its feed or
            // files.
            return books == null ? null : Feed(uri, query, path, books.Select(book =>
                BookEntry("http://m.gutenberg.org/ebooks/" + book.Id + ".opds", book)));
        }

        private Reply Feedbooks(Uri uri, NameValueCollection query)
        {
            string root = Path.Combine(dataDirectory, "feedbooks");
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            List<Book> books = null;
            if (path == "/site/free_books.atom")
            {
                return Feed(uri, query, "Free books", Shelves(root).Select(shelf =>
                {
                    string id = "http://www.feedbooks.com/shelf/" + Uri.EscapeDataString(shelf) + ".atom";
                    return Entry(id, shelf, Link("subsection", AtomType, id));
                }));
            }
            if (path.StartsWith("/book/") && path.EndsWith(".epub"))
            {
                return FileReply(FindFile("feedbooks", path.Substring(6)));
            }
            if (path.StartsWith("/shelf/") && path.EndsWith(".atom"))
            {
                books = Books(Path.Combine(root, path.Substring(7, path.Length - 12)), SearchOption.TopDirectoryOnly);
            }
            else if (path == "/books/search.atom")
            {
                books = Search(root, query["query"]);
            }
            return books == null ? null : Feed(uri, query, path, books.Select(book =>
                BookEntry("http://www.feedbooks.com/book/" + book.Id, book,
                    Link("http://opds-spec.org/acquisition", "application/epub+zip", "http://www.feedbooks.com/book/" + book.Id + ".epub"))));
        }

        // One page of entries (start_index counts from 1), with a "next" link while more remain.
        private static Reply Feed(Uri uri, NameValueCollection query, string title, IEnumerable<XElement> entries)
        {
            int start = int.Parse(query["start_index"] ?? "1");
            List<XElement> all = entries.ToList();
            XElement feed = new XElement(atom + "feed",
                new XElement(atom + "id", uri.AbsoluteUri),
                new XElement(atom + "title", title));
            if (all.Count >= start + PageSize)
            {
                query["start_index"] = (start + PageSize).ToString();
                feed.Add(Link("next", AtomType, uri.GetLeftPart(UriPartial.Path) + "?" + query));
            }
            feed.Add(all.Skip(start - 1).Take(PageSize));
            return new Reply(200, AtomType + "; charset=utf-8", Encoding.UTF8.GetBytes(feed.ToString()));
        }

        private static XElement Entry(string id, string title, params object[] content)
        {
            return new XElement(atom + "entry", new XElement(atom + "id", id), new XElement(atom + "title", title), content);
        }

        private static XElement BookEntry(string id, Book book, params object[] content)
        {
            return Entry(id, book.Title,
                new XElement(atom + "author", new XElement(atom + "name", book.Author)),
                new XElement(atom + "updated", XmlConvert.ToString(book.Updated, XmlDateTimeSerializationMode.Utc)),
                content);
        }

        private static XElement Link(string rel, string type, string href)
        {
            return new XElement(atom + "link", new XAttribute("rel", rel), new XAttribute("type", type), new XAttribute("href", href));
        }

        private static IEnumerable<string> Shelves(string root)
        {
            return Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(name => name);
        }

        private static List<Book> Books(string folder, SearchOption option)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            return Directory.GetFiles(folder, "*", option).Select(file => new Book(file)).OrderBy(book => book.Title).ToList();
        }

        /// <summary>
        /// Search matches the keywords only as one case-insensitive substring of the title, and no
        /// keywords match every book, unlike the real catalogs' search, which also finds books by
        /// author.
        /// </summary>
        private static List<Book> Search(string root, string keywords)
        {
            return Books(root, SearchOption.AllDirectories)
                .Where(book => book.Title.IndexOf(keywords ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        // An EPUB built from a book's text: "Title:" and "Author:" lines, then chapters, each starting
        // with a "# heading" line, whose paragraphs are separated by blank lines.
        private static byte[] Epub(string text)
        {
            XNamespace opf = "http://www.idpf.org/2007/opf";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace ncx = "http://www.daisy.org/z3986/2005/ncx/";
            XNamespace xhtml = "http://www.w3.org/1999/xhtml";
            string[] parts = text.Replace("\r", "").Split("\n# ");
            Book book = new Book(parts[0].Split('\n'));
            XElement manifest = new XElement(opf + "manifest", Item(opf, "ncx", "toc.ncx", "application/x-dtbncx+xml"));
            XElement spine = new XElement(opf + "spine", new XAttribute("toc", "ncx"));
            XElement navMap = new XElement(ncx + "navMap");
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                Add(archive, "mimetype", "application/epub+zip");
                Add(archive, "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] chapter = parts[i].Split('\n', 2);
                    string id = "chapter" + i;
                    manifest.Add(Item(opf, id, id + ".xhtml", "application/xhtml+xml"));
                    spine.Add(new XElement(opf + "itemref", new XAttribute("idref", id)));
                    navMap.Add(new XElement(ncx + "navPoint", new XAttribute("id", id), new XAttribute("playOrder", i),
                        new XElement(ncx + "navLabel", new XElement(ncx + "text", chapter[0])),
                        new XElement(ncx + "content", new XAttribute("src", id + ".xhtml"))));
                    Add(archive, "OEBPS/" + id + ".xhtml", new XElement(xhtml + "html",
                        new XElement(xhtml + "head", new XElement(xhtml + "title", chapter[0])),
                        new XElement(xhtml + "body", new XElement(xhtml + "div", new XElement(xhtml + "h2", chapter[0]),
                            chapter[1].Split("\n\n").Where(p => p.Trim().Length > 0).Select(p => new XElement(xhtml + "p", p.Trim().Replace('\n', ' ')))))).ToString(SaveOptions.DisableFormatting));
                }
                Add(archive, "OEBPS/content.opf", new XElement(opf + "package", new XAttribute("version", "2.0"), new XAttribute("unique-identifier", "id"),
                    new XElement(opf + "metadata", new XAttribute(XNamespace.Xmlns + "dc", dc),
                        new XElement(dc + "title", book.Title), new XElement(dc + "creator", book.Author),
                        new XElement(dc + "language", "en"), new XElement(dc + "identifier", new XAttribute("id", "id"), book.Title)),
                    manifest, spine).ToString(SaveOptions.DisableFormatting));
                Add(archive, "OEBPS/toc.ncx", new XElement(ncx + "ncx", new XAttribute("version", "2005-1"),
                    new XElement(ncx + "docTitle", new XElement(ncx + "text", book.Title)), navMap).ToString(SaveOptions.DisableFormatting));
            }
            return zip.ToArray();
        }

        private static XElement Item(XNamespace opf, string id, string href, string mediaType)
        {
            return new XElement(opf + "item", new XAttribute("id", id), new XAttribute("href", href), new XAttribute("media-type", mediaType));
        }

        private static void Add(ZipArchive archive, string name, string content)
        {
            using (Stream stream = archive.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private sealed class Book
        {
            public Book(string file)
                : this(File.ReadLines(file).Take(10))
            {
                Id = Path.GetFileNameWithoutExtension(file);
                Updated = File.GetLastWriteTimeUtc(file);
            }

            public Book(IEnumerable<string> lines)
            {
                foreach (string line in lines)
                {
                    if (line.StartsWith("Title: "))
                    {
                        Title = line.Substring(7);
                    }
                    else if (line.StartsWith("Author: "))
                    {
                        Author = line.Substring(8);
                    }
                }
            }

            public string Id { get; private set; }

            public string Title { get; private set; }

            public string Author { get; private set; }

            public DateTime Updated { get; private set; }
        }
    }
}
