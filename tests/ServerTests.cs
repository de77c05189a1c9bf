/*
 * Tests that drive Server and Apks against a local HttpListener whose replies each test sets,
 * checking how statuses, bodies and lost connections become SetupException titles, messages or
 * return values. The constructor finds a free loopback port, starts the listener and answers each
 * request on a background task by calling the current answer function, which tests replace through
 * Answer or a lambda before making the call under test. Stopping the listener partway through a
 * test makes the server unreachable, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HedgeSetup.Tests
{
    /// <summary>Server and Apks against answers from an HttpListener inside the test.</summary>
    public class ServerTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string url;
        /// <summary>
        /// Read on the background task for every request, so it must be set before the first call;
        /// replacing it changes only the replies to later requests.
        /// </summary>
        Func<HttpListenerRequest, KeyValuePair<int, byte[]>> answer;

        public ServerTests()
        {
            // Port 0 lets the system choose a free port, which is read back and released so the
            // HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is stopped or closed, and that ends the
                    // loop quietly.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var reply = answer(context.Request);
                    context.Response.StatusCode = reply.Key;
                    context.Response.OutputStream.Write(reply.Value, 0, reply.Value.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() { listener.Close(); }

        void Answer(int status, string body) { answer = request => new KeyValuePair<int, byte[]>(status, Encoding.UTF8.GetBytes(body)); }

        /// <summary>
        /// A minimal enrol body with empty settings and consent.
        /// </summary>
        static readonly Dictionary<string, object> Request = new Dictionary<string, object> {
            { "settings", new Dictionary<string, object>() }, { "monitoring_consent", new Dictionary<string, object>() } };

        SetupException EnrolFails()
        {
            return Assert.Throws<SetupException>(() => new Server(url, false, false).Enrol(Request));
        }

        [Fact]
        public void EnrolTurnsTheServersRefusalsIntoMessages()
        {
            // A 422 with field errors keeps a fixed title, and the message joins the top-level
            // text with each field's message.
            Answer(422, "{\"message\": \"The given data was invalid.\", \"errors\": {\"manager.email\": [\"Use a real address.\"]}}");
            SetupException refused = EnrolFails();
            Assert.Equal("The server didn't accept the choices", refused.Title);
            Assert.Equal("The given data was invalid. Use a real address.", refused.Message);

            Answer(429, "{}");
            Assert.Equal("Too many attempts", EnrolFails().Title);

            // A long non-JSON error body is cut short and ends with three dots.
            Answer(500, "<html>" + new string('x', 400) + "</html>");
            Assert.EndsWith("x...", EnrolFails().Message);

            // A 201 without claim_url and flavor counts as incomplete.
            Answer(201, "{\"device_id\": \"D1\", \"device_token\": \"T1\", \"device_secret\": \"S1\"}");
            Assert.Equal("The Hedge server's answer was incomplete", EnrolFails().Title);

            Answer(201, "{\"device_id\": \"D1\", \"device_token\": \"T1\", \"device_secret\": \"S1\", \"claim_url\": \"" + url + "/claim/1\", \"flavor\": \"full\"}");
            Enrolment enrolment = new Server(url, false, false).Enrol(Request);
            Assert.Equal("full", enrolment.Flavor);
            // The answer has no settings, so Settings stays null.
            Assert.Null(enrolment.Settings);

            listener.Stop();
            Assert.Equal("Can't reach the Hedge server", EnrolFails().Title);
        }

        [Fact]
        public void UnenrolCountsAnUnknownTokenAsReleasedButNotAnArmedPhone()
        {
            string authorization = null;
            // Captures the Authorization header to show that the token is sent as a bearer token.
            answer = request => { authorization = request.Headers["Authorization"]; return new KeyValuePair<int, byte[]>(404, new byte[0]); };
            var server = new Server(url, false, false);
            // Null means released, and a 404 counts as released too; a 409 or any other failure
            // comes back as text.
            Assert.Null(server.Unenrol("token-1"));
            Assert.Equal("Bearer token-1", authorization);
            Answer(409, "");
            Assert.Contains("already armed", server.Unenrol("token-1"));
            Answer(503, "{\"message\": \"Down for maintenance.\"}");
            Assert.Equal("error 503: Down for maintenance.", server.Unenrol("token-1"));
        }

        [Fact]
        public void ChooseTakesANewerReleaseOnlyWhenItsChecksumMatches()
        {
            byte[] apk = Encoding.UTF8.GetBytes("release 20");
            string sum = Apks.Sha256(apk).ToUpperInvariant();
            // The manifest's checksum is in upper case, so matching must ignore case.
            answer = request => request.Url.AbsolutePath == "/hedge-core-20.apk"
                ? new KeyValuePair<int, byte[]>(200, apk)
                : new KeyValuePair<int, byte[]>(200, Encoding.UTF8.GetBytes("{\"version_code\": 20, \"version_name\": \"2.0\", \"url\": \"" + url + "/hedge-core-20.apk\", \"sha256\": \"" + sum + "\"}"));
            var server = new Server(url, false, false);
            Apk chosen = Apks.Choose("core", server, null);
            Assert.Equal(20, chosen.VersionCode);
            Assert.Equal(apk, chosen.Bytes);

            // The lambda reads sum on each request, so later manifests carry the hash of one zero
            // byte, which doesn't match, and Choose falls back to the version built in.
            sum = Apks.Sha256(new byte[1]);
            Assert.Equal(Version.CoreVersionCode, Apks.Choose("core", server, null).VersionCode);

            // With the server gone, Choose still returns the built-in apk instead of failing.
            listener.Stop();
            Apk embedded = Apks.Choose("full", server, null);
            Assert.Equal("built into this tool", embedded.Origin);
        }

        [Fact]
        public void ReachableMeansAnyAnswerBelow500()
        {
            var server = new Server(url, false, false);
            // A 404 still counts as reachable, while a 502 throws.
            Answer(404, "");
            server.CheckReachable();
            Answer(502, "");
            Assert.Equal("The Hedge server has a problem", Assert.Throws<SetupException>(() => server.CheckReachable()).Title);
        }
    }
}
