/*
 * Wraps a ClientContext built in one of three ways. It can take an existing context, or use
 * credentials, where the online flag routes to CommonFunctions.Prepare360 and otherwise a domain
 * NetworkCredential is set. It can also use an access token sent as a bearer header.
 * GetLibraryList returns a list proxy by title without contacting the server.
 */
using System.Net;
using Braravik.Connector.SharePoint.Interfaces;
using Microsoft.SharePoint.Client;

namespace Braravik.Connector.SharePoint.SharePointApi
{
    public class SharepointSdkAccessMethod : ISharepointAccessMethod
    {
        public ClientContext Context { get; }

        public SharepointSdkAccessMethod(ClientContext context)
        {
            Context = context;
        }

        public SharepointSdkAccessMethod(string userName, string password, string domain, string url, bool isSpOnline = false)
        {
            Context = new ClientContext(url);
            if (isSpOnline)
                CommonFunctions.Prepare360(Context, userName, password, url);
            else
                Context.Credentials = new NetworkCredential(userName, password, domain);
        }

        public SharepointSdkAccessMethod(string accessToken, string url)
        {
            Context = new ClientContext(url);
            // The token is captured once, so every request of this context sends the same value
            // and nothing here renews it.
            Context.ExecutingWebRequest += (sender, e) => e.WebRequestExecutor.WebRequest.Headers["Authorization"] = "Bearer " + accessToken;
        }

        public List GetLibraryList(string title)
        {
            return Context.Web.Lists.GetByTitle(title);
        }
    }
}
