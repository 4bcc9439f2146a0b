// Stand-in for the update paths of the box and of the update servers: the box's service version and release
// target, and SyreRia/<path>/SyreRia_Setup.version and SyreRia_Setup.exe (the stand-in setup), answered from the
// [Update] section of the data file. Only <path> = Path holds a setup, whatever the host asked.
using System;
using System.IO;
using DRARITEC.WebService;

namespace BoxServer
{
	public class UpdateServer
	{
		private readonly BoxData Data;
		private readonly Action<string> Record;

		public UpdateServer(BoxData data, Action<string> record)
		{
			Data = data;
			Record = record;
		}

		public void Register(WebService http)
		{
			http.RegisterService("/BRAVEVAN.SyreRia/GetServiceVersion", (parameters, response, client_data) => Answer("GetServiceVersion", Data.Update.ServiceVersion, response));
			http.RegisterService("/BRAVEVANCommon/GetReleaseTarget", (parameters, response, client_data) => Answer("GetReleaseTarget", Data.Update.ReleaseTarget, response));
			http.RegisterService("/SyreRia/", Setup);
		}

		private void Answer(string request, string value, HttpResponseStream response)
		{
			Record(request);
			if (value == null)
			{
				response.HttpCode = 404;
				response.Write("Not found");
				return;
			}
			response.Write(value);
		}

		private void Setup(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			Record("Setup " + client_data.GetHeader("HOST") + client_data.Path);
			string folder = "/SyreRia/" + Data.Update.Path + "/";
			if (Data.Update.Path != null && client_data.Path == folder + "SyreRia_Setup.version")
			{
				response.Write(Data.Update.Version);
			}
			else if (Data.Update.Path != null && client_data.Path == folder + "SyreRia_Setup.exe")
			{
				response.Write(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Data.Update.Setup)));
			}
			else
			{
				response.HttpCode = 404;
				response.Write("Not found");
			}
		}
	}
}
