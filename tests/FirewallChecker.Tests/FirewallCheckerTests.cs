/*
 * Runs the built checker end to end and asserts on its exit code and console text. Each test
 * writes a definition file with Run.Definition, points its rules at TestListener servers or
 * refused ports on loopback, and runs the program with Run.Program in its own temp folder, so runs
 * share no files. The exit codes checked are 0 when every rule passes, 1 for a failed rule or bad
 * arguments, 2 for a malformed proxy address and 3 when the output file cannot be opened. A rule's
 * outcome is found by the indented SUCCESS or FAIL line followed by its DisplayURL.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FirewallChecker.Tests
{
    public class FirewallCheckerTests
    {
        /// <summary>
        /// Summary text the program prints when any rule fails; tests check for it together with
        /// exit code 1.
        /// </summary>
        private const string advice = "One or more URLS did not succeed";

        [Fact]
        public void BadArgumentsPrintTheHelpAndExit1()
        {
            // With no arguments at all the help text, recognised by its version line, must appear
            // and the exit code must be 1.
            string folder = Run.TempFolder();
            (int code, string output) = Run.Program(folder);
            Assert.Equal(1, code);
            Assert.Contains("Version: 1.0.4", output);

            (code, output) = Run.Program(folder, "/bogus:1");
            // The unknown switch and the missing /workspaceid are both reported in one run, so
            // argument errors are gathered rather than stopping at the first.
            Assert.Equal(1, code);
            Assert.Contains("*** Unknown Paramater: /bogus:1", output);
            Assert.Contains("*** Required parameter /workspaceid: not provided", output);
            Assert.Contains("Version: 1.0.4", output);
        }

        [Fact]
        public void ShippedDefinitionIsFoundBesideTheProgram()
        {
            // A refused proxy keeps the run off the internet.
            (int code, string output) = Run.Program(Run.TempFolder(), "/workspaceid:00000000-0000-0000-0000-000000000000",
                "/proxyaddress:http://127.0.0.1:" + Run.ClosedPort());
            // Without /FWDefPath the program loads the definition placed beside its dll, and with
            // the proxy refused every rule fails; that definition gives exactly three FAIL lines
            // and includes the Log Analytics agent group.
            Assert.Equal(1, code);
            Assert.Contains("Log Analytics agent (port 443)", output);
            Assert.Equal(3, Regex.Matches(output, "   FAIL ").Count);
            Assert.Contains(advice, output);
        }

        [Fact]
        public void RulesPassOnExpectedStatusAndTextAndFailOtherwise()
        {
            // The handler chooses by request head: a target ending in /forbidden, followed by the
            // space before the HTTP version, gets 403 denied, and anything else gets 200 pong.
            using (TestListener endpoint = new TestListener(head =>
                head.Contains("/forbidden ") ? TestListener.Answer(403, "denied") : TestListener.Answer(200, "pong")))
            {
                string folder = Run.TempFolder();
                // Four rules cover each outcome: status-ok expects the 403, text-ok needs 200 and
                // a body containing one of the pipe-separated strings (pon matches pong),
                // status-bad accepts 201 or 404 but gets 200, and text-bad gets 200 without the
                // text absent.
                string defs = Run.Definition(folder,
                    "<Group Name=\"Alpha\">" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/[workspaceId]/forbidden\" DisplayURL=\"status-ok\" ExpectedStatus=\"403\" />" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/b\" DisplayURL=\"text-ok\" ExpectedStatus=\"200\" ReturnMessageContains=\"zz|pon\" />" +
                    "</Group><Group Name=\"Beta\">" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/c\" DisplayURL=\"status-bad\" ExpectedStatus=\"201|404\" />" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/d\" DisplayURL=\"text-bad\" ExpectedStatus=\"200\" ReturnMessageContains=\"absent\" />" +
                    "</Group>");

                (int code, string output) = Run.Program(folder, "/workspaceid:ws-123", "/FWDefPath:" + defs);
                Assert.Equal(1, code);
                Assert.Contains("Alpha", output);
                Assert.Contains("Beta", output);
                // Groups are checked independently, so a failure in Beta leaves Alpha's successes
                // reported.
                Assert.Contains("   SUCCESS status-ok", output);
                Assert.Contains("   SUCCESS text-ok", output);
                Assert.Contains("   FAIL status-bad", output);
                Assert.Contains("   FAIL text-bad", output);
                Assert.Contains(advice, output);
                // The [workspaceId] token in TestURL is replaced by the /workspaceid value, so the
                // request line reads GET /ws-123/forbidden.
                Assert.Contains(endpoint.Requests, head => head.StartsWith("GET /ws-123/forbidden "));
            }
        }

        [Fact]
        public void RulePassesWhenALaterEndpointAnswers()
        {
            using (TestListener endpoint = new TestListener(head => TestListener.Answer(200, "hello")))
            {
                string folder = Run.TempFolder();
                // The first URL in the pipe-separated list goes to a refused port, so this rule
                // can pass only through the second URL.
                string refused = "http://127.0.0.1:" + Run.ClosedPort() + "/x";
                string passing = $"<Group Name=\"G\"><FirewallRule TestURL=\"{refused}|{endpoint.Url}/\" DisplayURL=\"second\" ExpectedStatus=\"200\" />";

                (int code, string output) = Run.Program(folder, "/workspaceid:w", "/debug:", "/FWDefPath:" + Run.Definition(folder, passing + "</Group>"));
                // With /debug: the program also prints each tried URL followed by its result: the
                // refused URL by a number:name line, the answering URL by its body.
                Assert.Equal(0, code);
                Assert.Contains("   SUCCESS second", output);
                Assert.Contains("Expected Status Code 200 != 200", output);
                // A refused endpoint has no response, so its WebExceptionStatus stands in for it.
                Assert.Matches(Regex.Escape(refused) + @"\n\d+:\w+\n", output);
                Assert.Contains(endpoint.Url + "/\nhello", output);

                // Both URLs of this rule answer 200 while 201 is expected, so it fails while the
                // earlier rule in the same group still passes, and that one failure makes the exit
                // code 1.
                string failing = $"<FirewallRule TestURL=\"{endpoint.Url}/a|{endpoint.Url}/b\" DisplayURL=\"none\" ExpectedStatus=\"201\" />";
                (code, output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + Run.Definition(folder, passing + failing + "</Group>"));
                Assert.Equal(1, code);
                Assert.Contains("   SUCCESS second", output);
                Assert.Contains("   FAIL none", output);
            }
        }

        [Fact]
        public void DefinitionErrorsAreReportedTogether()
        {
            // Three broken rules in one group: no TestURL, an empty DisplayURL and a non-integer
            // inside ExpectedStatus; the messages number rules from 1 within their group.
            string defs = Run.Definition(Run.TempFolder(),
                "<Group Name=\"Bad\">" +
                "<FirewallRule DisplayURL=\"no-url\" ExpectedStatus=\"200\" />" +
                "<FirewallRule TestURL=\"http://127.0.0.1/\" DisplayURL=\"\" ExpectedStatus=\"200\" />" +
                "<FirewallRule TestURL=\"http://127.0.0.1/\" DisplayURL=\"bad-status\" ExpectedStatus=\"200|abc\" />" +
                "</Group>");

            // The OMSUrlChecker constructor validates the file and throws one ApplicationException
            // whose message lists all three problems.
            ApplicationException error = Assert.Throws<ApplicationException>(() => new OMSUrlChecker(defs));
            Assert.Contains("*** TestURL in Group: Bad FirewallRule #1 is empty or missing", error.Message);
            Assert.Contains("*** DisplayURL in Group: Bad FirewallRule #2 is empty or missing", error.Message);
            Assert.Contains("*** ExpectedStatus in Group: Bad FirewallRule #3 is not an integer", error.Message);
        }

        [Fact]
        public void DefinitionPathKeepsItsCapitals()
        {
            using (TestListener endpoint = new TestListener(head => TestListener.Answer(200, "")))
            {
                // Mixed-case folder and file names check that /FWDefPath is used exactly as given,
                // which matters on a case-sensitive file system.
                string folder = Directory.CreateDirectory(Path.Combine(Run.TempFolder(), "Rules")).FullName;
                string defs = Run.Definition(folder, $"<Group Name=\"G\"><FirewallRule TestURL=\"{endpoint.Url}/\" DisplayURL=\"local\" ExpectedStatus=\"200\" /></Group>", "Defs.xml");

                (int code, string output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs);
                Assert.Equal(0, code);
                Assert.Contains("   SUCCESS local", output);
            }
        }

        [Fact]
        public void ProxyIsUsedWithTheGivenCredentials()
        {
            // The proxy answers 407 with a Basic challenge until a request carries
            // Proxy-Authorization, then 200, so the rule passes only when credentials are sent.
            using (TestListener proxy = new TestListener(head => head.Contains("Proxy-Authorization:")
                ? TestListener.Answer(200, "")
                : TestListener.Answer(407, "", "Proxy-Authenticate: Basic realm=\"test\"\r\n")))
            {
                string folder = Run.TempFolder();
                string defs = Run.Definition(folder, "<Group Name=\"G\"><FirewallRule TestURL=\"http://endpoint.test/[workspaceId]\" DisplayURL=\"behind-proxy\" ExpectedStatus=\"200\" /></Group>");

                (int code, string output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs, "/proxyaddress:" + proxy.Url,
                    @"/username:corp\alice", "/password:secret");
                Assert.Equal(0, code);
                Assert.Contains("   SUCCESS behind-proxy", output);
                // Takes the last request that carried Basic credentials and decodes them, checking
                // that the domain-qualified user name and the password reach the proxy as
                // user:password.
                string basic = proxy.Requests.Select(head => Regex.Match(head, @"Proxy-Authorization: Basic (\S+)")).Last(match => match.Success).Groups[1].Value;
                Assert.Equal(@"corp\alice:secret", Encoding.UTF8.GetString(Convert.FromBase64String(basic)));
                // The first request reaches the proxy in absolute form with [workspaceId]
                // replaced; endpoint.test is a reserved name, so only the proxy can answer it.
                Assert.StartsWith("GET http://endpoint.test/w ", proxy.Requests[0]);

                (code, output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs, "/proxyaddress:" + proxy.Url);
                // Without credentials the proxy keeps answering 407, so the rule fails.
                Assert.Equal(1, code);
                Assert.Contains("   FAIL behind-proxy", output);

                (code, output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs, "/proxyaddress:not a uri");
                // A proxy address that is not a URI ends the run with exit code 2 and an Invalid
                // URI message.
                Assert.Equal(2, code);
                Assert.Contains("Invalid URI", output);
            }
        }

        [Fact]
        public void PathWritesTheResultsToAFile()
        {
            using (TestListener endpoint = new TestListener(head => TestListener.Answer(200, "")))
            {
                string folder = Run.TempFolder();
                string defs = Run.Definition(folder, "<Group Name=\"Filed\">" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/\" DisplayURL=\"good\" ExpectedStatus=\"200\" />" +
                    $"<FirewallRule TestURL=\"{endpoint.Url}/\" DisplayURL=\"bad\" ExpectedStatus=\"201\" /></Group>");
                string file = Path.Combine(folder, "out.txt");

                (int code, string output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs, "/path:" + file);
                Assert.Equal(1, code);
                // Results are written both to the file and to the console, so each expected line
                // is checked in both.
                string written = File.ReadAllText(file);
                foreach (string expected in new[] { "Filed", "   SUCCESS good", "   FAIL bad", advice })
                {
                    Assert.Contains(expected, written);
                    Assert.Contains(expected, output);
                }

                (code, output) = Run.Program(folder, "/workspaceid:w", "/FWDefPath:" + defs, "/path:" + Path.Combine(folder, "missing", "out.txt"));
                // A path whose folder does not exist cannot be opened, which ends the run with
                // exit code 3.
                Assert.Equal(3, code);
                Assert.Contains("Error opening file", output);
            }
        }
    }
}
