using System;

namespace Connect
{
    public class WebDownload : System.Net.WebClient
    {
        public WebDownload()
            : this(60000)
        {
        }

        // Timeout in milliSeconds
        public WebDownload(int timeout)
        {
            Timeout = timeout;
        }

        public int Timeout { get; set; }

        protected override System.Net.WebRequest GetWebRequest(Uri address)
        {
            System.Net.WebRequest request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
            }
            return request;
        }
    }
}
