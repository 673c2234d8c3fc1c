// A plain stand-in for the central identity provider's AssertionRequest service, for local runs
// and tests only: it is not the provider. It checks each request's XML signature and that its
// IssueInstant is the current UTC time, answers assertion, logout and sub-account requests for
// plain tickets, and keeps logouts in memory. Its times are UTC.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs
{
    public class IdpStub
    {
        private const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string Status = "urn:oasis:names:tc:SAML:2.0:status:";
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> subAccounts;
        private readonly HashSet<string> loggedOut = new HashSet<string>();

        /// <summary>Usage: IdpStub [prefix] [account=subaccount ...]</summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new char[] { '=' }, 2);
                pairs[pair[0]] = pair[1];
            }
            new IdpStub(prefix, pairs);
            Console.WriteLine("IdpStub listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public IdpStub(string prefix, IDictionary<string, string> subAccounts)
        {
            this.subAccounts = subAccounts;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer;
                try
                {
                    answer = Encoding.UTF8.GetBytes(Answer(body));
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 400;
                    answer = Encoding.UTF8.GetBytes(e.Message);
                }
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A SOAP request carries the AuthnRequest as the text of the one child of its
        /// AssertionRequest element, and is answered in an envelope; a plain POST is the
        /// AuthnRequest itself.
        /// </summary>
        private string Answer(string body)
        {
            XmlDocument message = new XmlDocument();
            message.LoadXml(body);
            bool soap = message.DocumentElement.LocalName == "Envelope";
            string request = soap ? message.GetElementsByTagName("AssertionRequest", "*")[0].FirstChild.InnerText : body;
            string response = Response(request);
            return soap ? "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + response + "</soap:Body></soap:Envelope>" : response;
        }

        private string Response(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            string ticket = doc.GetElementsByTagName("AuthnContextClassRef", Assertion)[0].InnerText;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string segment in ticket.Split('*'))
            {
                string[] field = segment.Split(new char[] { ':' }, 2);
                if (field.Length == 2)
                {
                    fields[field[0]] = field[1];
                }
            }
            DateTime notOnOrAfter = fields.ContainsKey("validTime")
                ? DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(fields["validTime"])).UtcDateTime
                : DateTime.UtcNow.AddMinutes(30);
            string account = fields.ContainsKey("userAccount") ? fields["userAccount"] : "";
            string consent = doc.DocumentElement.GetAttribute("Consent");
            DateTime issueInstant;
            bool issuedNow = DateTime.TryParseExact(doc.DocumentElement.GetAttribute("IssueInstant"), TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out issueInstant) && Math.Abs((DateTime.UtcNow - issueInstant).TotalMinutes) < 5;

            string status = "Success";
            string subAccount = null;
            XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1 || !Verify(doc, (XmlElement)signatures[0]))
            {
                status = "Failure:201";
            }
            else if (!issuedNow)
            {
                status = "Failure:206";
            }
            else if (fields.ContainsKey("userAccount") && account.Length == 0)
            {
                status = "Requester";
            }
            else if (consent.EndsWith(":logout-request"))
            {
                loggedOut.Add(ticket);
            }
            else if (consent.EndsWith(":subaccount-request"))
            {
                if (subAccounts.ContainsKey(account))
                {
                    subAccount = subAccounts[account];
                }
                else
                {
                    status = "Failure:404";
                }
            }
            else if (loggedOut.Contains(ticket))
            {
                status = "Failure:300";
            }

            return "<saml2p:Response xmlns:saml2p=\"" + Protocol + "\" xmlns:saml2=\"" + Assertion + "\""
                + (subAccount == null ? "" : " audienceURIVal=\"" + SecurityElement.Escape(subAccount) + "\"") + ">"
                + "<saml2p:Status><saml2p:StatusCode Value=\"" + Status + status + "\"/></saml2p:Status>"
                + "<saml2:Assertion><saml2:Conditions NotBefore=\"" + Time(DateTime.UtcNow) + "\" NotOnOrAfter=\"" + Time(notOnOrAfter) + "\"/></saml2:Assertion>"
                + "</saml2p:Response>";
        }

        private static bool Verify(XmlDocument doc, XmlElement signature)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            return signedXml.CheckSignature();
        }

        private static string Time(DateTime time)
        {
            return time.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }
    }
}
