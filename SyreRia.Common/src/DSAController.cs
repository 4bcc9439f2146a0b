using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SyreRia.Common.DSAController
{
	/// <summary>
	/// SOAP client of the box's DSAController service (http://&lt;ip&gt;:10010/DSAController)
	/// </summary>
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "DSAControllerSoap", Namespace = "http://tempuri.org/")]
	public class DSAController : SoapHttpClientProtocol
	{
	}

	/// <summary>
	/// A user's access level on the box
	/// </summary>
	[XmlType(Namespace = "http://tempuri.org/")]
	public enum eAccessLevel
	{
	}
}
