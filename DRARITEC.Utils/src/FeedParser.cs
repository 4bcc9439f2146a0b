/*
 * Loads syndication feeds from a URL into serializer-mapped classes. It either reads into a
 * caller-chosen type, or tries the RSS model first and then the Atom model. Each attempt in
 * ReadFromUrl opens its own XmlTextReader on the URL, so auto-detection can fetch the document
 * twice. CanDeserialize only checks whether the root element fits the target type before
 * Deserialize reads it. ValidateUrl and ValidateFormat answer yes or no for reachability and for a
 * recognizable format, without returning data.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace DRARITEC {

  public class FeedParser {
    /// <summary>
    /// Namespaces off means element names are matched exactly as written, prefix included, so T
    /// must be mapped to unqualified names. DTDs are ignored and no external resources are
    /// resolved.
    /// </summary>
    public static T ReadFromUrl<T>(string url) where T : IFeedContainer  {
      XmlTextReader xml_reader = new XmlTextReader(url);
      xml_reader.Namespaces = false; // ignore namespace
      xml_reader.XmlResolver = null;
      xml_reader.DtdProcessing = DtdProcessing.Ignore; // no entity expansion
      XmlSerializer xml_serializer = new XmlSerializer(typeof(T));
      return (T)xml_serializer.Deserialize(xml_reader);
    }

    public static IFeedContainer ReadFromUrl(string url) {
      // RSS is tried first with namespace processing on. If the root does not match, this reader
      // is disposed and Atom gets a fresh reader, because this one has already been moved to the
      // root.
      using (XmlTextReader rss_xml_reader = new XmlTextReader(url)) {
        rss_xml_reader.ProhibitDtd = true; // version 4.0
        XmlSerializer rss_xml_serializer = new XmlSerializer(typeof(DRARITEC.Feeds.Rss.Rss));
        if (rss_xml_serializer.CanDeserialize(rss_xml_reader))
          return rss_xml_serializer.Deserialize(rss_xml_reader) as IFeedContainer;
      }
      using (XmlTextReader atom_xml_reader = new XmlTextReader(url)) {
        // With namespaces off, the Atom model matches the feed element whatever default namespace
        // the document declares.
        atom_xml_reader.Namespaces = false; // ignore namespace
        atom_xml_reader.ProhibitDtd = true; // version 4.0
        XmlSerializer atom_xml_serializer = new XmlSerializer(typeof(DRARITEC.Feeds.Atom.Atom));
        if (atom_xml_serializer.CanDeserialize(atom_xml_reader))
          return atom_xml_serializer.Deserialize(atom_xml_reader) as IFeedContainer;
      }
      // Reached only when neither the RSS nor the Atom root element matched.
      throw new ExceptionFmt("Unknown feed format :{0}", url);
    }

    /// <summary>
    /// Any exception, such as a malformed URL, no response within 5 seconds or an HTTP error
    /// status, gives false. A successful response is closed unread.
    /// </summary>
    public static bool ValidateUrl(string url) {
      try {
        var request = WebRequest.Create(new Uri(url));
        request.Timeout = 5 * 1000;
        request.GetResponse().Close();
        return true;
      }
      catch {
        return false;
      }
    }

    /// <summary>
    /// Both format checks share one reader with namespaces off, while ReadFromUrl checks RSS with
    /// namespaces on.
    /// </summary>
    public static bool ValidateFormat(string url) {
        using (XmlTextReader xml_reader = new XmlTextReader(url)) {
            xml_reader.Namespaces = false; // ignore namespace
            xml_reader.XmlResolver = null;
            xml_reader.DtdProcessing = DtdProcessing.Ignore; // no entity expansion
            XmlSerializer rss_format = new XmlSerializer(typeof(DRARITEC.Feeds.Rss.Rss));
            if (rss_format.CanDeserialize(xml_reader))
                return true;
            XmlSerializer atom_format = new XmlSerializer(typeof(DRARITEC.Feeds.Atom.Atom));
            return atom_format.CanDeserialize(xml_reader);
        }
    }

  }
}
