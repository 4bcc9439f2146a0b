/*
 * Declares the callback signatures, HTTP method list and contracts that web service code plugs
 * into: request handlers, upload hooks, proxy registration, and a session store that looks up
 * sessions by Guid.
 */
using System;

namespace DRARITEC.WebService
{
    /// <summary>
    /// Takes the file name by ref, so a handler may assign a new name that the caller then sees.
    /// </summary>
    public delegate void OnUploadFileChunk(ref string filename, WebClientData client_data);
    public delegate void OnUploadCompleted(	   string filename, WebClientData client_data);

    public delegate void WebServiceDelegate(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data);
    /// <summary>
    /// Same shape as WebServiceDelegate but without the client data argument.
    /// </summary>
    public delegate void WebServiceSimpleDelegate(WebRequestParameters parameters, HttpResponseStream response);

    public enum HttpMethod
    {
        OPTIONS,
        GET,
        HEAD,
        POST,
        PUT,
        DELETE,
        TRACE,
        CONNECT
    }

    public interface IWebServiceProxy
    {
        void RegisterProxy  (string path, string target);
        void UnRegisterProxy(string path);
    }

    public interface IWebHttpGet
    {
        void HttpGetHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data);
    }

    // ---- IRemoteSessionManager --------------------------------------------------------------------------------------

    public interface IRemoteSessionManager
    {
        IWebSession GetSession(Guid session_id);
    }

    // ---- IWebSession - interface de session -------------------------------------------------------------------------

    public interface IWebSession
    {
        Guid   SessionId { get; set; }

        /// <summary>
        /// Parameters are stored and returned as object, so callers must cast what they read back.
        /// </summary>
        object GetParameter(string param_name, object default_value);
        void   SetParameter(string param_name, object value);

        DateTime  ExpireOn { get; set; }
        void      Refresh();
        string    GetInfos();
    }
}
