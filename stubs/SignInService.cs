// Stand-in for the SharePoint Online sign-in service (login.microsoftonline.com/extSTS.srf) and for the sign-in page of a
// SharePoint Online site (/_forms/default.aspx?wa=wsignin1.0), on an HttpListener on 127.0.0.1 that knows one user.
// The service issues a token for that user when the token applies to this site; the site trades it for FedAuth and rtFa cookies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Braravik.Connector.SharePoint.Stubs
{
    public sealed class SignInService : IDisposable
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private static readonly XNamespace Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly HttpListener listener = new HttpListener();
        private readonly string userName;
        private readonly string password;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public SignInService(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        /// <summary>
        /// The site's root, which also serves the sign-in service at /extSTS.srf
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// The user that each FedAuth cookie given out signs in
        /// </summary>
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string answer = "";
            lock (tokens)
            {
                if (context.Request.Url.AbsolutePath == "/extSTS.srf")
                    answer = IssueToken(XDocument.Parse(body).Descendants().ToList()).ToString();
                else if (context.Request.Url.AbsolutePath == "/_forms/default.aspx" && tokens.TryGetValue(body, out var user))
                {
                    var fedAuth = Guid.NewGuid().ToString("N");
                    Sessions[fedAuth] = user;
                    context.Response.Headers.Add("Set-Cookie", "FedAuth=" + fedAuth + "; path=/, rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
                }
                else
                    context.Response.StatusCode = 403;
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement IssueToken(List<XElement> request)
        {
            string Value(string name) => request.FirstOrDefault(element => element.Name.LocalName == name)?.Value;

            if (Value("Username") != userName || Value("Password") != password)
                return Envelope(Fault("Authentication Failure: the user name or the password is wrong."));
            if (Value("Address") != Url)
                return Envelope(Fault("Invalid STS request: the token does not apply to a known site."));

            var token = "t=" + Guid.NewGuid().ToString("N");
            tokens[token] = userName;
            // The reply here holds only the token, while the real service's response also gives
            // the token's lifetime. Tokens here stay valid as long as the service runs.
            return Envelope(new XElement(Trust + "RequestSecurityTokenResponse",
                new XElement(Trust + "RequestedSecurityToken", new XElement(Security + "BinarySecurityToken", token))));
        }

        private static XElement Fault(string message)
        {
            return new XElement(Soap + "Fault",
                new XElement(Soap + "Code", new XElement(Soap + "Value", "S:Sender")),
                new XElement(Soap + "Reason", new XElement(Soap + "Text", message)));
        }

        private static XElement Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body", body));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
