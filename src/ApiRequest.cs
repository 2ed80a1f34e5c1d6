/*
 * Holds one request to a panel's local API: the path, the body, the method and the callback that
 * receives the reply's body.
 */
using Zenvatix.SimplSharp.Nanoleaf.Common;

namespace midaLio
{
    /// <summary>
    /// A plain holder with no checks: each field stays null, or Get for the method, until its
    /// setter runs, and nothing here sends the request.
    /// </summary>
    internal sealed class ApiRequest
    {
        private string path;
        private string content;
        /// <summary>
        /// Takes the reply's body; a request built without SetResponseCallback leaves it null.
        /// </summary>
        private NanoleafStringDelegate responseCallback;
        /// <summary>
        /// Holds the HTTP method; its default value, zero, is HttpMethod.Get.
        /// </summary>
        private HttpMethod requestAction;

        public string GetPath()
        {
            return this.path;
        }

        public void SetPath(string path)
        {
            this.path = path;
        }

        public string GetContent()
        {
            return this.content;
        }

        public void SetContent(string content)
        {
            this.content = content;
        }

        public NanoleafStringDelegate GetResponseCallback()
        {
            return this.responseCallback;
        }

        public void SetResponseCallback(NanoleafStringDelegate responseCallback)
        {
            this.responseCallback = responseCallback;
        }

        public HttpMethod GetRequestAction()
        {
            return this.requestAction;
        }

        public void SetRequestAction(HttpMethod requestAction)
        {
            this.requestAction = requestAction;
        }
    }
}
