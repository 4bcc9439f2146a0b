using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace DRARITEC
{
    // By default the .NET WebClient does not support cookies. To perform requests
    // using cookies use the CookieAwareWebClient that expose the CookieContainer property.
    public class NoRedirectionWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).AllowAutoRedirect = false;
            }
            return request;
        }
    }

    /// <summary>
    /// Every request from this client shares one cookie container, so cookies set by responses are
    /// sent on later requests.
    /// </summary>
    public class CookieAwareWebClient : WebClient
    {
        private CookieContainer m_container = new CookieContainer();

        public CookieAwareWebClient()
        {
            // Timeout in milliseconds, 60000 = 60 seconds, applied to each request.
            TimeOut = 60000;
        }

        public int TimeOut { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = TimeOut;
            // If the request is an HTTP request then add this object's CookieContainer
            // to the request.  Note that we don't need to copy over any existing cookies
            // because the existing CookieContainer (if there is one) held by the request
            // is empty.
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = m_container;
            }
            return request;
        }

        public void AddCookie(string domain, string name, string value)
        {
            // Cookies added here apply to every path in the domain.
            m_container.Add(new Cookie(name, value, "/", domain));
        }
    }

    /// <summary>
    /// Combines shared cookies, a per-request timeout and a redirect switch; changes to
    /// AllowAutoRedirect or TimeOut affect only requests created afterwards.
    /// </summary>
    public class AdvancedWebClient : WebClient
    {
        private CookieContainer m_container = new CookieContainer();

        public bool AllowAutoRedirect { get; set; }
        public int TimeOut { get; set; }
        
        public AdvancedWebClient()
        {
            AllowAutoRedirect = true;
            TimeOut = 60000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = TimeOut;
            // If the request is an HTTP request then add this object's CookieContainer
            // to the request.  Note that we don't need to copy over any existing cookies
            // because the existing CookieContainer (if there is one) held by the request
            // is empty.
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = m_container;
                (request as HttpWebRequest).AllowAutoRedirect = AllowAutoRedirect;
            }
            return request;
        }

        public Cookie AddCookie(string domain, string name, string value)
        {
            Cookie cookie = new Cookie(name, value, "/", domain);
            m_container.Add(cookie);
            return cookie;
        }

        /// <summary>
        /// Returns the live container, so changes made by the caller are seen by later requests.
        /// </summary>
        public CookieContainer GetCookieContainer()
        {
            return m_container;
        }
    }
}
