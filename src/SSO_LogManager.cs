using System;
using System.IO;

namespace SSO_AssertClient
{
	/// <summary>
	/// Appends one line per message to SSO_[category].log in the configuration folder; writes
	/// nothing while logflag is 0 and never throws, as it is called from catch blocks.
	/// </summary>
	internal class SSO_LogManager
	{
		internal static void WriteLog(LogFile type, string msg)
		{
			try
			{
				if (SSO_Client.g_logflag == 0)
				{
					return;
				}

				string path = SSO_Client.g_ConfigFilePath;
				if (path == null || path.Length == 0)
				{
					path = AppDomain.CurrentDomain.BaseDirectory;
				}
				else if (File.Exists(path))
				{
					path = Path.GetDirectoryName(path);
				}

				SSO_FileUtil.simpleLog(path + "\\SSO_" + type + ".log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + "\r\n");
			}
			catch (Exception)
			{
			}
		}
	}
}
