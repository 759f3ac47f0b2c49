/*
 * Connection name, Guid and user credentials, inherited by SharePointSettings.
 */
using System;

namespace Braravik.Connector.SharePoint.SharePointApi
{
    public class SharePointSettingsBase
    {
        public string Connection { get; set; }
        public Guid ConnectionId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
