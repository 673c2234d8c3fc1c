/*
 * Keeps the signing keystore as raw bytes and provides the ticket encryption, XML signing and XML
 * verification used by the SSO client. The static constructor loads the default keystore file
 * through SSO_FileUtil and sets isGetKeystore to 1 only when the bytes were read. SSO_Client
 * checks that flag before each request and loads the keystore from its own config directory if the
 * flag is still 0. Signing and verification both open keystore with keystorePass as an
 * X509Certificate2 and use its RSA key. The AES helpers are independent of the keystore and return
 * null on any failure.
 */
using System;
using System.IO;	
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace SSO_AssertClient
{
	//为Cookie及SOAPMessage提供的加密，数字签名及验证的方法	
	internal class SSO_AssertSec
	{
		private static string keystoreType = "JKS";
		/// <summary>
		/// Password used to open the keystore bytes in both AuthnRequest signing and Response
		/// verification.
		/// </summary>
		private static string keystorePass = "<KEYSTORE_PASSWORD>";
		private static string privateKeyAlias = "sso-key";
		private static string privateKeyPass = "<PRIVATE_KEY_PASSWORD>";
		private static string certificateAlias = "sso-key";
		private static string DEFAULT_KEYSTORE_FILE = "keystore.p12";
		/// <summary>
		/// File name relative to SSO_Client's config directory, used when the default keystore
		/// could not be read.
		/// </summary>
		internal static string keystoreFile = DEFAULT_KEYSTORE_FILE;
		/// <summary>
		/// Raw PKCS#12 bytes shared by signing and verification; stays null until a load succeeds.
		/// </summary>
		internal static byte [] keystore = null;
		/// <summary>
		/// 0 until keystore bytes have been read; SSO_Client reloads from its config path while it
		/// is 0.
		/// </summary>
		internal static int isGetKeystore = 0;

		//读出默认keystore
		static SSO_AssertSec()
		{
			if (keystore == null)
			{
				// A missing file or a null stream returns early, so isGetKeystore stays 0 and the
				// load is retried later from SSO_Client.
				string keystorePath = SSO_FileUtil.GetFilePath(DEFAULT_KEYSTORE_FILE);
				if (keystorePath == null || !File.Exists(keystorePath))
				{
					return;
				}
				Stream s = SSO_FileUtil.FileToStream(keystorePath);
				if (s == null)
				{
					return;
				}
				keystore = SSO_FileUtil.StreamToBytes(s);
			}
			isGetKeystore = 1;
			SSO_LogManager.WriteLog(LogFile.Info, "get default security file success.");
		}

		//AES 加密ticket
		//===================================
		internal static byte[] AESEncrypt(byte[] Data, string Key, string Vector)
		{
			// Key is padded with spaces to 32 characters, and its first 32 UTF-8 bytes become an
			// AES-256 key; for example "abc" becomes "abc" followed by 29 spaces. Longer keys are
			// cut at 32 bytes.
			byte[] rgbKey = new byte[32];
			Array.Copy(UTF8Encoding.UTF8.GetBytes(Key.PadRight(rgbKey.Length)), rgbKey, rgbKey.Length);

			// The IV is derived the same way, at 16 bytes, which is one AES block.
			byte[] rgbIV = new byte[16];
			Array.Copy(UTF8Encoding.UTF8.GetBytes(Vector.PadRight(rgbIV.Length)), rgbIV, rgbIV.Length);

			byte[] result = null;

			// The RijndaelManaged defaults apply here: a 128-bit block, CBC mode and PKCS7
			// padding.
			RijndaelManaged rm = new RijndaelManaged();
			try
			{
				//Encryptor 
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream write = new CryptoStream(ms,rm.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
					{
						write.Write(Data, 0, Data.Length);
						// FlushFinalBlock writes the padding before ToArray reads the stream, so
						// the output is rounded up to the next 16-byte multiple: 20 bytes become
						// 32, and 16 bytes also become 32.
						write.FlushFinalBlock();
						result = ms.ToArray();
					}
				}
			}
			catch
			{
				// Any exception, including a null Data, gives null, so callers must check the
				// result.
				SSO_LogManager.WriteLog(LogFile.Error, "encrypt ticket exception.");
				result = null;
			}
			return result;
		}
		
		//兼容sso 4.5 我们的断言是不做加密的
		internal static byte[] AESEncrypt(byte[] data, string Key)
		{
			RijndaelManaged provider = new RijndaelManaged();
			try
			{
				// The key bytes come unpadded from Encoding.Default. Setting Key throws unless
				// they are 16, 24 or 32 bytes long, and the catch then returns null. ECB uses no
				// IV.
				byte[] key = Encoding.Default.GetBytes(Key);
				provider.Key = key;
				provider.Mode = CipherMode.ECB;
				provider.Padding = PaddingMode.PKCS7;
				ICryptoTransform transform = provider.CreateEncryptor();
				byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
				return result;
			}
			catch
			{
				SSO_LogManager.WriteLog(LogFile.Error, "encrypt ticket exception.");
				return null;
			}
		}

		//AES 解密ticket
		//===================================
		internal static byte[] AESDecrypt(byte[] Data, string Key, string Vector)
		{
			// The key and IV must be derived exactly as in AESEncrypt for a round trip to work.
			byte[] rgbKey = new byte[32];
			Array.Copy(UTF8Encoding.UTF8.GetBytes(Key.PadRight(rgbKey.Length)), rgbKey, rgbKey.Length);

			byte[] rgbIV = new byte[16];
			Array.Copy(UTF8Encoding.UTF8.GetBytes(Vector.PadRight(rgbIV.Length)), rgbIV, rgbIV.Length);

			byte[] result = null;
			RijndaelManaged rm = new RijndaelManaged();
			try
			{
				using (MemoryStream ms = new MemoryStream(Data))
				{
					using (CryptoStream read = new CryptoStream(ms, rm.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Read))
					{
						using (MemoryStream outPut = new MemoryStream())
						{
							byte[] buffer = new byte[1024];
							int n = 0;
							// Reads 1 KB at a time until Read returns 0. A padding error on the
							// last block throws and is turned into null.
							while ((n = read.Read(buffer, 0, buffer.Length)) > 0)
							{
								outPut.Write(buffer, 0, n);
							}
							result = outPut.ToArray();
						}
					}
				}
			}
			catch
			{
				SSO_LogManager.WriteLog(LogFile.Error, "decrypt ticket exception.");
				result = null;
			}
			return result;
		}
		
		//兼容sso 4.5 
		internal static byte[] AESDecrypt(byte[] data, string Key)
		{
			RijndaelManaged provider = new RijndaelManaged();
			try
			{
				// Mirrors the ECB AESEncrypt overload, so the same key string and encoding are
				// needed to decrypt.
				byte[] key = Encoding.Default.GetBytes(Key);
				provider.Key = key;
				provider.Mode = CipherMode.ECB;
				provider.Padding = PaddingMode.PKCS7;
				ICryptoTransform transform = provider.CreateDecryptor();
				byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
				return result;
			}
			catch
			{
				SSO_LogManager.WriteLog(LogFile.Error, "decrypt ticket exception.");
				return null;
			}
		}

		//XML的签名及验证
		//1.Doc: XML的 XmlDocument格式
		//2.Key: RSA算法的公钥 或 私钥
		//===================================
		private static void SSO_AssertSec_XmlSign(XmlDocument Doc, RSA Key)
		{
			if (Doc == null)
			{
				// These argument checks throw to the caller; the public wrappers catch the
				// exception.
				throw new ArgumentException("Doc");
			}

			if (Key == null)
			{
				throw new ArgumentException("Key");
			}

			SignedXml signedXml = new SignedXml(Doc);
			signedXml.SigningKey = Key;
			Reference reference = new Reference();
			// The empty Uri references the whole document. The enveloped transform leaves the
			// Signature element out of the digest, so appending it afterwards does not change what
			// was signed.
			reference.Uri = "";

			XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
			reference.AddTransform(env);
			signedXml.AddReference(reference);
			//compute the signature
			signedXml.ComputeSignature();
			// KeyInfo is set after ComputeSignature; it is not part of SignedInfo, so it does not
			// affect the signature value.
			KeyInfo keyInfo = new KeyInfo();
			keyInfo.AddClause(new RSAKeyValue(Key));
			signedXml.KeyInfo = keyInfo;
			XmlElement xmlDigitalSignature = signedXml.GetXml();
			// ImportNode brings the signature element into Doc before it is appended as the last
			// child of the root.
			Doc.DocumentElement.AppendChild(Doc.ImportNode(xmlDigitalSignature,true));
		}
		
		private static bool SSO_AssertSec_XmlVerify(XmlDocument Doc, RSA Key)
		{
			if (Doc == null)
			{
				throw new ArgumentException("Doc");
			}
			if (Key == null)
			{
				throw new ArgumentException("Key");
			}

			SignedXml signedXml  = new SignedXml(Doc);
			// Matches the qualified name "ds:Signature", so the signature must use the ds prefix.
			// If none is found, nodeList[0] is null, LoadXml throws, and the caller returns false.
			XmlNodeList nodeList = Doc.GetElementsByTagName("ds:Signature");
			signedXml.LoadXml((XmlElement)nodeList[0]);
			// Checks against the supplied key only and ignores any KeyInfo in the message.
			bool result = signedXml.CheckSignature(Key);
			return result;
		}
		
		//对AuthnRequest消息进行数字签名 
		internal static XmlDocument SSO_AssertSec_AuthnRequestSign(XmlDocument AuthnRequest)
		{
			if (AuthnRequest == null)
			{
				return null;
			}

			X509Certificate2 cert2 = null;
			try
			{
			    // MachineKeySet is tried first. On any exception the load is retried with default
			    // flags, and null is returned only if that also fails.
			    cert2 = new X509Certificate2(keystore, keystorePass, X509KeyStorageFlags.MachineKeySet);

    		    // Without a private key, the document is returned unsigned.
    		    if (cert2.HasPrivateKey)
    		    {
    				RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert2.PrivateKey;
    				SSO_AssertSec_XmlSign(AuthnRequest, privateKey);
    		    }
			}
			catch (Exception e)
			{
                SSO_LogManager.WriteLog(LogFile.Error, "authnrequest sign exception.");
                SSO_LogManager.WriteLog(LogFile.Error, "exception is: " + e.Message);
        		try
                {
                	cert2 = new X509Certificate2(keystore, keystorePass);
			        if (cert2.HasPrivateKey)
			        {
				        RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert2.PrivateKey;
				        SSO_AssertSec_XmlSign(AuthnRequest, privateKey);
				    }
                }
                catch (Exception e2)
                {
                    SSO_LogManager.WriteLog(LogFile.Error, "authnrequest sign exception.");
                    SSO_LogManager.WriteLog(LogFile.Error, "exception is: " + e2.Message);
                    return(null);
                }
			}
			// Returns the same instance, signed in place.
			return (AuthnRequest);
		}

		internal static bool SSO_AssertSec_ResponseVerify(XmlDocument Response)
		{
			Boolean result = false;

			try
			{
			    X509Certificate2 cert2 = new X509Certificate2(keystore, keystorePass);

				// Any failure to open the keystore, cast the key or find the signature ends in the
				// catch and yields false.
				RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert2.PrivateKey;

				result = SSO_AssertSec_XmlVerify(Response, privateKey);
			} 
			catch (Exception) 
			{
                SSO_LogManager.WriteLog(LogFile.Error, "verify response exception.");
				return false;
			}
			
			return (result);
		}
	}
}
