/*
 * Integration tests that send signed requests through SSO_Client to the IdpStub that Sample starts
 * once per run. They cover login, sub-account lookup, logout, expiry, a status with no failure
 * code, another culture and time zone, the one-argument forms and a plain-POST settings folder.
 * Sample.Folder has queryMethod 0; the plain-POST test uses a folder with queryMethod 1.
 */
using System;
using System.Globalization;
using System.Threading;
using SSO_AssertClient;
using Xunit;

namespace SSO_AssertClient.Tests
{
    /// <summary>Requests through SSO_Client to the stand-in provider that Sample starts.</summary>
    public class ProviderTests
    {
        /// <summary>
        /// reqSubAccount 1 asks the stub for the sub-account paired with the ticket's account; 0
        /// asks for a plain assertion.
        /// </summary>
        private static AccessResult Login(string ticket, int reqSubAccount)
        {
            return Sample.Client().requestAssertion(ticket, "place-x", "http://127.0.0.1/idp", "http://127.0.0.1/sp", Sample.Endpoint, reqSubAccount);
        }

        [Fact]
        public void SignedLoginOverSoapSucceedsWithTheTicketsFields()
        {
            long validTime = Sample.InOneHour();

            // The stub returns Success only when the signature verifies, IssueInstant is within
            // five minutes of its UTC clock and the account is not empty.
            AccessResult result = Login(Sample.Ticket("soap-user", validTime), 0);

            Assert.Equal(200, result.getResult());
            Assert.Equal("soap-user", result.getAccount());
            Assert.Equal("place-soap-user", result.getLoginPlace());
            Assert.Equal(1700000000000L, result.getLoginTime());
            Assert.Equal(validTime, result.getExpiredTime());
        }

        [Fact]
        public void SubAccountReplacesTheAccountOrFailsWith225WhenNoneIsPaired()
        {
            // The stub pairs paired-soap with sub-soap. "unpaired" has no entry, so the stub
            // answers Failure:404, which the client reports as 225.
            AccessResult paired = Login(Sample.Ticket("paired-soap", Sample.InOneHour()), 1);
            AccessResult unpaired = Login(Sample.Ticket("unpaired", Sample.InOneHour()), 1);

            Assert.Equal(200, paired.getResult());
            Assert.Equal("sub-soap", paired.getAccount());
            Assert.Equal(225, unpaired.getResult());
        }

        [Fact]
        public void AfterLogoutTheTicketIsRefusedWith300()
        {
            // The stub keeps logged-out tickets in memory for the whole run, so this ticket's
            // account must not be reused by another test.
            string ticket = Sample.Ticket("leaving", Sample.InOneHour());

            AccessResult logout = Sample.Client().requestLogout(ticket, "place-x", "http://127.0.0.1/idp", "http://127.0.0.1/sp", Sample.Endpoint, 0);

            // The logout adds the exact ticket string to the stub's set. A later login with that
            // string gets Failure:300 and the client reports 300.
            Assert.Equal(200, logout.getResult());
            Assert.Equal(300, Login(ticket, 0).getResult());
        }

        [Theory]
        [InlineData("expired", true, 211)]
        [InlineData("", false, 220)]
        public void ExpiredAssertionOrStatusWithoutFailureCodeFails(string account, bool expired, int code)
        {
            // For "expired", validTime equals the ticket's createTime, which is in the past, and
            // it becomes NotOnOrAfter, giving 211. For an empty userAccount the stub answers
            // "Requester", a status with no Failure code, giving 220.
            Assert.Equal(code, Login(Sample.Ticket(account, expired ? 1700000000000L : Sample.InOneHour()), 0).getResult());
        }

        [Fact]
        public void LoginSucceedsUnderAnotherCultureAndTimeZone()
        {
            // Culture and TZ are process-wide state, so they are saved here and restored in
            // finally. ClearCachedData drops the cached local zone so a changed TZ can take
            // effect.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string zone = Environment.GetEnvironmentVariable("TZ");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The stub parses IssueInstant only in its fixed UTC format, so a stamp in local
                // time or culture-specific format would fail here.
                Assert.Equal(200, Login(Sample.Ticket("abroad", Sample.InOneHour()), 0).getResult());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void OneArgumentFormsTakeEverythingFromTheSettings()
        {
            string ticket = Sample.Ticket("paired-settings", Sample.InOneHour());

            // These forms take the endpoint and the sub-account flag from Folder's settings.
            // Because reqSubAccount is 1 there, paired-settings comes back as sub-settings.
            AccessResult login = Sample.Client().requestAssertion(ticket);
            AccessResult logout = Sample.Client().requestLogout(ticket);

            Assert.Equal(200, login.getResult());
            Assert.Equal("sub-settings", login.getAccount());
            Assert.Equal(200, logout.getResult());
        }

        [Fact]
        public void PlainPostLogsInTheSameWay()
        {
            string folder = Sample.Prepare("post", "1", Sample.Endpoint);

            // The run happens in a new AppDomain so the library loads this folder's settings
            // instead of Folder's. The result string is "code account".
            Assert.Equal("200 sub-post", Sample.InNewDomain(folder, Sample.Ticket("paired-post", Sample.InOneHour())));
        }
    }
}
