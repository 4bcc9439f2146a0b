/*
 * Adapts an IWebHttpGet implementation into a remotable handler with no lease expiry, forwarding
 * each request's parameters, response and client data unchanged to HttpGetHandler.
 */
using System;
using System.Xml.Schema;

namespace DRARITEC.WebService
{
	public class WebHttpGet : MarshalByRefObject
	{
		IWebHttpGet handler;
		
		public WebHttpGet( IWebHttpGet handler )
		{
			this.handler = handler;
		}
		
        public override object InitializeLifetimeService()
        {
            return null;
        }
        
        public void WebHttpGetHandler(
            WebRequestParameters parameters,
            HttpResponseStream response,
            WebClientData client_data)
        {
        	handler.HttpGetHandler( parameters, response, client_data );
        }
	}
}
