/*
 * Exercises the stored-procedure wrappers against a live MariaDB: workspace lookup, per-IP request
 * limits, promotion links, localized messages, one-time-code attempts and chat sessions. Each test
 * first calls Web.Request so a current HttpContext exists, and reads Session or Application state
 * back where the wrappers keep their results. Settings are overridden only inside Web.Set
 * using-blocks, and rows are checked or aged directly with Web.Sql. Mobile numbers and IP
 * addresses are drawn at random so that rows left in the database by earlier runs do not collide
 * with the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;
using WebPMS.DataFactory;
using Xunit;

namespace WebPMS.Tests
{
    /// <summary>The stored-procedure calls on the MariaDB started by scripts/services.sh.</summary>
    public class DataFactoryTests
    {
        /// <summary>
        /// Points both connections at port 1 on the loopback address, where the test expects no
        /// server, so every call made under it fails to connect.
        /// </summary>
        private const string NoDatabase = "Server=127.0.0.1;Port=1;Database=obderel;User ID=webpms;Password=webpms;";
        private static readonly Random random = new Random();

        private static string NewNumber()
        {
            // Ten characters: "77" followed by eight digits from 10000000 to 99999998, because the
            // upper bound of Random.Next is exclusive, e.g. 7712345678.
            return "77" + random.Next(10000000, 99999999);
        }

        [Fact]
        public void ActiveWorkspacesComeWithTheirLanguages()
        {
            Web.Request("http://127.0.0.1/");
            List<Workspace> workspaces = SqlDBActions.GetActiveWorkspaces();
            // Order matters: WS1 must come before WS2, and each name is joined to its language
            // code, e.g. "WS1:EN".
            Assert.Equal(new[] { "WS1:EN", "WS2:AR" }, workspaces.Select(w => w.Name + ":" + w.Lang));
            Assert.True(workspaces[0].IsActive);
        }

        [Fact]
        public void UnreachableDatabaseGivesTheDocumentedFallbacks()
        {
            HttpContext context = Web.Request("http://127.0.0.1/");
            context.Session[CacheInfo.LoggedUserKey] = new LoggedUser { LoginId = "agent1", SessionId = "s-" + NewNumber() };
            // Both DSN settings point at the dead server only for this block, so every wrapper
            // below has to take its failure path.
            using (Web.Set("DSN:DSN_OBDEREL", NoDatabase, "DSN:DSN_CHAT_TRANS", NoDatabase))
            {
                // Each wrapper turns the connection failure into an empty list or false instead of
                // throwing.
                Assert.Empty(SqlDBActions.GetActiveWorkspaces());
                Assert.False(SqlReqLimiter.IsMaxLimitReached("APPLICATION", "10.9.9.9"));
                Assert.Empty(SqlPromoLink.LoadCodeUrls());
                Assert.False(new SqlOTPSignIn("WS1", NewNumber()).HasAttempts());
                Assert.False(SqlIMIChatSession.Check());
                Assert.False(SqlIMIChatSession.Clear("any"));
            }
            // Checked after the block: the failures were written to the Database log under this
            // code.
            Assert.Contains("DB_CONNECTIVITY_FAILURE", Web.Log("Database"));
        }

        [Fact]
        public void RequestLimitIsReachedAfterTheConfiguredCount()
        {
            Web.Request("http://127.0.0.1/");
            // Random.Next(255) gives 0 to 254, so each run usually gets an address that has no
            // counted requests yet.
            string ip = "10.1." + random.Next(255) + "." + random.Next(255);
            // The seeded limit for key 7 (APPID) and APPLICATION is 3 requests an hour.
            Assert.Equal(new[] { false, false, false, true }, Enumerable.Range(0, 4).Select(i => SqlReqLimiter.IsMaxLimitReached("application", ip)));
            // A key with no seeded limit reports false even for an address that is already over
            // the APPLICATION limit; the lower-case "application" above still reached that limit,
            // so the key match ignores case.
            Assert.False(SqlReqLimiter.IsMaxLimitReached("UNLIMITED", ip));
        }

        [Fact]
        public void ApplicationLimitAppliesOnlyWhenSwitchedOn()
        {
            // The random forwarded address gives this test its own counter.
            Web.Request("http://127.0.0.1/", "X-Forwarded-For", "10.2." + random.Next(255) + "." + random.Next(255));
            // With the switch off, all four calls return false and none is counted: the
            // switched-on run below still starts false, false, false before it reaches true on the
            // fourth call.
            for (int i = 0; i < 4; i++) Assert.False(SqlReqLimiter.IsAppMaxLimitReached());
            using (Web.Set("LIMIT_APP_REQUESTS", "Y"))
                Assert.Equal(new[] { false, false, false, true }, Enumerable.Range(0, 4).Select(i => SqlReqLimiter.IsAppMaxLimitReached()));
        }

        [Fact]
        public void PromotionLinksAreStoredInApplicationState()
        {
            HttpContext context = Web.Request("http://127.0.0.1/");
            // Loading also stores the list in application state under CODE_URL; Assert.Same checks
            // that it is the same instance, not a copy.
            List<UrlCode> codes = SqlPromoLink.LoadCodeUrls();
            Assert.Contains(codes, c => c.Code == "SALE10" && c.Url == "http://127.0.0.1/WS1/en/offers");
            Assert.Same(codes, context.Application["CODE_URL"]);
        }

        [Fact]
        public void MessagesAreFoundByKeyAndLanguage()
        {
            HttpContext context = Web.Request("http://127.0.0.1/");
            // Emptying the cache forces the lookup to load the messages again, and the NotNull
            // check below shows that it cached them again.
            context.Application["OBDEREL_COMMON_MESSAGES"] = null;
            // A lower-case key still finds the French text stored for language 2, together with
            // its HTTP status.
            MessageProp message = CommonMessages.GetErrorMessage("otp_invalid", 2);
            Assert.Equal("Le code saisi n'est pas valide.", message.Message);
            Assert.Equal(400, message.HttpStatusCode);
            Assert.NotNull(context.Application["OBDEREL_COMMON_MESSAGES"]);
            // A key with no entry for language 2 still returns a message object, marked with code
            // -1.
            Assert.Equal(-1, CommonMessages.GetErrorMessage("OTP_BLOCKED", 2).MessageCode);
        }

        [Fact]
        public void OneTimeCodeIsValidatedAndAttemptsRunOut()
        {
            Web.Request("http://127.0.0.1/");
            var signIn = new SqlOTPSignIn("WS1", NewNumber());
            // A fresh random number has no attempts yet.
            Assert.True(signIn.HasAttempts());
            // Stores the code as attempt one, and ValidateOTP then compares against that stored
            // code.
            Assert.True(signIn.SetOTPAttempt("1234"));
            Assert.True(signIn.ValidateOTP("1234"));
            Assert.False(signIn.ValidateOTP("9999"));
            Assert.True(signIn.SetOTPAttempt("2345"));
            Assert.True(signIn.SetOTPAttempt("3456"));
            // Three stored codes use up the allowance, so the fourth is refused.
            Assert.False(signIn.HasAttempts());
            Assert.False(signIn.SetOTPAttempt("4567"));
            // Two decrements take the count from 3 to 1, so an attempt is available again;
            // ResetAttempts then clears the count fully.
            signIn.DecrementAttempt();
            signIn.DecrementAttempt();
            Assert.True(signIn.HasAttempts());
            signIn.ResetAttempts();
            Assert.True(signIn.SetOTPAttempt("5678"));
        }

        [Fact]
        public void BlockEndsAfterTheHourLimit()
        {
            Web.Request("http://127.0.0.1/");
            string mobile = NewNumber();
            var signIn = new SqlOTPSignIn("WS1", mobile);
            // Three attempts leave this number blocked.
            for (int i = 0; i < 3; i++) signIn.SetOTPAttempt("1234");
            // Earlier today and within the 3 hours: still blocked.
            DateTime earlier = DateTime.Now.AddHours(-1) < DateTime.Today ? DateTime.Today : DateTime.Now.AddHours(-1);
            // earlier is an hour ago, clamped to midnight when that falls on yesterday, e.g. a run
            // at 00:30 uses today 00:00; Web.Sql fills @p0 and @p1 from its arguments in order.
            Web.Sql("UPDATE otp_attempts SET request_date = @p0 WHERE mobileno = @p1", earlier, mobile);
            Assert.False(signIn.HasAttempts());
            // Four hours back is past the window, so HasAttempts unblocks the number and sets its
            // stored attempts back to 0.
            Web.Sql("UPDATE otp_attempts SET request_date = @p0 WHERE mobileno = @p1", DateTime.Now.AddHours(-4), mobile);
            Assert.True(signIn.HasAttempts());
            Assert.Equal(0, Convert.ToInt32(Web.Sql("SELECT attempts FROM otp_attempts WHERE mobileno = @p0", mobile)));
        }

        [Fact]
        public void PinEncryptionAppliesToStoreAndValidate()
        {
            Web.Request("http://127.0.0.1/");
            string mobile = NewNumber();
            var signIn = new SqlOTPSignIn("WS1", mobile);
            using (Web.Set("ENABLE_PIN_ENCRYPT", "Y"))
            {
                Assert.True(signIn.SetOTPAttempt("4321"));
                // With encryption on, the stored column equals AES.Encrypt of the code, so equal
                // input encrypts to equal output here.
                Assert.Equal(AES.Encrypt("4321"), Web.Sql("SELECT otp FROM otp_attempts WHERE mobileno = @p0", mobile));
                Assert.True(signIn.ValidateOTP("4321"));
            }
            // Once the switch is off, the plain code no longer matches the encrypted value that is
            // still stored.
            Assert.False(signIn.ValidateOTP("4321"));
        }

        [Fact]
        public void ChatSessionIsLiveFromUpdateToLogout()
        {
            HttpContext context = Web.Request("http://127.0.0.1/");
            // There is no logged user in Session yet, so there is no session to be live.
            Assert.False(SqlIMIChatSession.Check());
            var user = new LoggedUser { LoginId = "agent1", SessionId = "s-" + NewNumber() };
            user.CustomData["teamid"] = "4";
            context.Session[CacheInfo.LoggedUserKey] = user;
            // A user alone is not enough; Check stays false until Update has written the session.
            Assert.False(SqlIMIChatSession.Check());
            SqlIMIChatSession.Update();
            Assert.True(SqlIMIChatSession.Check());
            // Logout ends the session and stores its first argument as the logout reason.
            SqlIMIChatSession.Logout("BREAK", "lunch");
            Assert.False(SqlIMIChatSession.Check());
            Assert.Equal("BREAK", Web.Sql("SELECT logout_reason FROM chat_sessions WHERE sessionid = @p0", user.SessionId));
        }

        [Fact]
        public void ClearEndsAnotherSession()
        {
            HttpContext context = Web.Request("http://127.0.0.1/");
            var user = new LoggedUser { LoginId = "agent2", SessionId = "s-" + NewNumber() };
            context.Session[CacheInfo.LoggedUserKey] = user;
            SqlIMIChatSession.Update();
            // Clear ends a session by its id and returns true; a second Clear finds nothing left
            // to end and returns false.
            Assert.True(SqlIMIChatSession.Clear(user.SessionId));
            Assert.False(SqlIMIChatSession.Check());
            Assert.False(SqlIMIChatSession.Clear(user.SessionId));
        }
    }
}
