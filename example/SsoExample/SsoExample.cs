/*
 * Command-line driver that points an SSO_Client at a settings folder and then either prints the
 * settings paths it resolves or sends one login or logout request and prints the AccessResult
 * fields. With three arguments it uses the one-argument request forms. With eight it passes the
 * login place, two URLs, endpoint and sub-account flag explicitly.
 */
using System;
using SSO_AssertClient;

namespace SsoExample
{
    /// <summary>
    /// Checks or logs out a ticket as a web site's code would, and prints the result.
    /// </summary>
    public class SsoExample
    {
        public static int Main(string[] args)
        {
            // "folder paths" passes with any extra arguments, while "folder login" alone prints
            // usage and exits with 1.
            if (args.Length < 2 || (args.Length != 3 && args.Length != 8 && args[1] != "paths"))
            {
                Console.WriteLine("usage: SsoExample <settingsFolder> <login|logout|paths> [ticket] [loginPlace idpUrl spUrl serverEndpoint reqSubAccount]");
                return 1;
            }

            iSSO_Client client = new SSO_Client();
            client.setConfigFilePath(args[0]);
            if (args[1] == "paths")
            {
                Console.WriteLine(client.getConfigFilePath());
                Console.WriteLine(client.filePathPrint("spconfig.properties"));
                return 0;
            }

            AccessResult result;
            if (args.Length == 3)
            {
                // Any verb other than login, including a misspelt one, sends a logout.
                result = args[1] == "login" ? client.requestAssertion(args[2]) : client.requestLogout(args[2]);
            }
            else
            {
                // A non-numeric flag makes int.Parse throw, so the program ends with an unhandled
                // FormatException, not exit code 1.
                int reqSubAccount = int.Parse(args[7]);
                result = args[1] == "login"
                    ? client.requestAssertion(args[2], args[3], args[4], args[5], args[6], reqSubAccount)
                    : client.requestLogout(args[2], args[3], args[4], args[5], args[6], reqSubAccount);
            }

            Console.WriteLine("result=" + result.getResult() + " account=" + result.getAccount() + " loginPlace=" + result.getLoginPlace()
                + " loginTime=" + result.getLoginTime() + " expiredTime=" + result.getExpiredTime());
            return 0;
        }
    }
}
