/*
 * Defines the integer status codes used across the client and a result holder that carries one of
 * them together with login details. The codes are public static int fields on an abstract base,
 * and AccessResult derives from that base. Static initializers run top to bottom once per type, so
 * each derived code is fixed from the values present at that moment, and later assignments to a
 * base field do not move the codes computed from it.
 */
namespace SSO_AssertClient
{
    /// <summary>
    /// Abstract with a protected constructor, so only subclasses such as AccessResult are ever
    /// instantiated; the codes are static and need no instance.
    /// </summary>
    public abstract class ErrorCode
    {
        protected ErrorCode()
        {
        }

        /// <summary>
        /// Success value and the default result of a new AccessResult. These fields are writable
        /// statics, so a reassignment changes them for the whole process.
        /// </summary>
        public static int ERROR_SUCCESS = 200;
        public static int PARAM_CHECK_ERR = 600;
        public static int DB_CONNECT_ERR = 501;
        public static int DB_OPERATE_ERR = 500;
        public static int REMOTE_SERVICE_CALL_ERR = 502;
        public static int MAX_ONLINE_ERR = 400;
        public static int USER_STATUS_ERR = 401;
        public static int TIME_OUT_ERR = 402;
        public static int INVALID_TICKET_ERR = 300;
        public static int NONE_CENTER_ACCOUNT = 404;

        public static int F_RESPONSE_TYPE_SUCCESS = ERROR_SUCCESS;
        /// <summary>
        /// Equals ERROR_SUCCESS, so the failure codes below run from 201 to 225 and the success
        /// code stays 200. None of them collides with the other codes here, which sit at 300,
        /// within 400 to 410, 500 to 506 and 600 to 601.
        /// </summary>
        public static int F_RESPONSE_TYPE_FALSE_BASE = ERROR_SUCCESS;
        public static int F_RESPONSE_TYPE_VERIFYSIGN_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 1;
        public static int F_RESPONSE_TYPE_IDENTIFY_FALSE   = F_RESPONSE_TYPE_FALSE_BASE + 2;
        public static int F_RESPONSE_TYPE_GETTICKET_FALSE  = F_RESPONSE_TYPE_FALSE_BASE + 3;
        public static int F_RESPONSE_TYPE_GENRESPONSE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 4;
        public static int F_RESPONSE_TYPE_SIGNRESPONSE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 5;
        public static int F_RESPONSE_TYPE_PARSEREQEST_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 6;
        public static int F_RESPONSE_TYPE_FAMREQUEST_FALSE  = F_RESPONSE_TYPE_FALSE_BASE + 7;
        public static int F_RESPONSE_TYPE_CREATESESSION_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 8;
        public static int F_RESPONSE_TYPE_SOURCEERR_FALSE   = F_RESPONSE_TYPE_FALSE_BASE + 9;
        public static int F_RESPONSE_TYPE_DESTERR_FALSE     = F_RESPONSE_TYPE_FALSE_BASE + 10;
        public static int F_RESPONSE_TYPE_ASSERTEXPEIR_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 11;
        public static int F_RESPONSE_TYPE_CREATERESPONSE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 12;
        public static int F_RESPONSE_TYPE_VERIFYPARAMNULL_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 13;
        public static int F_RESPONSE_TYPE_REQUESTPARAMNULL_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 14;
        public static int F_RESPONSE_TYPE_SPCONFIGNULL_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 15;
        public static int F_RESPONSE_TYPE_CREATEREQUEST_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 16;
        public static int F_RESPONSE_TYPE_GETKEYSTORE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 17;
        public static int F_RESPONSE_TYPE_DEALREQUEST_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 18;
        public static int F_RESPONSE_TYPE_GETRESPONSE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 19;
        public static int F_RESPONSE_TYPE_PARSERESPONSE_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 20;
        public static int F_RESPONSE_TYPE_GETCENTERRESP_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 21;
        public static int F_RESPONSE_TYPE_PARSETICKET_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 22;
        public static int F_RESPONSE_TYPE_CREATESUBREQ_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 23;
        public static int F_RESPONSE_TYPE_GETSUBRESP_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 24;
        public static int F_RESPONSE_TYPE_PARSESUBRESP_FALSE = F_RESPONSE_TYPE_FALSE_BASE + 25;

        public static int DEBUG = 0;
        public static int CREATE_ASSERT_ERR = 503;
        public static int INVALIAD_RESPONSE_STR = 504;
        public static int NONE_LOGIN_SESSION = 505;
        public static int PARSE_RESPONSE_ERR = 506;

        public static int ERROR_ACCOUNT_PASSWORD = 405;
        public static int INVALID_IP_ERR = 406;
        public static int NONE_PASSWORD_ERR = 407;
        public static int INVALID_ACCOUNT_ERR = 408;
        public static int INVALID_INPUT_ERR = 409;
        public static int USER_LOCKED_ERR = 410;
        public static int UNKNOWN_ERR = 601;
    }

    /// <summary>
    /// Mutable outcome of an access check: a status code plus account, login place and two
    /// timestamps. Setters store whatever they get, null included, with no checks.
    /// </summary>
    public class AccessResult : ErrorCode
    {
        private int result;
        private string account;
        private string loginPlace;
        private long loginTime;
        private long expiredTime;

        /// <summary>
        /// Starts as success with empty, non-null strings and zero times, so a result never filled
        /// in reads as a blank success. ERROR_SUCCESS is read at construction, so a reassigned
        /// value reaches later instances.
        /// </summary>
        public AccessResult()
        {
            result = ErrorCode.ERROR_SUCCESS;
            account = "";
            loginPlace = "";
            loginTime = 0;
            expiredTime = 0;
        }

        public int getResult()
        {
            return result;
        }

        public void setResult(int result)
        {
            this.result = result;
        }

        public string getAccount()
        {
            return account;
        }

        public void setAccount(string account)
        {
            this.account = account;
        }

        public string getLoginPlace()
        {
            return loginPlace;
        }

        public void setLoginPlace(string loginPlace)
        {
            this.loginPlace = loginPlace;
        }

        public long getLoginTime()
        {
            return loginTime;
        }

        public void setLoginTime(long loginTime)
        {
            this.loginTime = loginTime;
        }

        public long getExpiredTime()
        {
            return expiredTime;
        }

        public void setExpiredTime(long expiredTime)
        {
            this.expiredTime = expiredTime;
        }
    }
}
