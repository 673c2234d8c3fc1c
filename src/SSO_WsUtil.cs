/*
 * Calls remote web services over HTTP in three styles and returns the reply parsed as an
 * XmlDocument, or null after logging when a step fails. POST and GET append the method name to the
 * URL; SOAP posts an envelope to the URL itself. The SOAP namespace of each URL is read from the
 * service's WSDL on first use and kept in a static table, so later calls skip that request.
 * Requests pass through SetWebRequest and replies through ReadXmlResponse.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.IO;
using System.Text;
using System.Collections;
using System;
using System.Web;

namespace SSO_AssertClient
{
	internal class SSO_WsUtil
	{
		/// <summary>
		/// Maps a service URL to its SOAP namespace, shared by all callers for the life of the
		/// process.
		/// </summary>
		private static Hashtable _xmlNamespaces = new Hashtable();

		/// <summary>
		/// HttpWebRequest.Timeout is in milliseconds, so this is 100 seconds.
		/// </summary>
		private static int REQUEST_TIMEOUT = 100000;


		public static XmlDocument QueryPostWebService(string URL, string MethodName, Hashtable Pars)
		{
			WebResponse webResponse = null;

			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL + "/" + MethodName);
				request.Method = "POST";
				request.ContentType = "text/xml; charset=utf-8";
                SetWebRequest(request);
				// The body is the parameter values joined with no separator in Hashtable
				// enumeration order, which is not insertion order; keys are not sent.
				byte[] data = EncodeTextPars(Pars);
				WriteRequestData(request, data);
				webResponse = request.GetResponse();
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "WS post request except, e is: " + e.Message);
				return null;
			}

			return ReadXmlResponse(webResponse);
		}

		public static XmlDocument QueryGetWebService(string URL, string MethodName, Hashtable Pars)
		{
			WebResponse webResponse = null;

			try
			{
				// Pairs are URL-encoded and joined by &, so key a with value "x y" gives ?a=x+y.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL + "/" + MethodName + "?" + ParsToFormString(Pars));
				request.Method = "GET";
				request.ContentType = "application/x-www-form-urlencoded";
                SetWebRequest(request);
				webResponse = request.GetResponse();
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "WS get request except, e is: " + e.Message);
				return null;
			}

			return ReadXmlResponse(webResponse);
		}

		public static XmlDocument QuerySoapWebService(string URL, string MethodName, Hashtable Pars)
		{
			// A miss costs one WSDL request; if it fails the null namespace makes the other
			// overload log and return null, and since nothing is cached the next call retries.
			if (_xmlNamespaces.ContainsKey(URL))
			{
				return QuerySoapWebService(URL, MethodName, Pars, _xmlNamespaces[URL].ToString());
			}
			return QuerySoapWebService(URL, MethodName, Pars, GetNamespace(URL));
		}

		public static XmlDocument QuerySoapWebService(string URL, string MethodName, Hashtable Pars, string XmlNs)
		{
			if (URL == null || MethodName == null || Pars == null || XmlNs == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "query soap param null err");

				return null;
			}
			// Stored even when the caller supplied the namespace, so later three-argument calls
			// for this URL reuse it.
			_xmlNamespaces[URL] = XmlNs;

			XmlDocument ret = new XmlDocument();
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
				request.Method = "POST";
				request.ContentType = "text/xml; charset=utf-8";
				// Quoted namespace and method joined by one slash: urn:sso or urn:sso/ with method
				// M both give "urn:sso/M".
				request.Headers.Add("SOAPAction", "\"" + XmlNs + (XmlNs.EndsWith("/") ? "" : "/") + MethodName + "\"");
                SetWebRequest(request);
				byte[] data = EncodeParsToSoap(Pars, XmlNs, MethodName);
				WriteRequestData(request, data);
				ret = ReadXmlResponse(request.GetResponse());
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "WS soap request except, e is: " + e.Message);
				return null;
			}

			return ret;
		}

		private static string GetNamespace(string URL)
		{
			if (URL == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "get namespace param null err");

				return null;
			}

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL + "/AssertionRequest?wsdl");
				SetWebRequest(request);
				WebResponse response = request.GetResponse();
				StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
				doc.LoadXml(sr.ReadToEnd());
				sr.Close();
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "get namespace except, e is: " + e.Message);
				return null;
			}

			// Takes the first targetNamespace attribute anywhere in the WSDL, in document order.
			return doc.SelectSingleNode("//@targetNamespace").Value;
		}

		private static byte[] EncodeParsToSoap(Hashtable Pars, string XmlNs, string MethodName)
		{
			if (Pars == null || XmlNs == null || MethodName == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "encode soap content param null err");

				return null;
			}

			XmlDocument soapReq = new XmlDocument();
			try
			{
				soapReq.LoadXml("<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"></soap:Envelope>");
				AddDelaration(soapReq);
				XmlElement soapBody = soapReq.CreateElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
				XmlElement soapMethod = soapReq.CreateElement(MethodName);
				soapMethod.SetAttribute("xmlns", XmlNs);
				// Each key names a child element, so keys must be strings that are valid XML
				// names.
				foreach (string k in Pars.Keys)
				{
					XmlElement soapPar = soapReq.CreateElement(k);
					soapPar.InnerXml = ObjectToSoapXml(Pars[k]);
					soapMethod.AppendChild(soapPar);
				}
				soapBody.AppendChild(soapMethod);
				soapReq.DocumentElement.AppendChild(soapBody);
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "encode soap content except, e is: " + e.Message);
				return null;
			}

			return Encoding.UTF8.GetBytes(soapReq.OuterXml);
		}

		private static string ObjectToSoapXml(object o)
		{
			if (o == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "convert soap xml param null err");

				return null;
			}

			try
			{
				// Serializing then taking the root's inner XML keeps markup characters escaped, so
				// the string a<b comes back as a&lt;b, which InnerXml reads back as the original
				// text.
				XmlSerializer mySerializer = new XmlSerializer(o.GetType());
				MemoryStream ms = new MemoryStream();
				mySerializer.Serialize(ms, o);
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Encoding.UTF8.GetString(ms.ToArray()));
				if (doc.DocumentElement != null)
				{
					return doc.DocumentElement.InnerXml;
				}
				else
				{
					return o.ToString();
				}
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "object to soap except, e is: " + e.Message);
				return null;
			}
		}

		private static void SetWebRequest(HttpWebRequest request)
		{
			if (request == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "set web request param null err");

				return;
			}

			request.Credentials = CredentialCache.DefaultCredentials;
			request.Timeout = REQUEST_TIMEOUT;
		}

		private static void WriteRequestData(HttpWebRequest request, byte[] data)
		{
			if (request == null || data == null)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "write request data param null err");

				return;
			}

			try
			{
				// ContentLength must be set before GetRequestStream. Errors here are only logged,
				// so the caller still calls GetResponse and catches that failure itself.
				request.ContentLength = data.Length;
				Stream writeStream = request.GetRequestStream();
				writeStream.Write(data, 0, data.Length);
				writeStream.Close();
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "write request data except, e is: " + e.Message);
			}
		}

		private static byte[] EncodeFormPars(Hashtable Pars)
		{
			return Encoding.UTF8.GetBytes(ParsToFormString(Pars));
		}

		private static byte[] EncodeTextPars(Hashtable Pars)
		{
			return Encoding.UTF8.GetBytes(ParsToTextString(Pars));
		}

		private static string ParsToFormString(Hashtable Pars)
		{
			StringBuilder buf = new StringBuilder();
			// The foreach casts each key to string, so a non-string key throws.
			foreach (string k in Pars.Keys)
			{
				if (buf.Length > 0)
				{
					buf.Append("&");
				}
				buf.Append(HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(Pars[k].ToString()));
			}
			return buf.ToString();
		}

		private static string ParsToTextString(Hashtable Pars)
		{
			StringBuilder buf = new StringBuilder();
			foreach (string k in Pars.Keys)
			{
				buf.Append(Pars[k].ToString());
			}
			return buf.ToString();
		}

		private static XmlDocument ReadXmlResponse(WebResponse response)
		{
			XmlDocument doc = null;

			try
			{
				// Decoded as UTF-8 whatever charset the reply declares; a null response throws
				// here and becomes a null result.
				StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
				string myRespXml = sr.ReadToEnd();
				sr.Close();
				doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(myRespXml);
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "read xml response except, e is: " + e.Message);
				return null;
			}

			return doc;
		}

		private static void AddDelaration(XmlDocument doc)
		{
			XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
			doc.InsertBefore(declaration, doc.DocumentElement);
		}
	}
}
