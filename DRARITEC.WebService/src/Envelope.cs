/*
 * Maps a SOAP 1.1 envelope in the standard envelope namespace for XmlSerializer; headers are not
 * mapped, only the Body.
 */
using System.Xml.Serialization;

namespace DRARITEC.WebService
{
	/// <summary>SOAP 1.1 envelope, read by SoapServer from a SOAP POST.</summary>
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
	public class Envelope
	{
		public Body Body;
	}

	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
	public class Body
	{
		/// <summary>
		/// Takes every child element of Body, whatever its name or namespace, so any operation's
		/// request element lands here unparsed.
		/// </summary>
		[System.Xml.Serialization.XmlAnyElementAttribute()]
		public System.Xml.XmlElement[] Any;
	}
}
