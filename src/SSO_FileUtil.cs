/*
 * Moves bytes between streams, arrays and files, locates a file beside the running application and
 * appends raw text to a log file. The read helpers return null on null input or any exception,
 * while StreamToFile and simpleLog let exceptions escape. GetFilePath also stores the path it
 * finds in the static SSO_Client.g_ConfigFilePath.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Diagnostics;

namespace SSO_AssertClient
{
	internal class SSO_FileUtil
	{
		/// <summary>
		/// Sizes the buffer from Length, so the stream must support it, then rewinds to 0 so the
		/// caller can read the stream again.
		/// </summary>
		internal static byte[] StreamToBytes(Stream stream)
		{
			if (stream == null)
			{
				return null;
			}

			byte[] bytes = new byte[stream.Length];

			try
			{
				stream.Read(bytes, 0, bytes.Length);
				stream.Seek(0, SeekOrigin.Begin);
			}
			catch (Exception)
			{
				return null;
			}

			return bytes;
		}

		/// <summary>
		/// The MemoryStream wraps the given array without copying it and cannot grow.
		/// </summary>
		internal Stream BytesToStream(byte[] bytes)
		{
			Stream stream = null;

			if (bytes == null)
			{
				return null;
			}

			try
			{
				stream = new MemoryStream(bytes);
			}
			catch (Exception)
			{
				return null;
			}

			return stream;
		}

		internal static void StreamToFile(Stream stream, string fileName)
		{
			byte[] bytes = new byte[stream.Length];
			stream.Read(bytes, 0, bytes.Length);
			stream.Seek(0, SeekOrigin.Begin);

			FileStream fileStream = new FileStream(fileName, FileMode.Create);
			BinaryWriter bw = new BinaryWriter(fileStream);
			bw.Write(bytes);
			bw.Close();
			fileStream.Close();
		}

		/// <summary>
		/// Reads the whole file into memory and closes it, so the returned stream holds no file
		/// handle.
		/// </summary>
		internal static Stream FileToStream(string fileName)
		{
			Stream stream = null;

			if (fileName == null)
			{
				return null;
			}

			try
			{
				FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				byte[] bytes = new byte[fileStream.Length];
				fileStream.Read(bytes, 0, bytes.Length);
				fileStream.Close();
				stream = new MemoryStream(bytes);
			}
			catch (Exception)
			{
				return null;
			}

			return stream;
		}

		internal static string GetFilePath(string fileName)
		{
			string fileInAppPath = string.Empty;

			if (fileName == null)
			{
				return null;
			}

			try
			{
				string[] paths = new string[]{
														 Process.GetCurrentProcess().MainModule.FileName,
														 Environment.CurrentDirectory,
														 System.IO.Directory.GetCurrentDirectory(),
														 AppDomain.CurrentDomain.BaseDirectory,
														 AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
														 HttpRuntime.AppDomainAppPath,
														 HttpContext.Current == null ? null : HttpContext.Current.Server.MapPath("/")
										   };
				// Candidates are tried in order and the first existing file wins. A path ending in
				// exe gives its directory: C:\app\svc.exe with sso.xml yields C:\app\sso.xml. A
				// null or too-short entry throws in the inner try and is skipped.
				foreach (string path in paths)
				{
					try
					{
						if (path[path.Length - 1].Equals('e') && path[path.Length - 2].Equals('x') && path[path.Length - 3].Equals('e'))
						{
							fileInAppPath = path.Substring(0, path.LastIndexOf("\\")) + "\\" + fileName;
						}
						else if(path[path.Length - 1].Equals('\\'))
						{
							fileInAppPath = path + fileName;
						}
						else
						{
							fileInAppPath = path + "\\" + fileName;
						}

						if (File.Exists(fileInAppPath))
						{
							break;
						}
					}
					catch (Exception)
					{
					}
				}

				// fileInAppPath keeps the last candidate even when none matched, hence this second
				// check.
				if (!File.Exists(fileInAppPath))
				{
					return null;
				}
			}
			catch (Exception e)
			{
				SSO_LogManager.WriteLog(LogFile.Error, "get file path except, e is: " + e.Message);
				return null;
			}
            SSO_Client.g_ConfigFilePath = fileInAppPath;
			return fileInAppPath;
		}

		internal static void simpleLog(string logfile, string logstr)
		{
			// Append creates a missing file; text goes out as UTF-8 with no newline added.
			FileStream fs = new FileStream(logfile, FileMode.Append);
			byte[] byteLog = new UTF8Encoding().GetBytes(logstr);
			fs.Write(byteLog, 0, byteLog.Length);
			fs.Flush();
			fs.Close();
		}
	}
}
