// Stand-in for the box and site server: one program serving, on this machine, the site server's HTTP paths
// (port 80) and the box's SOAP service (port 10010), answering from its data file. Further paths (such as the
// update server's) are added as another class registering on Http, like SiteServer.
using System;
using System.Collections.Generic;
using DRARITEC.WebService;

namespace BoxServer
{
	public class Server
	{
		public readonly BoxData Data;
		public readonly WebService Http;
		public readonly WebService Soap;
		private readonly SoapServer SoapServer = new SoapServer();

		/// <summary>
		/// What the server was asked, one line per request, oldest first
		/// </summary>
		public readonly List<string> Requests = new List<string>();

		public Server(string data_path, int http_port = 80, int soap_port = 10010)
		{
			Data = new BoxData(data_path);
			Http = new WebService(http_port);
			Soap = new WebService(soap_port);
			new SiteServer(Data, Record).Register(Http);
			new UpdateServer(Data, Record).Register(Http);
			SoapServer.RegisterSoapObject(Soap, "/BRAVEVAN.Common", new CorporateSites(Data));
		}

		private void Record(string request)
		{
			lock (Requests)
				Requests.Add(request);
			Console.WriteLine(request);
		}

		public void Start()
		{
			Http.Start();
			Soap.Start();
		}

		public void Stop()
		{
			Http.Stop();
			Soap.Stop();
		}
	}
}
