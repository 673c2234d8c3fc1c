/*
 * Provides the public client calls for asserting and logging out a ticket against a provider web
 * service. The static constructor reads spconfig.properties into the shared proconfig table and
 * sets the log flag and ticket key. Each request first reloads the config and the keystore from
 * configFilePath if the default loads failed, so setConfigFilePath has to be called before a
 * request in that case. Missing arguments are then taken from the config, and the ticket is
 * parsed. The code builds an AuthnRequest and sends it by SOAP or POST to the endpoint with the
 * method name stripped, then parses the response. A second request for a sub-account can
 * optionally follow. All flags and the config table are static and shared by every instance.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Web;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace SSO_AssertClient
{
	public class SSO_Client : ErrorCode, iSSO_Client
	{
		/// <summary>
		/// Request types passed to SSO_AssertUtil_AuthnRequestCreate: login, logout, and the
		/// follow-up sub-account request.
		/// </summary>
		public static int REQUEST_TYPE_LOGIN = 0;          
		public static int REQUEST_TYPE_LOGOUT = 1;
		public static int REQUEST_TYPE_SUBACCOUNT = 2;

		/// <summary>
		/// serverEndpoint must contain this text; what comes before it, minus one separator
		/// character, becomes the service URL, and the text itself is the method name sent.
		/// </summary>
		private static string MethodName = "AssertionRequest";
		private static string XmlNs = "SAML2";

		/// <summary>
		/// Per-instance path, while g_ConfigFilePath is a static copy overwritten by every
		/// instance's setter.
		/// </summary>
		private string configFilePath = string.Empty;

		private static string fileName = "spconfig.properties";		 
		/// <summary>
		/// Static key/value table filled from the properties file; a repeated key keeps the last
		/// value read.
		/// </summary>
		private static Hashtable proconfig = new Hashtable();
	    internal static string g_ConfigFilePath = string.Empty;
	    /// <summary>
	    /// Starts at 2 and becomes 0 when logflag is "0" and 1 for any other value, including a
	    /// missing key.
	    /// </summary>
	    internal static int  g_logflag = 2;
	    internal static string g_ticketKey = string.Empty;
		
		/// <summary>
		/// Set to 1 only after a config file has been parsed; while it is 0, requests retry from
		/// configFilePath.
		/// </summary>
		private static int isGetProperties = 0;

		static SSO_Client()
		{
			// The int result is discarded; a failure only leaves isGetProperties at 0.
			getProperties();
		}

        public void setConfigFilePath(string p)
        {
            // This is a directory: requests append a backslash and the file name to it.
            configFilePath = p;
			g_ConfigFilePath = p;
        }

        public string getConfigFilePath()
        {
            return configFilePath;
        }

		/// <summary>
		/// Parses the file as "key:value" lines decoded with Encoding.Default and stores them in
		/// proconfig.
		/// </summary>
		private static void getPropertie(string configPath)
		{
			int i = 0;
			string partone ,parttwo = string.Empty;
			///read config file 
			Stream s = SSO_FileUtil.FileToStream(configPath);
			byte[] buffer = SSO_FileUtil.StreamToBytes(s);

			string ss = System.Text.Encoding.Default.GetString(buffer);
			// Splits on CRLF or LF and drops empty lines, so the Length check below never matches;
			// lines starting with '#' are skipped.
			string[] splitLine = ss.Split(new string[]{"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);

			while(i < splitLine.Length)
			{
				//空行，# begin这一行的不处理
				if (splitLine[i].Length == 0 || splitLine[i].StartsWith("#"))
				{
					i++;
					continue;
				}

				// Splits at the first colon only, so "a:b:c" gives key "a" and value "b:c". A line
				// without a colon stores an empty value. Nothing is trimmed, so " spurl" is a
				// different key from "spurl".
				string[] confKV = splitLine[i++].Split(new char[1]{':'},2);
	            partone = confKV[0];
	            parttwo = confKV.Length > 1 ? confKV[1] : string.Empty;
				proconfig[partone] = parttwo;
			}

			string tmp = proconfig.ContainsKey("logflag") ? proconfig["logflag"].ToString() : string.Empty;
			// Only the exact string "0" turns logging to 0.
			if("0".CompareTo(tmp) == 0)
			{
				g_logflag = 0;
			}
			else
			{
				g_logflag = 1;
			}
			// Left empty when the key is absent.
			g_ticketKey = proconfig.ContainsKey("ticketKey") ? proconfig["ticketKey"].ToString() : string.Empty;
			return;
		}

		public string filePathPrint(string filename)
		{
			// Collects five path sources for diagnostics; the first is the executable's full file
			// name rather than a directory. Nothing is read or changed.
			string[] route = {System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
				System.Environment.CurrentDirectory,
				System.IO.Directory.GetCurrentDirectory(),
				System.AppDomain.CurrentDomain.BaseDirectory,
				System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase 
			};
			StringBuilder sb = new StringBuilder();
			for(int i = 0; i < route.Length; i++)
			{
				sb.Append("\n file" + i + "= " + route[i]);
			}
			sb.Append("\n filename= "+ filename);
			return sb.ToString();
		}
		
		//读取默认配置文件
		private static int getProperties()
		{
			try
			{
				// Looks up the default config location through SSO_FileUtil.
				string configPath = SSO_FileUtil.GetFilePath(fileName) ;
				// A null path passes the first test and throws on Length; the catch then returns
				// -1.
				if (configPath != string.Empty 
					&& configPath.Length != 0
					&&File.Exists(configPath)
				   )
				{
					getPropertie(configPath);
				}
				else
				{
				    SSO_LogManager.WriteLog(LogFile.Error, "can not read default config file.");
				    return (-1);
				}
			}
			catch(Exception e)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "error happended when get config info.");
			    SSO_LogManager.WriteLog(LogFile.Error, "err is: " + e.Message);
    			return (-1);
			}

			// Reached only after a successful parse; -1 results leave the flag at 0.
			isGetProperties = 1;
		    SSO_LogManager.WriteLog(LogFile.Info, "get config properity success.");
			return (0);
		}

		/// <summary>
		/// Every failure returns at once with an ErrorCode set in the result. On success the code
		/// comes from the response parse, and the sub-account is added if one was requested.
		/// </summary>
		public AccessResult requestAssertion(
			string ticketContent,   //合法的已登录的ticket串
		 	string loginPlace,      //登录地ID
		 	string idpUrl,		    //提供者的Url 
		 	string spUrl,			//断言接收者的URL
		 	string serverEndpoint,  //提供者SOAP服务终点
		 	int reqSubAccount       //是否获取子账号，0：不获取；1：获取
			)
		{
			Hashtable ht = null;
			XmlDocument response = null;
			AccessResult result = new AccessResult();
			int respType = 0;
			string requestString = string.Empty;
			string serverString = null;
			string queryMethod = string.Empty;

			//重新读属性文件
			if (isGetProperties == 0)
			{
				// Runs only if the default config load failed. An exception from getPropertie here
				// is not caught and leaves this method.
				if (configFilePath != null 
					&& configFilePath.Length != 0
					&& File.Exists(configFilePath + "\\" + fileName)
				   )
				{
					getPropertie(configFilePath + "\\" + fileName);
					isGetProperties = 1;
				}
				else
				{
					result = new AccessResult();
					result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
					SSO_LogManager.WriteLog(LogFile.Error, "can not read config file, filepath= "+ configFilePath);
					return result;
				}
			}

			//重新读keystore
			if (SSO_AssertSec.isGetKeystore == 0)
			{
				// Same retry for the keystore, read from configFilePath plus
				// SSO_AssertSec.keystoreFile, so later signing uses these bytes.
				if (configFilePath != null 
					&& configFilePath.Length != 0
					&& File.Exists(configFilePath + "\\" + SSO_AssertSec.keystoreFile)
				   )
				{
					Stream s = SSO_FileUtil.FileToStream(configFilePath + "\\" + SSO_AssertSec.keystoreFile);
					SSO_AssertSec.keystore = SSO_FileUtil.StreamToBytes(s);
					SSO_AssertSec.isGetKeystore = 1;
				}
				else
				{
					result = new AccessResult();
					result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
					SSO_LogManager.WriteLog(LogFile.Error, "can not read security file, filepath= "+ configFilePath);
					return result;
				}
			}

			// ticket为空，失败
			if (ticketContent == null || ticketContent.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , param ticket null err.");
				// The config and keystore checks come first, so a missing config is reported
				// before an empty ticket.
				result.setResult(ErrorCode.F_RESPONSE_TYPE_REQUESTPARAMNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置登录地id项，则取默认值
            if (loginPlace == null || loginPlace.Length == 0)
            {
				// A non-empty argument wins; otherwise the config value is used, and if both are
				// empty the request fails with SPCONFIGNULL. The Hashtable keys are
				// case-sensitive.
				loginPlace = proconfig.ContainsKey("localplace") ? proconfig["localplace"].ToString() : string.Empty;
            }
            
            // 登录地id为空，失败
            if (loginPlace == null || loginPlace.Length == 0)
			{			
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item login place null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置idpUrl项，则取默认值
            if (idpUrl == null || idpUrl.Length == 0)
            {
				idpUrl = proconfig.ContainsKey("idpurl") ? proconfig["idpurl"].ToString() : string.Empty;
            }
            
            // idp url为空，失败
            if (idpUrl == null || idpUrl.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item idp url null err.");
			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置spUrl项，则取默认值
            if (spUrl == null || spUrl.Length == 0)
            {
				spUrl = proconfig.ContainsKey("spurl") ? proconfig["spurl"].ToString() : string.Empty;
            }
            
            // sp url为空，失败
            if (spUrl == null || spUrl.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item sp url null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}
            
            //如果请求参数没有配置serverEndpoint项，则取默认值
            if (serverEndpoint == null || serverEndpoint.Length == 0)
            {
				serverEndpoint = proconfig.ContainsKey("serverEndpoint") ? proconfig["serverEndpoint"].ToString() : string.Empty;
            }
            
            // serverEndpoint为空，失败
            if (serverEndpoint == null || serverEndpoint.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item server endpoint null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

			// The method name must appear in the endpoint, because the service URL is cut at it
			// below.
			if (!serverEndpoint.Contains(MethodName))
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item server endpoint method err.");
			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}


			//从合法ticket串中获取ticket中包含的用户信息
			result = SSO_AssertUtil.SSO_AssertUtil_GetTicketInfo(ticketContent);
		    // result is replaced by the object from GetTicketInfo, so whatever it holds is
		    // returned to the caller. A null or non-success result gets GETTICKET_FALSE.
		    if (result == null || result.getResult() != ErrorCode.F_RESPONSE_TYPE_SUCCESS)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "get user ticket info err.");
			    if (result == null)
			    {
			        result = new AccessResult();
			    }
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_GETTICKET_FALSE);
				return result;
			}

			//创建AuthnRequest
		    requestString = SSO_AssertUtil.SSO_AssertUtil_AuthnRequestCreate(ticketContent, loginPlace, idpUrl, spUrl, REQUEST_TYPE_LOGIN);
			// The first request is built with the login type.
			if (requestString == null)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "create authnrequest err.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_CREATEREQUEST_FALSE);
				return result;
			}

			//根据ID-FF2.0 单点登录/互认证协议发送AuthnRequest请求给提供者
			ht = new Hashtable();
		    // The parameter is named "AssertRequest" here; the sub-account request uses "assert".
		    ht["AssertRequest"] = requestString;

		    try
		    {
    		    // Cuts from one character before the method name to the end; for example
    		    // "x/svc/AssertionRequest" becomes "x/svc". If the name is at index 0, Remove(-1)
    		    // throws and the catch reports SPCONFIGNULL.
    		    serverString = serverEndpoint.Remove(serverEndpoint.IndexOf(MethodName)-1);
    		    if(serverString == null)
    		    {
	                SSO_LogManager.WriteLog(LogFile.Error, "parse sso idp url and method err.");
    			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
    				return result;
    		    }
		    }
		    catch(Exception)
		    {
                SSO_LogManager.WriteLog(LogFile.Error, "parse sso idp url and method except.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
                return result;		    
            }

            //从配置文件中读取查询方式POST, SoapBody
            queryMethod = proconfig.ContainsKey("queryMethod") ? proconfig["queryMethod"].ToString() : "0";

            // A missing queryMethod defaults to "0" and uses SOAP; any other value uses POST.
            if (queryMethod != null && "0".Equals(queryMethod))
            {
        		//创建SOAP，其中提供者的WebService终点URL为serverString，命名空间宏为MethodName
        		response = SSO_WsUtil.QuerySoapWebService(serverString, MethodName,ht, XmlNs);
            }
            else
            {
        		response = SSO_WsUtil.QueryPostWebService(serverString, MethodName,ht);
            }
			if (response == null)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "send authnrequest and receive response err.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_GETRESPONSE_FALSE);
				return result;
			}
			
		    //解析返回的HTTP响应消息
		    respType = SSO_AssertUtil.SSO_AssertUtil_ResponseParse(response);
		    
		    // The parsed code is stored before it is checked, so a failure code from the provider
		    // is returned as is.
		    result.setResult(respType);
		    if (respType != ErrorCode.F_RESPONSE_TYPE_SUCCESS)
		    {
		        return result;
		    }

		    //通过子账户 重新获取AuthnRequest
            //如果请求参数没有配置reqSubAccount项，则取默认值0
            if (reqSubAccount != 0 && reqSubAccount != 1)
            {
                // An explicit 0 or 1 is used directly. Any other value, such as the 2 passed by
                // the short overload, falls back to the config entry: "1" gives 1, anything else
                // or a missing key gives 0.
                reqSubAccount = proconfig.ContainsKey("reqSubAccount") ? ("1".Equals(proconfig["reqSubAccount"].ToString()) ? 1 : 0) : 0;
            }
            
            //如果需要获取子账户，则通过子账户 重新获取AuthnRequest
		    if (reqSubAccount == 1)
		    {
        		// Reuses the same ticket, URLs, endpoint and transport; only the request type and
        		// parameter name change.
        		requestString = SSO_AssertUtil.SSO_AssertUtil_AuthnRequestCreate(ticketContent, loginPlace, idpUrl, spUrl, REQUEST_TYPE_SUBACCOUNT);
		        if (requestString == null)
		        {
		            SSO_LogManager.WriteLog(LogFile.Error, "create authnrequest for sub account err.");
    		        result.setResult(ErrorCode.F_RESPONSE_TYPE_CREATESUBREQ_FALSE);
				    return result;
		        }

    			ht = new Hashtable();
		        ht["assert"] = requestString;

                if (queryMethod != null && "0".Equals(queryMethod))
                {
            		//创建SOAP，其中提供者的WebService终点URL为serverString，命名空间宏为MethodName
            		response = SSO_WsUtil.QuerySoapWebService(serverString, MethodName,ht, XmlNs);
                }
                else
                {
            		response = SSO_WsUtil.QueryPostWebService(serverString, MethodName,ht);
                }
			    if (response == null)
			    {
			        SSO_LogManager.WriteLog(LogFile.Error, "send authnrequest and get response err.");
    			    result.setResult(ErrorCode.F_RESPONSE_TYPE_GETSUBRESP_FALSE);
				    return result;
			    }
			
		        //解析返回的HTTP响应消息, 获取子账户
		        string sa = SSO_AssertUtil.SSO_AssertUtil_ResponseParse_SubAccount(response);
		        // A null sub-account replaces the earlier success code with PARSESUBRESP_FALSE.
		        if (sa == null)
		        {
		            SSO_LogManager.WriteLog(LogFile.Error, "get sub account err.");
    		        result.setResult(ErrorCode.F_RESPONSE_TYPE_PARSESUBRESP_FALSE);
				    return result;
		        }
		        // The account is set only on the sub-account path.
		        result.setAccount(sa);
		    }

			return result;
	    }
		
		//构造断言请求的重载方法2
		public AccessResult requestAssertion(string ticketContent)
		{
			// Passing nulls and 2 makes every setting come from the config file.
			return (requestAssertion(ticketContent, null, null, null, null, 2));
		}

		/// <summary>
		/// Follows the same steps as requestAssertion, with REQUEST_TYPE_LOGOUT in the first
		/// request, so a change to the shared steps has to be made in both. The log messages still
		/// read "request assertion".
		/// </summary>
		public AccessResult requestLogout(
			string ticketContent,   //合法的已登录的ticket串
		 	string loginPlace,      //登录地ID
		 	string idpUrl,		    //提供者的Url 
		 	string spUrl,			//断言接收者的URL
		 	string serverEndpoint,  //提供者SOAP服务终点
		 	int reqSubAccount       //是否获取子账号，0：不获取；1：获取
			)
		{
			Hashtable ht = null;
			XmlDocument response = null;
			AccessResult result = new AccessResult();
			int respType = 0;
			string requestString = string.Empty;
			string serverString = null;
			string queryMethod = string.Empty;

			//重新读属性文件
			if (isGetProperties == 0)
			{
				// Same lazy config reload as in requestAssertion; a parse exception here also
				// leaves the method.
				if (configFilePath != null 
					&& configFilePath.Length != 0
					&& File.Exists(configFilePath + "\\" + fileName)
				   )
				{
					getPropertie(configFilePath + "\\" + fileName);
					isGetProperties = 1;
				}
				else
				{
					result = new AccessResult();
					result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
					SSO_LogManager.WriteLog(LogFile.Error, "can not read config file, filepath= "+ configFilePath);
					return result;
				}
			}

			//重新读keystore
			if (SSO_AssertSec.isGetKeystore == 0)
			{
				// Same keystore reload from configFilePath.
				if (configFilePath != null 
					&& configFilePath.Length != 0
					&& File.Exists(configFilePath + "\\" + SSO_AssertSec.keystoreFile)
				   )
				{
					Stream s = SSO_FileUtil.FileToStream(configFilePath + "\\" + SSO_AssertSec.keystoreFile);
					SSO_AssertSec.keystore = SSO_FileUtil.StreamToBytes(s);
					SSO_AssertSec.isGetKeystore = 1;
				}
				else
				{
					result = new AccessResult();
					result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
					SSO_LogManager.WriteLog(LogFile.Error, "can not read security file, filepath= "+ configFilePath);
					return result;
				}
			}

			// ticket为空，失败
			if (ticketContent == null || ticketContent.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , param ticket null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_REQUESTPARAMNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置登录地id项，则取默认值
            if (loginPlace == null || loginPlace.Length == 0)
            {
				loginPlace = proconfig.ContainsKey("localplace") ? proconfig["localplace"].ToString() : string.Empty;
            }
            
            // 登录地id为空，失败
            if (loginPlace == null || loginPlace.Length == 0)
			{			
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item login place null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置idpUrl项，则取默认值
            if (idpUrl == null || idpUrl.Length == 0)
            {
				idpUrl = proconfig.ContainsKey("idpurl") ? proconfig["idpurl"].ToString() : string.Empty;
            }
            
            // idp url为空，失败
            if (idpUrl == null || idpUrl.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item idp url null err.");
			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

            //如果请求参数没有配置spUrl项，则取默认值
            if (spUrl == null || spUrl.Length == 0)
            {
				spUrl = proconfig.ContainsKey("spurl") ? proconfig["spurl"].ToString() : string.Empty;
            }
            
            // sp url为空，失败
            if (spUrl == null || spUrl.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item sp url null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}
            
            //如果请求参数没有配置serverEndpoint项，则取默认值
            if (serverEndpoint == null || serverEndpoint.Length == 0)
            {
				// Same fallback: the argument first, then the config key, and SPCONFIGNULL when
				// both are empty.
				serverEndpoint = proconfig.ContainsKey("serverEndpoint") ? proconfig["serverEndpoint"].ToString() : string.Empty;
            }
            
            // serverEndpoint为空，失败
            if (serverEndpoint == null || serverEndpoint.Length == 0)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item server endpoint null err.");
				result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}

			if (!serverEndpoint.Contains(MethodName))
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "request assertion , config item server endpoint method err.");
			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
				return result;
			}


			//从合法ticket串中获取ticket中包含的用户信息
			result = SSO_AssertUtil.SSO_AssertUtil_GetTicketInfo(ticketContent);
		    // A null or non-success ticket result becomes GETTICKET_FALSE.
		    if (result == null || result.getResult() != ErrorCode.F_RESPONSE_TYPE_SUCCESS)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "get user ticket info err.");
			    if (result == null)
			    {
			        result = new AccessResult();
			    }
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_GETTICKET_FALSE);
				return result;
			}

			//创建AuthnRequest
		    requestString = SSO_AssertUtil.SSO_AssertUtil_AuthnRequestCreate(ticketContent, loginPlace, idpUrl, spUrl, REQUEST_TYPE_LOGOUT);
			if (requestString == null)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "create authnrequest err.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_CREATEREQUEST_FALSE);
				return result;
			}

			//根据ID-FF2.0 单点登录/互认证协议发送AuthnRequest请求给提供者
			ht = new Hashtable();
		    ht["AssertRequest"] = requestString;

		    try
		    {
    		    // Same cut of the endpoint at the method name; an index of 0 throws and is
    		    // reported as SPCONFIGNULL.
    		    serverString = serverEndpoint.Remove(serverEndpoint.IndexOf(MethodName)-1);
    		    if(serverString == null)
    		    {
	                SSO_LogManager.WriteLog(LogFile.Error, "parse sso idp url and method err.");
    			    result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
    				return result;
    		    }
		    }
		    catch(Exception)
		    {
                SSO_LogManager.WriteLog(LogFile.Error, "parse sso idp url and method except.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_SPCONFIGNULL_FALSE);
                return result;		    
            }

            //从配置文件中读取查询方式POST, SoapBody
            queryMethod = proconfig.ContainsKey("queryMethod") ? proconfig["queryMethod"].ToString() : "0";

            // "0" or a missing key means SOAP; anything else means POST.
            if (queryMethod != null && "0".Equals(queryMethod))
            {
        		//创建SOAP，其中提供者的WebService终点URL为serverString，命名空间宏为MethodName
        		response = SSO_WsUtil.QuerySoapWebService(serverString, MethodName,ht, XmlNs);
            }
            else
            {
        		response = SSO_WsUtil.QueryPostWebService(serverString, MethodName,ht);
            }
			if (response == null)
			{
			    SSO_LogManager.WriteLog(LogFile.Error, "send authnrequest and receive response err.");
    			result.setResult(ErrorCode.F_RESPONSE_TYPE_GETRESPONSE_FALSE);
				return result;
			}
			
		    //解析返回的HTTP响应消息
		    respType = SSO_AssertUtil.SSO_AssertUtil_ResponseParse(response);
		    
		    // The provider's code is returned as is when it is not success.
		    result.setResult(respType);
		    if (respType != ErrorCode.F_RESPONSE_TYPE_SUCCESS)
		    {
		        return result;
		    }

		    //通过子账户 重新获取AuthnRequest
            //如果请求参数没有配置reqSubAccount项，则取默认值0
            if (reqSubAccount != 0 && reqSubAccount != 1)
            {
                // Values other than 0 or 1 fall back to the config, with 0 as the default.
                reqSubAccount = proconfig.ContainsKey("reqSubAccount") ? ("1".Equals(proconfig["reqSubAccount"].ToString()) ? 1 : 0) : 0;
            }
            
            //如果需要获取子账户，则通过子账户 重新获取AuthnRequest
		    if (reqSubAccount == 1)
		    {
        		// The sub-account request is built the same way as after login.
        		requestString = SSO_AssertUtil.SSO_AssertUtil_AuthnRequestCreate(ticketContent, loginPlace, idpUrl, spUrl, REQUEST_TYPE_SUBACCOUNT);
		        if (requestString == null)
		        {
		            SSO_LogManager.WriteLog(LogFile.Error, "create authnrequest for sub account err.");
    		        result.setResult(ErrorCode.F_RESPONSE_TYPE_CREATESUBREQ_FALSE);
				    return result;
		        }

    			ht = new Hashtable();
		        ht["assert"] = requestString;

                if (queryMethod != null && "0".Equals(queryMethod))
                {
            		//创建SOAP，其中提供者的WebService终点URL为serverString，命名空间宏为MethodName
            		response = SSO_WsUtil.QuerySoapWebService(serverString, MethodName,ht, XmlNs);
                }
                else
                {
            		response = SSO_WsUtil.QueryPostWebService(serverString, MethodName,ht);
                }
			    if (response == null)
			    {
			        SSO_LogManager.WriteLog(LogFile.Error, "send authnrequest and get response err.");
    			    result.setResult(ErrorCode.F_RESPONSE_TYPE_GETSUBRESP_FALSE);
				    return result;
			    }
			
		        //解析返回的HTTP响应消息, 获取子账户
		        string sa = SSO_AssertUtil.SSO_AssertUtil_ResponseParse_SubAccount(response);
		        if (sa == null)
		        {
		            SSO_LogManager.WriteLog(LogFile.Error, "get sub account err.");
    		        result.setResult(ErrorCode.F_RESPONSE_TYPE_PARSESUBRESP_FALSE);
				    return result;
		        }
		        result.setAccount(sa);
		    }

			return result;
	    }
		
		//构造断言请求的重载方法2
		public AccessResult requestLogout(string ticketContent)
		{
			// Takes every setting from the config, with the sub-account choice also from config.
			return (requestLogout(ticketContent, null, null, null, null, 2));
		}
	}//~  end of class SSO_Client
}
