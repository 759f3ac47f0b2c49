/*
 * Message-only exception; the claims sign-in throws it carrying the sign-in service's fault text.
 */
using System;

namespace Braravik.Connector.SharePoint.Helpers
{
    public class ConnectorException : Exception
    {
        public ConnectorException(string message) : base(message)
        {
        }
    }
}
