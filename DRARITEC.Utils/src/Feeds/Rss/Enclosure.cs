/*
 * RSS enclosure attributes; a missing length leaves Length at 0.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Rss
{
	public class Enclosure
	{
		[XmlAttribute("type")]
		public string Type;		
		[XmlAttribute("length")]
		public int Length;
		[XmlAttribute("url")]
		public string Url;
	}
}
