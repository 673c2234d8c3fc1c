/*
 * Shared fixture for both test classes. Its static fields start one IdpStub on a free loopback
 * port and write the main settings folder. Its helpers build and encrypt tickets, read the error
 * log and run a login in a separate AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SSO_AssertClient;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSO_AssertClient.Tests
{
    /// <summary>
    /// Settings folders, tickets and a fresh AppDomain for the tests; the library reads its
    /// settings and keystore once per process.
    /// </summary>
    internal static class Sample
    {
        /// <summary>
        /// The key is 16 ASCII bytes, which gives AES-128. Prepare writes the same text as
        /// ticketKey, so Encrypt and the library agree.
        /// </summary>
        private const string TicketKey = "TEST_TICKET_KEY1";
        /// <summary>
        /// Static initializers run in textual order. Folder must come after Endpoint, or it would
        /// write an empty serverEndpoint.
        /// </summary>
        internal static readonly string Endpoint = StartProvider();
        internal static readonly string Folder = Prepare("main", "0", Endpoint);

        /// <summary>Starts the stand-in provider on a free port; paired-* accounts have sub-accounts.</summary>
        private static string StartProvider()
        {
            // The port is released by ClosedPort just before HttpListener binds it.
            string prefix = "http://127.0.0.1:" + ClosedPort() + "/";
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            pairs["paired-soap"] = "sub-soap";
            pairs["paired-settings"] = "sub-settings";
            pairs["paired-post"] = "sub-post";
            new IdpStub(prefix, pairs);
            return prefix + "AssertionRequest";
        }

        internal static string Prepare(string name, string queryMethod, string serverEndpoint)
        {
            // A new GUID directory for each call keeps settings, keystore and logs apart between
            // folders and between test runs.
            string folder = Path.Combine(Path.GetTempPath(), "sso-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", "keystore.p12"), Path.Combine(folder, "keystore.p12"));
            // Every folder has logflag 1 so errors are logged, and reqSubAccount 1 so the
            // one-argument forms ask for a sub-account.
            File.WriteAllText(Path.Combine(folder, "spconfig.properties"),
                "# test settings\r\nlogflag:1\r\nlocalplace:settings-place\r\nidpurl:http://127.0.0.1/idp\r\nspurl:http://127.0.0.1/sp\r\n" +
                "serverEndpoint:" + serverEndpoint + "\r\nqueryMethod:" + queryMethod + "\r\nreqSubAccount:1\r\nticketKey:" + TicketKey + "\r\n");
            return folder;
        }

        internal static iSSO_Client Client()
        {
            iSSO_Client client = new SSO_Client();
            client.setConfigFilePath(Folder);
            return client;
        }

        internal static string Ticket(string account, long validTime)
        {
            // The ticket is '*'-separated key:value fields ending in '*'. For example,
            // Ticket("bob", 5) gives
            // "ticketId:T-bob*userAccount:bob*loginPlace:place-bob*createTime:1700000000000*validTime:5*".
            return "ticketId:T-" + account + "*userAccount:" + account + "*loginPlace:place-" + account + "*createTime:1700000000000*validTime:" + validTime + "*";
        }

        internal static long InOneHour()
        {
            // Milliseconds since the Unix epoch, taken from UtcNow so the value does not depend on
            // the local time zone.
            return (long)(DateTime.UtcNow.AddHours(1) - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        internal static string Encrypt(string ticket)
        {
            // ECB mode with PKCS7 padding uses no IV, so the same ticket always encrypts to the
            // same Base64 text.
            RijndaelManaged aes = new RijndaelManaged { Key = Encoding.ASCII.GetBytes(TicketKey), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            byte[] plain = Encoding.UTF8.GetBytes(ticket);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        internal static int ClosedPort()
        {
            // Port 0 lets the OS choose a free port. Stopping the listener frees it again, so
            // callers get a port nothing listens on at that moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static string ErrorLog(string folder)
        {
            string log = Path.Combine(folder, "SSO_Error.log");
            // Returns an empty string when nothing has been logged yet, so Assert.Contains fails
            // with a message instead of an IO exception.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        /// <summary>Runs the caller in a new AppDomain, where the library's statics start empty.</summary>
        internal static string InNewDomain(string folder, string ticket)
        {
            // Reusing the current setup information lets the new domain load the test and library
            // assemblies from the same base directory.
            AppDomain domain = AppDomain.CreateDomain("sso-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Caller derives from MarshalByRefObject, so Login runs inside the new domain
                // through a proxy and only the string result crosses back.
                Caller caller = (Caller)domain.CreateInstanceAndUnwrap(typeof(Caller).Assembly.FullName, typeof(Caller).FullName);
                return caller.Login(folder, ticket);
            }
            finally
            {
                // Unloading in finally discards that domain's library statics even when Login
                // throws.
                AppDomain.Unload(domain);
            }
        }
    }

    public class Caller : MarshalByRefObject
    {
        /// <summary>Returns the result code and the account, as "result account".</summary>
        public string Login(string folder, string ticket)
        {
            iSSO_Client client = new SSO_Client();
            if (folder != null)
            {
                client.setConfigFilePath(folder);
            }
            AccessResult result = client.requestAssertion(ticket);
            // A null account concatenates as empty, so a failure without an account reads like
            // "215 ".
            return result.getResult() + " " + result.getAccount();
        }
    }
}
