/*
 * Describes a request as a URL, a method that defaults to GET, header and post-data name/value
 * collections, plus a display text. The scalar setters raise PropertyChanged only when the value
 * actually changes. The collection Add and Clear methods raise a notification on every call.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace SyreRia.UI.Windows
{
    public class WaitViewModel : ViewModelBase
    {
        private string request_url = string.Empty;
        public string RequestUrl
        {
            get { return request_url; }

            set
            {
                // An equal value, including setting an empty URL again, raises no notification.
                if (request_url != value)
                {
                    request_url = value;
                    RaisePropertyChanged("RequestUrl");
                }
            }
        }

        private string request_method = "GET";
        public string RequestMethod
        {
            get { return request_method; }

            set
            {
                if (request_method != value)
                {
                    request_method = value;
                    RaisePropertyChanged("RequestMethod");
                }
            }
        }

        private System.Collections.Specialized.NameValueCollection request_headers = new System.Collections.Specialized.NameValueCollection();
        /// <summary>
        /// The collection is exposed directly, so changes made through this getter raise no
        /// notification; ClearRequestHeaders and AddRequestHeader do.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection RequestHeaders { get { return request_headers; } }
        public void ClearRequestHeaders() { request_headers.Clear(); RaisePropertyChanged("RequestHeaders"); }
        /// <summary>
        /// NameValueCollection.Add keeps earlier values under the same name, so adding a name twice
        /// stores both values rather than replacing the first.
        /// </summary>
        public void AddRequestHeader(string name, string value) { request_headers.Add(name, value); RaisePropertyChanged("RequestHeaders"); }

        private System.Collections.Specialized.NameValueCollection request_post_data = new System.Collections.Specialized.NameValueCollection();
        public System.Collections.Specialized.NameValueCollection RequestPostData { get { return request_post_data; } }
        public void ClearRequestPostData() { request_post_data.Clear(); RaisePropertyChanged("RequestPostData"); }
        /// <summary>
        /// Same rules as the header methods: repeated names accumulate, and each call raises
        /// RequestPostData.
        /// </summary>
        public void AddRequestPostData(string name, string value) { request_post_data.Add(name, value); RaisePropertyChanged("RequestPostData"); }

        /// <summary>
        /// URL and method go through their setters and notify only if they changed; both
        /// collections are cleared through the getters, so no RequestHeaders or RequestPostData
        /// notification is raised.
        /// </summary>
        public void ResetRequest()
        {
            RequestUrl = string.Empty;
            RequestMethod = "GET";
            RequestHeaders.Clear();
            RequestPostData.Clear();
        }

        /// <summary>
        /// Starts empty and raises Text only when a different string is set.
        /// </summary>
        private string text = string.Empty;
        public string Text
        {
            get { return text; }

            set
            {
                if (text != value)
                {
                    text = value;
                    RaisePropertyChanged("Text");
                }
            }
        }
    }
}
