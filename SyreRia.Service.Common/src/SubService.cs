/*
 * Base for services hosted by Service, which starts and stops them and calls HandleUserStatus on
 * every client status report. The virtual hooks do nothing unless overridden. HttpGetHandler
 * routes a request to a method found on the derived type by name.
 */
using System;
using System.Reflection;
using DRARITEC.WebService;

namespace SyreRia.Service.Common
{
    public abstract class SubService : IWebHttpGet
    {
        public SubService(Service parent_service)
        {
            this.ParentService = parent_service;
        }

        protected Service ParentService
        {
            get; private set;
        }

        public abstract void Start();

        public abstract void Stop();

        public virtual void RefreshCulture(string culture_name)
        { 
        }

        public virtual void Notify()
        { 
        }

        public virtual void HandleUserStatus(User user, HttpResponseStream response)
        {
        }

        public void HttpGetHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
        {
            try
            {
                // Builds the method name from the last path segment with dots turned into
                // underscores; "/x/Get.Info" becomes "HttpGet_Get_Info_Handler". A missing method
                // or a failure inside it is logged and rethrown.
                string handler_name = "HttpGet_" + client_data.Path.Substring(client_data.Path.LastIndexOf('/') + 1).Replace('.', '_') + "_Handler";
                this.GetType().InvokeMember(handler_name, BindingFlags.InvokeMethod, null, this, new object[] { parameters, response, client_data });
            }
            catch (Exception ex)
            {
                DRARITEC.Log.Error("Error while handling HTTP request '{0}'. Reason: {1}", client_data.Path, ex);
                throw;
            }
        }
    }
}
