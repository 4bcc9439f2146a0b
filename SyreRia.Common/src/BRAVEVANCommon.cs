using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SyreRia.Common.BRAVEVANCommon
{
	/// <summary>
	/// SOAP client of the box's BRAVEVAN.Common service (http://&lt;ip&gt;:10010/BRAVEVAN.Common)
	/// </summary>
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "BRAVEVANCommonSoap", Namespace = "http://tempuri.org/")]
	public class BRAVEVANCommon : SoapHttpClientProtocol
	{
		[SoapDocumentMethod("http://tempuri.org/GetCorporateSites", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public SiteData[] GetCorporateSites()
		{
			object[] results = this.Invoke("GetCorporateSites", new object[0]);
			return (SiteData[])results[0];
		}
	}

	/// <summary>
	/// A site of the corporate network, as the box describes it
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://tempuri.org/")]
	public class SiteData
	{
		public string DNS { get; set; }
		public bool This { get; set; }
		public string LanIpAddress { get; set; }
	}

	/// <summary>
	/// A user as the box describes it
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://tempuri.org/")]
	public class BRAVEVANUserInfo
	{
	}
}
