/*
 * Runs a web method and sends its return value to the response as a UTF-8 JSON body, giving the
 * method DeserializeJson as its handler for posted content. If anything throws, a status code is
 * picked from the exception and a serialized error object is sent instead. Both paths end by
 * writing the length and cross-origin headers, then the body.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Authentication;

namespace DRARITEC.WebService
{
    public class WebMethodPostContentAttribute : Attribute
    {
        public readonly string ParameterName;

        public WebMethodPostContentAttribute(string parameter_name)
        {
            ParameterName = parameter_name;
        }
    }

    public class JsonUtilities
    {
        private class JsonError
        {
            public string Message { get; set; }
            public string StackTrace { get; set; }
            public string ExceptionType { get; set; }
        }

        public static object DeserializeJson(string content, Type type)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(content, type);
        }

        public delegate object WebMethodDelegate
            (WebRequestParameters parameters,
            WebClientData client_data,
            SoapServer.WebMethodPostContentHandlerDelegate post_content_handler);

        public static void HandleJsonWebRequest(WebRequestParameters parameters, HttpResponseStream response,
            WebClientData client_data, JsonUtilities.WebMethodDelegate webmethod)
        {
            byte[] data;
            try
            {
                response.AddHeader("Content-Type: application/json");
                // DeserializeJson is passed as the post-content handler, so the web method can
                // turn posted JSON text into whatever parameter type it asks for.
                object res = webmethod(parameters, client_data, DeserializeJson);
                data = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(res));
            }
            catch (Exception _ex)
            {
                // GetBaseException returns the innermost exception, so a wrapped
                // VerificationException or AuthenticationException still selects NotAcceptable or
                // Forbidden; any other type gives ServerError.
                Exception ex = _ex.GetBaseException();
                if (ex is VerificationException)
                    response.HttpCode = HttpCode.NotAcceptable;
                else if (ex is AuthenticationException)
                    response.HttpCode = HttpCode.Forbidden;
                else response.HttpCode = HttpCode.ServerError;
                // The stack trace is always sent empty, so only the message and the exception's
                // short type name reach the client.
                data = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new JsonError
                        {
                            Message = Log.GetExceptionMessage(ex),
                            StackTrace = string.Empty,
                            ExceptionType = ex.GetType().Name
                        }));
            }
            // The length is the UTF-8 byte count rather than the character count, so text with
            // non-ASCII characters is measured correctly.
            response.AddHeader("Content-Length: " + data.Length);
            response.AddHeader("Access-Control-Allow-Origin: *");
            response.Write(data);
        }
    }
}
