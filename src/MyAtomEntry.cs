/*
 * Maps Atom feed XML onto plain classes for XmlSerializer. Feed is the root element in the Atom
 * namespace and holds the entries. Feed and Entry both inherit the id, updated, title, author and
 * link elements from AtomBase. Link values come from XML attributes rather than child elements,
 * and Entry's extent is read from the Dublin Core terms namespace.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Serialization;

namespace TXTReader.Atom
{
    #region entries
    public class AtomBase
    {
        [XmlElement("id")]
        public string ID { get; set; }

        [XmlElement("updated")]
        public DateTime Updated { get; set; }

        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("author")]
        public Author Author { get; set; }

        /// <summary>
        /// Each repeated link element becomes one item of this array.
        /// </summary>
        [XmlElement("link")]
        public Link[] Links { get; set; }
    }


    [XmlRoot("feed", Namespace = "http://www.w3.org/2005/Atom")]
    public class Feed : AtomBase
    {
        [XmlElement("entry")]
        public Entry[] Entries { get; set; }
    }


    public class Entry : AtomBase
    {
        [XmlElement("content")]
        public string Content { get; set; }

        [XmlElement("summary")]
        public string Summary { get; set; }

        /// <summary>
        /// Qualified with its own namespace because extent is not an Atom element.
        /// </summary>
        [XmlElement("extent", Namespace = "http://purl.org/dc/terms/")]
        public string Extent { get; set; }
    }
    #endregion

    public class Author
    {
        [XmlElement("name")]
        public string Name { get; set; }
    }

    
    public class Link
    {
        [XmlAttribute("rel")]
        public string Rel { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("title")]
        public string Title { get; set; }

        /// <summary>
        /// The link target, read from the href attribute.
        /// </summary>
        [XmlAttribute("href")]
        public string Href { get; set; }
    }
}
