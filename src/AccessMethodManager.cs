/*
 * Builds a SharePoint access method from the settings. With no connection name, it uses the
 * settings' own user name and password; otherwise it reads the connection's OAuth2 and SpOnline
 * options and uses either an OAuth2 token or the stored credential.
 */
using System;
using Braravik.Connector.SharePoint.Helpers;
using Braravik.Connector.SharePoint.Interfaces;
using Braravik.Connector.SharePoint.Properties;
using Braravik.Connector.SharePoint.SharePointApi;

namespace Braravik.Connector.SharePoint
{
    public class AccessMethodManager
    {
        public static ISharepointAccessMethod CreateAccessMethod(SharePointSettingsBase settings, string parsedUrl, IConnectionServices connectionServices)
        {
            if(settings == null)
                throw new ArgumentNullException(nameof(settings));
            try
            {
                // This branch never touches connectionServices, so a null value there is not
                // dereferenced on this path.
                if(string.IsNullOrEmpty(settings.Connection))
                    return new SharepointSdkAccessMethod(settings.UserName, settings.Password, string.Empty, parsedUrl);

                var oauthEnabled = connectionServices.GetOAuth2Enabled(settings.ConnectionId, "OAuth2");
                var isSpOnline = connectionServices.GetBoolean(settings.ConnectionId, "SpOnline") == true;

                // The token path needs both flags; if either is false, control falls through to
                // the stored credential, and isSpOnline is still passed on.
                if(isSpOnline && oauthEnabled)
                    return new SharepointSdkAccessMethod(connectionServices.GetOAuth2AccessToken(settings.ConnectionId, "OAuth2", true), parsedUrl);

                var credential = connectionServices.GetCredential(settings.ConnectionId, "Credentials");

                if(credential == null)
                    throw new ConnectorException(Resources.CREDENTIALS_NOT_FOUND);

                return new SharepointSdkAccessMethod(credential.UserName, credential.Password, credential.Domain, parsedUrl, isSpOnline);
            }
            catch(Exception ex)
            {
                // The credentials-not-found exception is caught here as well, so its text ends up
                // after the configuration-failed prefix, with any inner message added after a
                // period.
                throw new ConnectorException(string.Format(Resources.SHAREPOINT_CONFIGURATION_FAILED + ex.Message + (ex.InnerException == null ? "" : ". " + ex.InnerException.Message)));
            }
        }
    }
}
