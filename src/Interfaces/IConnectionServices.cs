using System;
using System.Net;

namespace Braravik.Connector.SharePoint.Interfaces
{
    /// <summary>
    /// The connection settings that the host program keeps and hands in
    /// </summary>
    public interface IConnectionServices
    {
        bool GetOAuth2Enabled(Guid connectionId, string name);
        bool? GetBoolean(Guid connectionId, string name);
        string GetOAuth2AccessToken(Guid connectionId, string name, bool refresh);
        NetworkCredential GetCredential(Guid connectionId, string name);
    }
}
