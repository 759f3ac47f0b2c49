/*
 * Claims sign-in that makes a client context's requests carry the resulting cookies. The
 * constructor only stores the credentials and the site root, so nothing goes over the network
 * until ClientContextExecutingWebRequest, hooked to the context's ExecutingWebRequest, runs for
 * the first request. That call runs SignIn, which posts a WS-Trust request to SignInServiceUrl and
 * turns a SOAP fault into a ConnectorException. Otherwise SignIn posts the returned token to the
 * site's sign-in page and keeps the cookies that page sets. The cookies field is the only shared
 * state: once filled, it is reused for every later request and never cleared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;

namespace Braravik.Connector.SharePoint.Helpers
{
    /// <summary>
    /// SharePoint Online claims sign-in: gets a token for the user from the sign-in service, trades it at the site
    /// for the FedAuth and rtFa cookies and puts these on every request of the context
    /// </summary>
    public class MsOnlineClaimsHelper
    {
        /// <summary>
        /// The address of the SharePoint Online sign-in service
        /// </summary>
        public static string SignInServiceUrl { get; set; } = "https://login.microsoftonline.com/extSTS.srf";

        /// <summary>
        /// SOAP 1.2, WS-Addressing, WS-Security, WS-Trust and WS-Policy namespaces used to build
        /// the request envelope.
        /// </summary>
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Addressing = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private static readonly XNamespace Policy = "http://schemas.xmlsoap.org/ws/2004/09/policy";

        private readonly string userName;
        private readonly string password;
        /// <summary>
        /// Serves both as the AppliesTo address the token is asked for and as the base of the
        /// sign-in page where the token is traded.
        /// </summary>
        private readonly string urlRoot;
        private CookieContainer cookies;

        public MsOnlineClaimsHelper(string userName, string password, string url)
        {
            this.userName = userName;
            this.password = password;
            urlRoot = CommonFunctions.GetUrlRoot(url);
        }

        public void ClientContextExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            if (cookies == null)
                cookies = SignIn();
            e.WebRequestExecutor.WebRequest.CookieContainer = cookies;
        }

        private CookieContainer SignIn()
        {
            // Credentials go in the WS-Security UsernameToken header, and the body asks for a SAML
            // 1.0 token with no proof key.
            var request = new XElement(Soap + "Envelope",
                new XElement(Soap + "Header",
                    new XElement(Addressing + "Action", Trust.NamespaceName + "/RST/Issue"),
                    new XElement(Addressing + "To", SignInServiceUrl),
                    new XElement(Security + "Security",
                        new XElement(Security + "UsernameToken",
                            new XElement(Security + "Username", userName),
                            new XElement(Security + "Password", password)))),
                new XElement(Soap + "Body",
                    new XElement(Trust + "RequestSecurityToken",
                        new XElement(Policy + "AppliesTo",
                            new XElement(Addressing + "EndpointReference", new XElement(Addressing + "Address", urlRoot))),
                        new XElement(Trust + "KeyType", "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey"),
                        new XElement(Trust + "RequestType", Trust.NamespaceName + "/Issue"),
                        new XElement(Trust + "TokenType", "urn:oasis:names:tc:SAML:1.0:assertion"))));

            string response;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/soap+xml; charset=utf-8";
                response = client.UploadString(SignInServiceUrl, request.ToString());
            }

            // Elements are matched by local name only, so the prefixes and namespaces the reply
            // uses do not matter.
            var answer = XDocument.Parse(response).Descendants().ToList();
            var fault = answer.FirstOrDefault(element => element.Name.LocalName == "Fault");
            if (fault != null)
                throw new ConnectorException(fault.Descendants().First(element => element.Name.LocalName == "Text").Value);
            // First throws InvalidOperationException if the reply holds neither a fault nor a
            // token.
            var token = answer.First(element => element.Name.LocalName == "BinarySecurityToken").Value;

            var container = new CookieContainer();
            var signIn = (HttpWebRequest)WebRequest.Create(urlRoot + "/_forms/default.aspx?wa=wsignin1.0");
            signIn.Method = "POST";
            signIn.ContentType = "application/x-www-form-urlencoded";
            signIn.CookieContainer = container;
            // Redirects are not followed, so the exchange ends with the page's own response, whose
            // Set-Cookie headers fill the container.
            signIn.AllowAutoRedirect = false;
            var body = Encoding.UTF8.GetBytes(token);
            using (Stream stream = signIn.GetRequestStream())
                stream.Write(body, 0, body.Length);
            // Only the cookies are wanted from the response. GetResponse throws WebException on an
            // error status, such as a refused token.
            using (signIn.GetResponse())
                return container;
        }
    }
}
