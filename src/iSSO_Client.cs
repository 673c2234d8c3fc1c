/*
 * Declares a COM interface, fixed by its GUID, for asking for assertion and logout results from
 * ticket content and for setting and reading a config file path.
 */
using System;
using System.Runtime.InteropServices;

namespace SSO_AssertClient
{
    [Guid("AA6580AB-C5B1-499e-B510-5DF3DB13C0F8")]
    public  interface iSSO_Client
    {
        /// <summary>
        /// Each member has its own dispatch ID from 0 to 6, so late-bound COM callers can reach the
        /// same-named overloads separately.
        /// </summary>
        [DispId(0)]
        AccessResult requestAssertion(string ticketContent, string loginPlace, string idpUrl, string spUrl, string serverEndpoint, Int32 reqSubAccount);

        [DispId(1)]
        AccessResult requestAssertion(string ticketContent);

        [DispId(2)]
        AccessResult requestLogout(string ticketContent, string loginPlace, string idpUrl, string spUrl, string serverEndpoint, Int32 reqSubAccount);

        [DispId(3)]
        AccessResult requestLogout(string ticketContent);

        [DispId(4)]
        string filePathPrint(string filename);

        [DispId(5)]
        void setConfigFilePath(string configFilePath);

        [DispId(6)]
        string getConfigFilePath();
   }
}
