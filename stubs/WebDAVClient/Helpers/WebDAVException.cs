// Stand-in for the WebDAVClient package, which NuGet does not serve: see Client.cs.
using System;
using System.Net;

namespace WebDAVClient.Helpers
{
    /// <summary>A WebDAV request that the server refused; the message carries the status name, such as NotFound.</summary>
    public class WebDAVException : Exception
    {
        public WebDAVException(string method, string url, HttpStatusCode status)
            : base(string.Format("{0} {1} : {2} {3}", method, url, (int)status, status))
        {
        }
    }
}
