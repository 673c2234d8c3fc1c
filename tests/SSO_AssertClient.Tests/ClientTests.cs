/*
 * xUnit tests that need no reachable provider. They send requests to a loopback port that has just
 * been released, or to a wrong service path, and check the result code, the ticket fields, the
 * lines in the error log and TicketCookie parsing.
 */
using SSO_AssertClient;
using Xunit;

namespace SSO_AssertClient.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Nothing listens on this port after ClosedPort stops its listener, unless another process
        /// takes it.
        /// </summary>
        private static readonly string ClosedEndpoint = "http://127.0.0.1:" + Sample.ClosedPort() + "/AssertionRequest";

        [Fact]
        public void PlainAndBase64TicketsGiveTheTicketsFieldsWhenTheProviderIsUnreachable()
        {
            long validTime = Sample.InOneHour();
            string plain = Sample.Ticket("alice", validTime);
            // Sample.Encrypt uses the same key that Prepare writes as ticketKey, so the plain and
            // encrypted tickets must give identical fields.
            foreach (string ticket in new string[] { plain, Sample.Encrypt(plain) })
            {
                AccessResult result = Sample.Client().requestAssertion(ticket, "place-x", "http://127.0.0.1/idp", "http://127.0.0.1/sp", ClosedEndpoint, 0);

                // Even with no provider answer, the fields come from the ticket: createTime
                // 1700000000000 becomes the login time and validTime the expiry.
                Assert.Equal(ErrorCode.F_RESPONSE_TYPE_GETRESPONSE_FALSE, result.getResult());
                Assert.Equal("alice", result.getAccount());
                Assert.Equal("place-alice", result.getLoginPlace());
                Assert.Equal(1700000000000L, result.getLoginTime());
                Assert.Equal(validTime, result.getExpiredTime());
            }
        }

        [Theory]
        [InlineData("", "/AssertionRequest", 214, "param ticket null err")]
        [InlineData("not a ticket!", "/AssertionRequest", 203, "get user ticket info err")]
        [InlineData("ticketId:T*userAccount:a*", "/OtherService", 215, "server endpoint method err")]
        public void FailuresGiveTheirCodeAndAreLogged(string ticket, string path, int code, string logLine)
        {
            string endpoint = "http://127.0.0.1:" + Sample.ClosedPort() + path;

            AccessResult result = Sample.Client().requestAssertion(ticket, null, null, null, endpoint, 0);

            Assert.Equal(code, result.getResult());
            // Sample.Folder has logflag:1, so errors go to SSO_Error.log there. Contains is used
            // because that log collects lines from every test in the run.
            Assert.Contains(logLine, Sample.ErrorLog(Sample.Folder));
        }

        [Fact]
        public void WithoutSettingsFolderTheRequestFailsWith215()
        {
            // With a null folder, setConfigFilePath is never called in the fresh domain, giving
            // code 215 and an empty or null account.
            Assert.Equal("215 ", Sample.InNewDomain(null, Sample.Ticket("alice", Sample.InOneHour())));
        }

        [Fact]
        public void ParseTicketReadsEveryFieldAndKeepsMissingOnes()
        {
            // The second parse overwrites only ticketId and validTime, so the fields it lacks keep
            // their first values; for example, createTime stays 11 while validTime becomes 33.
            TicketCookie cookie = new TicketCookie();
            cookie.parseTicket("ticketId:T1*version:2*userAccount:bob*sessionid:S9*loginPlace:P*createTime:11*validTime:22*");
            cookie.parseTicket("ticketId:T2*validTime:33*");

            Assert.Equal("T2", cookie.ticketId);
            Assert.Equal("2", cookie.ticketVersion);
            Assert.Equal("bob", cookie.userAccount);
            Assert.Equal("S9", cookie.sessionid);
            Assert.Equal("P", cookie.loginPlace);
            Assert.Equal(11L, cookie.createTime);
            Assert.Equal(33L, cookie.validTime);
        }
    }
}
