/*
 * xUnit tests that each start by building a request with Web.Request, which returns its
 * HttpContext, and then check what ObderelContext, Tools, ReqUrl, AES, CustomTime and TextLog give
 * for that request. Web.Set takes setting names and values in pairs and is scoped with using.
 * Small data files written to the run folder feed the IP range, exclusion and country lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;
using Xunit;

namespace WebPMS.Tests
{
    /// <summary>The request context, links, input checks, encryption, time zones, session token and text logs.</summary>
    public class ContextTests
    {
        /// <summary>
        /// The tests expect this iOS Safari string to read as a handheld, high-end device with OS
        /// "ios" and a browser name starting "Mobile Safari".
        /// </summary>
        private const string IPhone = "Mozilla/5.0 (iPhone; CPU iPhone OS 16_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/16.0 Mobile/15E148 Safari/604.1";
        /// <summary>
        /// A desktop Chrome string on Linux, which the tests expect to read as not mobile and on
        /// the WEB channel.
        /// </summary>
        private const string Desktop = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36";

        private static string DataFile(string name, string text)
        {
            // Writes into the test run's folder, replacing any earlier file, and returns a rooted
            // path. ShopConfig.MapPath leaves a rooted path unchanged, so a setting can name it
            // directly.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ContextReadsTheRewrittenRequest()
        {
            // The rewritten query gives the page, workspace, language and folder. pg=Signin
            // becomes "signin.aspx", and lang 2 gives the alias "AR", which is also stored in
            // session under "WS2_LANG_ALIAS". The X-Forwarded-For address is taken as the client
            // IP.
            HttpContext context = Web.Request("http://127.0.0.1:8080/default.aspx?pg=Signin&ws=WS2&lang=2&fn=account", "X-Forwarded-For", "10.0.0.5");
            ObderelContext request = ObderelContext.Instance;
            Assert.Equal(new[] { "signin.aspx", "WS2", "2", "account", "10.0.0.5", "AR", "WEB" },
                new[] { request.PageName, request.Workspace, request.LangId, request.FolderName, request.IP, request.LangAlias, request.Channel });
            Assert.Equal("AR", context.Session["WS2_LANG_ALIAS"]);
            Assert.True(request.IsIPinRange);
            // The expected name is lower-cased and has ".aspx" in place of ".pg".
            ObderelContext.SetPageName("Promo.pg");
            Assert.Equal("promo.aspx", ObderelContext.Instance.PageName);
        }

        [Fact]
        public void WithoutRewritingTheFoldersNameWorkspaceAndFolder()
        {
            using (Web.Set("APPLY_URLREWRITE", "N"))
            {
                // With rewriting off, the path supplies the workspace and folder. The folder is
                // upper-cased while the page keeps its case, the language falls back to "en", and
                // with no forwarding header the IP is the connection's own address.
                Web.Request("http://127.0.0.1:8080/WS1/account/signin.aspx");
                Assert.Equal(new[] { "WS1", "ACCOUNT", "signin.aspx", "en", "127.0.0.1" },
                    new[] { ObderelContext.Instance.Workspace, ObderelContext.Instance.FolderName, ObderelContext.Instance.PageName, ObderelContext.Instance.LangId, ObderelContext.Instance.IP });
                Web.Request("http://127.0.0.1:8080/WS2/default.aspx");
                Assert.Equal("WS2", ObderelContext.Instance.Workspace);
                // A page directly under the workspace leaves the folder empty.
                Assert.Equal("", ObderelContext.Instance.FolderName);
            }
        }

        [Fact]
        public void IPRangeCheckAllowsRangesAndExcludedAddresses()
        {
            using (Web.Set("ENABLE_IPRANGE_CHECK", "Y", "IPRANGE_CHECK_PATH", DataFile("iprange.txt", "10.0.0.0,10.0.0.255\n10.2.255.0,10.3.0.255\n"),
                "IPRANGE_EXCLUDE_PATH", DataFile("ipexclude.txt", "192.0.2.7\n")))
            {
                Web.Request("http://127.0.0.1:8080/").Application["IPRANGE_CHECK_PATH"] = null;
                Assert.True(IPRangeCheck.IsAllowed("10.0.0.200"));
                Assert.False(IPRangeCheck.IsAllowed("10.0.1.1"));
                Assert.True(IPRangeCheck.IsAllowed("10.3.0.4"));
                // An address in the exclusion file is let through even though no range holds it.
                Assert.True(IPRangeCheck.IsAllowed("192.0.2.7"));
                Web.Request("http://127.0.0.1:8080/", "X-Forwarded-For", "192.0.2.1");
                Assert.False(ObderelContext.Instance.IsIPinRange);
            }
        }

        [Fact]
        public void UserAgentDetailsTellMobileFromDesktop()
        {
            using (Web.Set("SET_UA_INFO", "Y", "IP_HDR_KEY_MOBILE", "X-Mobile-IP"))
            {
                Web.Request("http://127.0.0.1:8080/", "User-Agent", IPhone, "X-Mobile-IP", "10.0.0.9");
                ObderelContext phone = ObderelContext.Instance;
                Assert.True(phone.IsMobileDevice && phone.IsHighEnd);
                Assert.Equal(new[] { "WAP", "ios", "10.0.0.9" }, new[] { phone.Channel, phone.OS, phone.IP });
                Assert.StartsWith("Mobile Safari", phone.UserAgentName);
                Web.Request("http://127.0.0.1:8080/", "User-Agent", Desktop);
                Assert.False(ObderelContext.Instance.IsMobileDevice);
                Assert.Equal("WEB", ObderelContext.Instance.Channel);
                // An X-OS header marks the request as an app even with a desktop browser string,
                // and the header's value becomes the OS.
                Web.Request("http://127.0.0.1:8080/", "User-Agent", Desktop, "X-OS", "android");
                Assert.True(ObderelContext.Instance.IsApp);
                Assert.Equal("android", ObderelContext.Instance.OS);
            }
        }

        [Fact]
        public void CountryCodeComesFromTheGeoIPFile()
        {
            using (Web.Set("GEOIP_DAT_PATH", DataFile("geoip.txt", "10.0.0.0,10.0.0.255,GB\n10.1.0.0,10.1.255.255,IN\n")))
            {
                Web.Request("http://127.0.0.1:8080/", "X-Forwarded-For", "10.1.2.3");
                Assert.Equal("IN", ObderelContext.Instance.IPCountryCode);
                Web.Request("http://127.0.0.1:8080/", "X-Forwarded-For", "192.0.2.1");
                // An address that no line matches gives an empty country code.
                Assert.Equal("", ObderelContext.Instance.IPCountryCode);
            }
        }

        [Fact]
        public void LinksAreBuiltForTheWorkspaceAndLanguage()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/default.aspx?pg=home&ws=WS1&lang=1&qid=9");
            // A relative page link is rebuilt on the base URL with workspace WS1 and language "en"
            // for lang 1. The folder and ".aspx" are dropped, the link's own ws value is removed,
            // and the current request's qid=9 is appended.
            Assert.Equal("http://127.0.0.1:8080/WS1/en/offers?x=1&qid=9", Tools.BuildUrl("sub/offers.aspx?x=1&ws=WS2"));
            Assert.Equal("logo.png", Tools.BuildUrl("logo.png"));
            // A plain file name and an absolute link to another host both come back unchanged.
            Assert.Equal("http://other.example/x", Tools.BuildUrl("http://other.example/x"));
            // From a code link only the ucd value is kept, and the qid from the current request is
            // added.
            Assert.Equal("http://127.0.0.1:8080/WS1/en/?ucd=SALE10&qid=9", Tools.BuildCodeUrl("http://127.0.0.1:8080/x?ucd=SALE10&y=2"));
            context.Session[CacheInfo.LoggedUserKey] = new LoggedUser { LoginId = "agent1" };
            Assert.Equal("id=agent1", Tools.ReplaceAssetTags("id=$(SESSION.LOGINID)"));
            context.Session["WS1_LANGID"] = "2";
            // Setting the workspace's language in session to 2 switches the base from "/en/" to
            // "/ar/".
            Assert.Equal("http://127.0.0.1:8080/WS1/ar/", Tools.GetBaseReplaceUrl());
            // Within the override, !JSVNO! takes BUILDNUMBER's value and a bare images/ path gains
            // "assets/". A "../" prefix resolves to the site root, and $(BASEURL) gives the
            // language base.
            using (Web.Set("BUILDNUMBER", "42"))
                Assert.Equal("<img src=\"http://127.0.0.1:8080/assets/images/a.png\"><script src='http://127.0.0.1:8080/js/b.js?v=42'></script><a href=\"http://127.0.0.1:8080/WS1/ar/\">",
                    Tools.ReplaceAssetTags("<img src=\"images/a.png\"><script src='../js/b.js?v=!JSVNO!'></script><a href=\"$(BASEURL)\">"));
        }

        [Fact]
        public void UrlHelpersEditQueries()
        {
            Web.Request("http://127.0.0.1:8080/default.aspx?pg=home&ws=WS1");
            // The named parameter is removed and then appended, so a replaced value moves to the
            // end: a=1&b=2 with a=3 gives b=2&a=3.
            Assert.Equal("/p?b=2&a=3", ReqUrl.RemoveAddUrlQueryParam("/p?a=1&b=2", "a", "3"));
            Assert.Equal("/p?x=1", Tools.RemoveAddUrlQueryParam("/p", "x", "1"));
            // Names match without regard to case, and a query left empty loses its "?".
            Assert.Equal("/p", ReqUrl.RemoveUrlQueryParam("/p?a=1", "A"));
            Assert.Equal("2", Tools.GetUrlQueryParamValue("/p?a=1&b=2", "b"));
            // Markup characters in the query are percent-encoded. The expected text treats "<b>&c"
            // as one value and encodes the ampersand too.
            Assert.Equal("/p?a=%3Cb%3E%26c", ReqUrl.GetSafeRawUrl("/p?a=<b>&c"));
            // !PG! takes the current pg value, and the test expects "101" for !OPSPID!.
            Assert.Equal("x/home/101", ReqUrl.ReplaceWithUrlQueryParams("x/!PG!/!OPSPID!"));
            var uri = new UriBuilder("http://h/p?a=1").SetQueryParam("b", "2").RemoveQueryParam("a");
            Assert.Equal("?b=2", uri.Uri.Query);
            uri = new UriBuilder("http://h/p?a=1%262").SetQueryParam("b", "x=%").RemoveQueryParam("c");
            // Values are decoded when read, so "1%262" reads back as "1&2". Removing a parameter
            // that is absent changes nothing.
            Assert.Equal(new[] { "1&2", "x=%" }, new[] { uri.GetQueryParam("a"), uri.GetQueryParam("b") });
            Assert.Equal("http://h/p?b=2&a=3", ReqUrl.RemoveAddUrlQueryParamNew("http://h/p?a=1&b=2", "a", "3"));
            Web.Request("https://www.example.com/page");
            // The scheme comes from the current request, so an http link to the same page comes
            // back as https.
            Assert.Equal("https://www.example.com/page?x=1", ReqUrl.GetCurrentRequestUrl("http://www.example.com/page?x=1"));
            Assert.Equal("1,2,3", new[] { 1, 2, 3 }.ToConcatenatedString(i => i.ToString(), ","));
        }

        [Fact]
        public void InputChecksFollowTheWorkspaceSettings()
        {
            Web.Request("http://127.0.0.1:8080/");
            // For WS1 a leading "+" is dropped and a number starting 4466 is refused. Given a
            // local number and the prefix "78", the result is 44, then 78, then the number.
            Assert.Equal("447712345678", Tools.GetValidMobileNo("WS1", "+447712345678"));
            Assert.Equal("", Tools.GetValidMobileNo("WS1", "446612345678"));
            Assert.Equal("447812345678", Tools.GetValidMobileNo("WS1", "12345678", "78"));
            // The country code 44 is swapped for a leading 0.
            Assert.Equal("07712345678", Tools.GetMobileNoStartWithZero("WS1", "447712345678"));
            Assert.True(Tools.IsValidDOB("WS1", "01-02-1990"));
            Assert.False(Tools.IsValidDOB("WS1", DateTime.Now.AddYears(1).ToString("dd-MM-yyyy")));
            DateTime date = DateTime.MinValue;
            // February 30 fails. 2024 is a leap year, so February 29 passes and is written back
            // through the ref argument.
            Assert.False(Tools.IsValidDate("yyyy-MM-dd", "2024-02-30", ref date));
            Assert.True(Tools.IsValidDate("yyyy-MM-dd", "2024-02-29", ref date) && date == new DateTime(2024, 2, 29));
            Assert.True(Tools.IsValidEmail("a.b@example.com") && !Tools.IsValidEmail("a@b"));
            Assert.True(Tools.ValidateMobileno("12345", 5, 6) && !Tools.ValidateMobileno("12a45", 5, 6));
            Assert.True(Tools.HasValidNameCharacters("Jo Smith", "2", "20") && !Tools.HasValidPasswordCharacters(false, "12ab", "4", "8"));
            Assert.True(Tools.IsValidTime24("23:59") && !Tools.IsValidTime24("24:00"));
            // "5," leaves the upper bound open, so 100 passes, while 11 is above 10 and fails.
            Assert.True(Tools.IsInNumericRange("5,10", "7.5") && Tools.IsInNumericRange("5,", "100") && !Tools.IsInNumericRange("5,10", "11"));
            Assert.False(Tools.IsValidRelation("M", "Husband"));
            // The value match ignores case, and an invalid pattern such as "[" gives false rather
            // than an exception.
            Assert.True(Tools.IsValueContains("b", new[] { "A", "B" }) && Tools.ValidatePattern("abc", "^a") && !Tools.ValidatePattern("abc", "["));
        }

        [Fact]
        public void FormattingHashesAndIds()
        {
            Web.Request("http://127.0.0.1:8080/");
            // Six digits with no leading zero.
            Assert.Matches("^[1-9][0-9]{5}$", Tools.GenerateNumericPIN(6));
            // A requested length of 2 still yields four digits, so the test expects a minimum
            // length of 4.
            Assert.Equal(4, Tools.GenerateNumericPIN(2).Length);
            Assert.StartsWith("inv_", Tools.GenerateID("inv"));
            // 3725 seconds is 1 h 2 min 5 s. Under an hour, 125 seconds drops the hour field and
            // gives "02:05".
            Assert.Equal("01:02:05", Tools.GetDuration(3725));
            Assert.Equal("02:05", Tools.GetDuration("125"));
            // 1536 / 1024 = 1.5, shown with two decimals. 1536 × 1024 bytes is exactly 1 MB.
            // 1572864 / 1048576 = 1.5, padded to "01.50 MB".
            Assert.Equal("1.50 KB", Tools.GetContentSize(1536));
            Assert.Equal("1 MB", Tools.GetContentSizeNoDecimals(1536 * 1024));
            Assert.Equal("01.50 MB", Tools.GetContentSizeInMB("1572864"));
            // These are the standard MD5 and SHA-512 test values for "abc", written as lower-case
            // hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Tools.GetMD5Hash("abc"));
            Assert.StartsWith("ddaf35a193617aba", Tools.GetSHA512Hash("abc"));
            // 12 and 113 take "th" because numbers ending in 11 to 13 do, while 22 takes "nd".
            Assert.Equal(new[] { "1st", "12th", "22nd", "113th" }, new[] { Tools.ToOrdinal(1), Tools.ToOrdinal(12), Tools.ToOrdinal(22), Tools.ToOrdinal(113) });
            Assert.Equal("text", Tools.ReadFile(DataFile("read.txt", "text")));
            // A file that does not exist reads as "".
            Assert.Equal("", Tools.ReadFile("missing.txt"));
            var page = new UrlCode { Code = "SALE10", Url = "http://x/" };
            Assert.EndsWith("</UrlCode>", Tools.Serialize(page).Trim());
            Assert.Contains("<Code>SALE10</Code>", TextLogger.Serialize(page));
        }

        [Fact]
        public void AesRoundTripsWithBothKeys()
        {
            Web.Request("http://127.0.0.1:8080/");
            string secret = AES.Encrypt("1234");
            Assert.NotEqual("1234", secret);
            Assert.Equal("1234", AES.Decrypt(secret));
            // The same text under the explicit 16-character key gives a different cipher text, and
            // decrypting it needs that key.
            string other = AES.Encrypt("1234", "0123456789abcdef");
            Assert.NotEqual(secret, other);
            Assert.Equal("1234", AES.Decrypt(other, "0123456789abcdef"));
            // Text that is not Base64 decrypts to "" rather than throwing.
            Assert.Equal("", AES.Decrypt("not base64!"));
            // Fifteen bytes are not a whole 16-byte AES block, so decryption fails and gives "".
            Assert.Equal("", AES.Decrypt(Convert.ToBase64String(new byte[15]), "0123456789abcdef"));
        }

        [Fact]
        public void TimeIsConvertedBetweenServerAndUserZones()
        {
            Web.Request("http://127.0.0.1:8080/");
            var server = new DateTime(2026, 6, 1, 12, 0, 0);
            DateTime user = CustomTime.GetUserDateTime("Asia/Kolkata", server);
            // Kolkata is UTC+5:30 with no daylight saving, and the server time is taken as local.
            // The shift is therefore 5.5 h less the server's own offset on that date.
            TimeSpan expected = TimeSpan.FromHours(5.5) - TimeZoneInfo.Local.GetUtcOffset(server);
            Assert.Equal(expected, user - server);
            Assert.Equal(server, CustomTime.GetServerDateTime("Asia/Kolkata", user));
            // A Local kind on the user time gives the same result as an unspecified one.
            Assert.Equal(server, CustomTime.GetServerDateTime("Asia/Kolkata", DateTime.SpecifyKind(user, DateTimeKind.Local)));
            // An unknown zone id, like an empty one, returns the time unchanged.
            Assert.Equal(server, CustomTime.GetUserDateTime("No/Such_Zone", server));
            Assert.Equal(server, CustomTime.GetServerDateTime("", server));
            Assert.True(Math.Abs((CustomTime.Get() - DateTime.Now).TotalSeconds) < 5);
        }

        [Fact]
        public void SessionTokenChangesWithSessionAndUser()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/");
            string anonymous = Tools.GetSessionHijackToken();
            // 128 lower-case hex digits, which is 64 bytes.
            Assert.Matches("^[0-9a-f]{128}$", anonymous);
            // Repeated calls in the same session with the same user give the same token.
            Assert.Equal(anonymous, Tools.GetSessionHijackToken());
            context.Session[CacheInfo.LoggedUserKey] = new LoggedUser { LoginId = "agent1" };
            // Putting a LoggedUser in session changes the token.
            Assert.NotEqual(anonymous, Tools.GetSessionHijackToken());
            Web.Request("http://127.0.0.1:8080/");
            // A fresh request changes the token as well.
            Assert.NotEqual(anonymous, Tools.GetSessionHijackToken());
        }

        [Fact]
        public void TextLogAppendsToTheDailyFile()
        {
            Web.Request("http://127.0.0.1:8080/");
            // A fresh marker lets the assertions find this run's lines in a daily file that may
            // hold lines from earlier runs.
            string marker = Guid.NewGuid().ToString("N");
            TextLog.Info("WS1", "Probe", marker + "-info");
            TextLog.DBError("WS1", "Probe", marker + "-db");
            string log = Web.Log("Probe");
            // The first 23 characters are the yyyy-MM-dd HH:mm:ss.fff stamp, followed by the level
            // and workspace between bars.
            Assert.Matches("[0-9:. -]{23}\\|INFO\\|WS1\\|" + marker + "-info", log);
            Assert.Contains("|DBERROR|WS1|" + marker + "-db", log);
            // A folder that cannot be created or written must not raise an exception, so the test
            // passes only if Error returns normally.
            using (Web.Set("LOG_PATH", "/proc/no-such-folder"))
                TextLog.Error("", "Probe", "not written");
        }
    }
}
