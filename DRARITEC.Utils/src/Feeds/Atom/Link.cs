/*
 * Maps an Atom link element; each field is read from an attribute and stays null when that
 * attribute is absent.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Atom
{
	[XmlRoot ("link", IsNullable = false)]
	public class Link
	{
		[XmlAttribute ("title")]
		public string Title;
		[XmlAttribute ("href")]
		public string HRef;
		[XmlAttribute ("rel")]
		public string Rel;
		[XmlAttribute ("type")]
		public string Type;
		[XmlAttribute ("hreflang")]
		public string HRefLang;
	}
}
