/*
 * Abstraction over a SharePoint client context plus a lookup of lists by title.
 */
using Microsoft.SharePoint.Client;

namespace Braravik.Connector.SharePoint.Interfaces
{
    public interface ISharepointAccessMethod
    {
        ClientContext Context { get; }
        List GetLibraryList(string title);
    }
}
