// Stand-in for the box's SOAP service BRAVEVAN.Common (port 10010): the corporate sites, the box's own marked This,
// and RefreshCache, which reads the data file anew.
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using SyreRia.Common.BRAVEVANCommon;

namespace BoxServer
{
	[WebService(Namespace = "http://tempuri.org/")]
	public class CorporateSites
	{
		private readonly BoxData Data;

		public CorporateSites(BoxData data)
		{
			Data = data;
		}

		[WebMethod]
		[SoapDocumentMethod("http://tempuri.org/GetCorporateSites", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlArray]
		public SiteData[] GetCorporateSites()
		{
			return Data.Sites.Select(p => new SiteData { DNS = p.Dns, This = p.Dns == Data.BoxSite, LanIpAddress = p.LanIpAddress }).ToArray();
		}

		/// <summary>
		/// The tray menu's Refresh: the box reads its data anew, so that a change shows on the next request
		/// </summary>
		[WebMethod]
		public void RefreshCache()
		{
			Data.Load();
		}
	}
}
