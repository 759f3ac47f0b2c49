/*
 * Checks how AccessMethodManager.CreateAccessMethod picks the authentication of a ClientContext.
 * With no connection services it uses the settings' user and password. For a SharePoint Online
 * connection with OAuth2 it sends a bearer token. For other connections it uses the connection's
 * credential with its domain. For SharePoint Online without OAuth2 it signs in through a local
 * SignInService. Each test runs a query and inspects the HttpWebRequest caught in
 * ExecutingWebRequest, and Prepare360 is checked the same way for its cookies and for a failed
 * sign-in.
 */
using System;
using System.Net;
using Braravik.Connector.SharePoint.Helpers;
using Braravik.Connector.SharePoint.Interfaces;
using Braravik.Connector.SharePoint.Properties;
using Braravik.Connector.SharePoint.SharePointApi;
using Braravik.Connector.SharePoint.Stubs;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Braravik.Connector.SharePoint.Tests
{
    public class AccessMethodTests
    {
        // what the host program keeps for a connection
        private class Connection : IConnectionServices
        {
            public bool OAuth2;
            public bool? SpOnline;
            public NetworkCredential Credential;
            public bool GetOAuth2Enabled(Guid connectionId, string name) => OAuth2;
            public bool? GetBoolean(Guid connectionId, string name) => SpOnline;
            /// <summary>
            /// The token embeds the connection id, so the Authorization header shows which
            /// connection it was asked for.
            /// </summary>
            public string GetOAuth2AccessToken(Guid connectionId, string name, bool refresh) => "token-" + connectionId;
            public NetworkCredential GetCredential(Guid connectionId, string name) => Credential;
        }

        /// <summary>
        /// Shared by the tests that hand in connection services. It carries no UserName or
        /// Password, so any credential has to come from those services.
        /// </summary>
        private static readonly SharePointSettingsBase ConnectionSettings = new SharePointSettingsBase { Connection = "Intranet", ConnectionId = Guid.NewGuid() };

        /// <summary>
        /// The handler is attached before ExecuteQuery so it sees the request object the query
        /// sends. Each call adds one more handler to the context, but earlier handlers only
        /// overwrite their own captured variable.
        /// </summary>
        private static HttpWebRequest Request(ClientContext context)
        {
            HttpWebRequest request = null;
            context.ExecutingWebRequest += (sender, e) => request = e.WebRequestExecutor.WebRequest;
            context.ExecuteQuery();
            return request;
        }

        [Fact]
        public void WithoutConnection_UsesTheSettingsUserAndPassword()
        {
            var settings = new SharePointSettingsBase { UserName = "ann", Password = "secret" };
            var context = AccessMethodManager.CreateAccessMethod(settings, "http://sp.test/sites/a", null).Context;

            // The domain is empty because the settings carry none.
            var credential = (NetworkCredential)Request(context).Credentials;
            Assert.Equal("http://sp.test/sites/a", context.Url);
            Assert.Equal(new[] { "ann", "secret", "" }, new[] { credential.UserName, credential.Password, credential.Domain });
        }

        [Fact]
        public void SpOnlineConnectionWithOAuth2_SendsTheAccessToken()
        {
            var connection = new Connection { OAuth2 = true, SpOnline = true };
            var context = AccessMethodManager.CreateAccessMethod(ConnectionSettings, "http://sp.test/sites/a", connection).Context;

            Assert.Equal("Bearer token-" + ConnectionSettings.ConnectionId, Request(context).Headers["Authorization"]);
        }

        [Fact]
        public void OtherConnection_UsesTheConnectionCredentialWithItsDomain()
        {
            var connection = new Connection { OAuth2 = true, Credential = new NetworkCredential("bob", "pw", "corp") };
            var context = AccessMethodManager.CreateAccessMethod(ConnectionSettings, "http://sp.test/sites/a", connection).Context;

            var credential = (NetworkCredential)Request(context).Credentials;
            Assert.Equal(new[] { "bob", "pw", "corp" }, new[] { credential.UserName, credential.Password, credential.Domain });
            // No bearer header is sent although OAuth2 is on, because SpOnline is null; in these
            // tests the token is used only when both are set.
            Assert.Null(Request(context).Headers["Authorization"]);
        }

        [Fact]
        public void SpOnlineConnection_SignsInWithTheConnectionCredential()
        {
            using (var service = new SignInService("bob@braravik.test", "pw"))
            {
                // A static setting, so it stays pointed at this service for whatever runs later in
                // the process.
                MsOnlineClaimsHelper.SignInServiceUrl = service.Url + "/extSTS.srf";
                var connection = new Connection { SpOnline = true, Credential = new NetworkCredential("bob@braravik.test", "pw") };
                var context = AccessMethodManager.CreateAccessMethod(ConnectionSettings, service.Url + "/sites/a", connection).Context;

                var request = Request(context);
                // No network credential is sent. The user is known only through the FedAuth
                // cookie, which the service maps back to the name that signed in.
                Assert.Null(request.Credentials);
                Assert.Equal("bob@braravik.test", service.Sessions[request.CookieContainer.GetCookies(new Uri(service.Url))["FedAuth"].Value]);
            }
        }

        [Fact]
        public void NullSettingsOrMissingCredential_Throw()
        {
            Assert.Throws<ArgumentNullException>(() => AccessMethodManager.CreateAccessMethod(null, "http://sp.test", new Connection()));

            // A connection with neither OAuth2 nor a credential fails with a ConnectorException
            // whose message joins two resource strings.
            var error = Assert.Throws<ConnectorException>(() => AccessMethodManager.CreateAccessMethod(ConnectionSettings, "http://sp.test", new Connection()));
            Assert.Equal(Resources.SHAREPOINT_CONFIGURATION_FAILED + Resources.CREDENTIALS_NOT_FOUND, error.Message);
        }

        [Fact]
        public void Prepare360_CarriesTheCookiesOfTheUser_OrFailsWithTheServiceMessage()
        {
            using (var service = new SignInService("ann@braravik.test", "secret"))
            {
                MsOnlineClaimsHelper.SignInServiceUrl = service.Url + "/extSTS.srf";
                var context = new ClientContext(service.Url + "/sites/b");
                CommonFunctions.Prepare360(context, "ann@braravik.test", "secret", context.Url);

                var cookies = Request(context).CookieContainer.GetCookies(new Uri(context.Url));
                Assert.Equal("ann@braravik.test", service.Sessions[cookies["FedAuth"].Value]);
                Assert.NotEmpty(cookies["rtFa"].Value);

                var wrong = new ClientContext(service.Url + "/sites/b");
                CommonFunctions.Prepare360(wrong, "ann@braravik.test", "guess", wrong.Url);
                // A wrong password doesn't fail inside Prepare360 itself. It fails on the first
                // query, as a ConnectorException that starts with the service's own message.
                var error = Assert.Throws<ConnectorException>(() => wrong.ExecuteQuery());
                Assert.StartsWith("Authentication Failure", error.Message);
            }
        }
    }
}
