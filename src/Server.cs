/*
 * Talks to a JSON API over HTTP and picks the app package to install. Server.Send makes each
 * request and turns transport failures and HTTP error statuses into an HttpResult instead of
 * throwing. CheckReachable, Enrol, Unenrol and LatestRelease read that result: some throw a
 * SetupException with wording for the user, others return null or a message. With the dry-run
 * flag, Send only logs and returns, and Enrol builds a made-up answer from the request.
 * Apks.Choose takes an override file if given; otherwise it downloads a server release only when
 * it is newer than the embedded copy, and keeps it only if its SHA-256 matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace HedgeSetup
{
    // ------------------------------------------------------------------ result of one request

    internal sealed class HttpResult
    {
        /// <summary>
        /// When no HTTP response arrives (a transport failure or a dry run), Status stays 0 and
        /// Error holds the reason instead.
        /// </summary>
        public int Status;          // 0 = no connection
        public string Body;
        public string Error;
        /// <summary>
        /// True only for 2xx, so a Status of 0 is never Ok.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }

    // ------------------------------------------------------------------ what the server hands back

    internal sealed class Enrolment
    {
        /// <summary>
        /// Enrol fills these from the server's answer and throws unless DeviceId, DeviceToken,
        /// DeviceSecret and ClaimUrl are all non-empty.
        /// </summary>
        public string DeviceId;
        public string DeviceToken;
        public string DeviceSecret;
        public string ClaimUrl;
        public Dictionary<string, object> Settings;
        public string Flavor;
        public string ManagerEmail;
    }

    internal sealed class Release
    {
        /// <summary>
        /// LatestRelease returns a Release only when VersionCode is above 0 and Url and Sha256 are
        /// non-empty, and Apks.Choose compares VersionCode with the embedded copy's.
        /// </summary>
        public int VersionCode;
        public string VersionName;
        public string Flavor;
        public string Url;
        /// <summary>
        /// Apks.Choose compares this hex text with the download's hash, ignoring case.
        /// </summary>
        public string Sha256;
    }

    // ------------------------------------------------------------------ the Hedge server

    // Talks to /api/v1 on the Hedge server.
    internal sealed class Server
    {
        public const string DefaultUrl = "https://hedge.example";
        /// <summary>
        /// 30 seconds covers Send's request and its reads, and Download uses four times this, 120
        /// seconds.
        /// </summary>
        private const int TimeoutMs = 30000;

        public string BaseUrl { get; private set; }
        private readonly bool dryRun;

        public Server(string baseUrl, bool dryRun, bool insecure)
        {
            BaseUrl = (baseUrl ?? DefaultUrl).TrimEnd('/');
            this.dryRun = dryRun;
            // Keeps an old .NET on an old Windows on speaking TLS 1.2 to the server.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // ServicePointManager is process-wide, so this callback also covers Download and any
            // other request made later in the process.
            if (insecure)
            {
                Log.Write("http", "--insecure: accepting any HTTPS certificate (local testing only).");
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    delegate { return true; };
            }
        }

        // One round trip. Errors are reported, not thrown, so each caller can word its own message.
        public HttpResult Send(string method, string path, object body, string token)
        {
            // A path that already starts with "http" is used as a full URL, and anything else is
            // appended to BaseUrl.
            string url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : BaseUrl + path;
            // Only the first four characters of the token reach the log, or the whole token if it
            // is shorter than four.
            Log.Write("http", (dryRun ? "DRY-RUN " : "") + method + " " + url +
                (token != null ? "  (Authorization: Bearer " + token.Substring(0, Math.Min(4, token.Length)) + "...)" : ""));
            string send = null;
            if (body != null)
            {
                send = Json.Write(body);
                // The body is serialized and logged before the dry-run check, so a dry run still
                // shows what would have been sent.
                Log.Block("http", "  > ", Json.Pretty(body), 200);
            }
            // A dry run sets Error, so callers test dryRun before Error to avoid treating it as a
            // connection failure.
            if (dryRun)
                return new HttpResult { Status = 0, Error = "dry run" };

            var result = new HttpResult();
            try
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = method;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                request.Accept = "application/json";
                request.UserAgent = "HedgeSetup/" + Version.Current;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                if (token != null)
                    request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + token;
                if (send != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(send);
                    request.ContentType = "application/json; charset=utf-8";
                    // ContentLength counts UTF-8 bytes, not characters, and must be set before
                    // GetRequestStream: "é" counts as 2.
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    result.Status = (int)response.StatusCode;
                    result.Body = ReadBody(response);
                }
            }
            catch (System.Net.WebException e)
            {
                // A null Response means no HTTP answer came back at all, such as a timeout or
                // refused connection, so only the message is kept.
                var response = e.Response as System.Net.HttpWebResponse;
                if (response != null)
                {
                    // 4xx and 5xx come back as exceptions, but they are answers.
                    result.Status = (int)response.StatusCode;
                    result.Body = ReadBody(response);
                    // Closing the error response frees its connection, which the using block does
                    // for the success path.
                    response.Close();
                }
                else
                {
                    result.Error = e.Message;
                }
            }

            // A successful reply's body is passed through Json.MaskSecrets before logging, since
            // answers such as the enrol reply carry tokens.
            if (result.Error != null)
                Log.Write("http", "  < failed: " + result.Error);
            else
            {
                Log.Write("http", "  < " + result.Status);
                Log.Block("http", "  < ", Json.MaskSecrets(result.Body), 60);
            }
            return result;
        }

        private static string ReadBody(System.Net.HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public void CheckReachable()
        {
            // The releases endpoint serves as a probe: only a transport failure or a 5xx stops
            // setup, so a 4xx still counts as reachable.
            HttpResult result = Send("GET", "/api/v1/releases/latest?flavor=core", null, null);
            if (dryRun)
                return;
            if (result.Error != null)
                throw new SetupException("Can't reach the Hedge server",
                    "This computer couldn't reach " + BaseUrl + ": " + result.Error +
                    "\nCheck the internet connection and try again. Nothing on the phone has been changed yet.");
            if (result.Status >= 500)
                throw new SetupException("The Hedge server has a problem",
                    BaseUrl + " answered with error " + result.Status +
                    ". Try again in a few minutes. Nothing on the phone has been changed yet.");
        }

        public Enrolment Enrol(Dictionary<string, object> request)
        {
            HttpResult result = Send("POST", "/api/v1/enrol", request, null);
            Dictionary<string, object> data;
            if (dryRun)
            {
                // A made-up but well-formed answer, so a run without a server still shows the whole file.
                var settings = new Dictionary<string, object> { { "version", 1 } };
                // Dry run requires the request to hold "settings" and "monitoring_consent"
                // dictionaries, or these casts throw; request settings are copied over a base of
                // version 1, so a "version" key in the request wins.
                foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)request["settings"])
                    settings[item.Key] = item.Value;
                var monitoring = (Dictionary<string, object>)request["monitoring_consent"];
                // The made-up flavor is "full" when any one of these four consent keys is true,
                // otherwise "core".
                bool full = new[] { "location", "call_log", "messages_meta", "messages_text" }
                    .Any(key => Json.Bool(monitoring, key) == true);
                data = new Dictionary<string, object> {
                    { "device_id", "01DRYRUN000000000000000000" },
                    { "device_token", "dryrun-token-0000000000000000000000000000" },
                    { "device_secret", Convert.ToBase64String(new byte[32]) },
                    { "claim_url", BaseUrl + "/claim/dry-run-claim-token" },
                    { "settings", settings },
                    { "flavor", full ? "full" : "core" }
                };
                Log.Write("http", "  < (dry run) pretending the server answered 201 with a new phone record");
            }
            else
            {
                if (result.Error != null)
                    throw new SetupException("Can't reach the Hedge server",
                        "Couldn't register the phone: " + result.Error + "\nCheck this computer's internet connection, then press Try again.");
                // 429 and 422 are tested before the generic non-2xx check, so they get their own
                // wording.
                if (result.Status == 429)
                    throw new SetupException("Too many attempts",
                        "The Hedge server allows 10 setups an hour from one internet connection. Wait a while, then press Try again.");
                if (result.Status == 422)
                    throw new SetupException("The server didn't accept the choices", ServerMessage(result.Body));
                if (!result.Ok)
                    throw new SetupException("The Hedge server refused",
                        "Registering the phone failed with error " + result.Status + ": " + ServerMessage(result.Body));
                // A body that isn't a JSON object becomes a SetupException rather than a raw parse
                // error.
                try { data = Json.ParseObject(result.Body); }
                catch (Exception e) { throw new SetupException("The Hedge server's answer couldn't be read", e.Message); }
            }

            var enrolment = new Enrolment
            {
                DeviceId = Json.Str(data, "device_id"),
                DeviceToken = Json.Str(data, "device_token"),
                DeviceSecret = Json.Str(data, "device_secret"),
                ClaimUrl = Json.Str(data, "claim_url"),
                Settings = Json.Obj(data, "settings"),
                Flavor = Json.Str(data, "flavor")
            };
            // This check also runs on the dry-run data, which fills all four fields.
            if (string.IsNullOrEmpty(enrolment.DeviceId) || string.IsNullOrEmpty(enrolment.DeviceToken) ||
                string.IsNullOrEmpty(enrolment.DeviceSecret) || string.IsNullOrEmpty(enrolment.ClaimUrl))
                throw new SetupException("The Hedge server's answer was incomplete",
                    "It didn't include device_id, device_token, device_secret and claim_url.");
            return enrolment;
        }

        // Frees the phone's slot so this script can be run again. Returns null on success.
        public string Unenrol(string token)
        {
            HttpResult result = Send("DELETE", "/api/v1/enrol", null, token);
            // 401 and 404 are treated like success, and a dry run always returns null.
            if (dryRun || result.Ok || result.Status == 401 || result.Status == 404)
                return null;
            if (result.Status == 409)
                return "The server says the phone is already armed, so it kept the record. Use the control panel to release it.";
            // A transport error's message is preferred; otherwise the status and the server's own
            // text, e.g. "error 500: Server error.".
            return result.Error ?? ("error " + result.Status + ": " + ServerMessage(result.Body));
        }

        // The newest APK the server offers for a flavor, or null.
        public Release LatestRelease(string flavor)
        {
            HttpResult result = Send("GET", "/api/v1/releases/latest?flavor=" + flavor, null, null);
            if (dryRun)
            {
                Log.Write("http", "  < (dry run) assuming no newer release than the one inside this tool");
                return null;
            }
            // Any non-2xx or failed request yields null, so callers fall back to the embedded copy
            // without an exception.
            if (!result.Ok)
                return null;
            try
            {
                Dictionary<string, object> data = Json.ParseObject(result.Body);
                var release = new Release
                {
                    VersionCode = Json.Int(data, "version_code", 0),
                    VersionName = Json.Str(data, "version_name"),
                    Flavor = Json.Str(data, "flavor") ?? flavor,
                    Url = Json.Str(data, "url"),
                    Sha256 = Json.Str(data, "sha256")
                };
                // A reply with version_code 7, a url and a sha256 is returned; one with
                // version_code missing (read as 0) or an empty url gives null.
                return release.VersionCode > 0 && !string.IsNullOrEmpty(release.Url) && !string.IsNullOrEmpty(release.Sha256) ? release : null;
            }
            catch (Exception e)
            {
                Log.Write("http", "Couldn't read the release answer: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike Send, this throws on any failure or HTTP error status, and Apks.Choose catches
        /// it.
        /// </summary>
        public byte[] Download(string url)
        {
            Log.Write("http", "GET " + url);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Timeout = TimeoutMs * 4;
            request.ReadWriteTimeout = TimeoutMs * 4;
            request.UserAgent = "HedgeSetup/" + Version.Current;
            using (System.Net.WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Log.Write("http", "  < " + memory.Length + " bytes");
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Builds text from "message" plus every value under "errors", each a string or a list:
        /// {"message":"Invalid.","errors":{"flavor":["is unknown"]}} gives "Invalid. is unknown".
        /// With neither, it returns the raw body.
        /// </summary>
        private static string ServerMessage(string body)
        {
            try
            {
                Dictionary<string, object> data = Json.ParseObject(body ?? "");
                var parts = new StringBuilder(Json.Str(data, "message") ?? "");
                Dictionary<string, object> errors = Json.Obj(data, "errors");
                if (errors != null)
                    parts.Append(" " + string.Join(" ", errors.Values
                        .SelectMany(value => value is string ? new[] { (string)value } : ((System.Collections.IEnumerable)value).Cast<object>().Select(item => Convert.ToString(item)))));
                string text = parts.ToString().Trim();
                return text.Length > 0 ? text : body;
            }
            catch (Exception)
            {
                // When the body isn't a readable JSON object, up to 300 characters of it are
                // shown, or "(no details)" when it is empty.
                return string.IsNullOrEmpty(body) ? "(no details)" : (body.Length > 300 ? body.Substring(0, 300) + "..." : body);
            }
        }
    }

    // ------------------------------------------------------------------ the app to install

    internal sealed class Apk
    {
        public string Flavor;
        public int VersionCode;
        public string VersionName;
        public byte[] Bytes;
        public string Origin;        // where it came from, for the log
    }

    /// <summary>
    /// Finds the app package to install, from a file, from inside this assembly or from the server.
    /// </summary>
    internal static class Apks
    {
        // The copy of the Hedge app that was compiled into this tool for the chosen phone type.
        public static Apk Embedded(string flavor)
        {
            // The resource name is "hedge-" plus the flavor plus ".apk"; if no such resource
            // exists, null is returned.
            using (Stream stream = typeof(Apks).Assembly.GetManifestResourceStream("hedge-" + flavor + ".apk"))
            {
                if (stream == null)
                    return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return new Apk
                    {
                        Flavor = flavor,
                        VersionCode = flavor == "full" ? Version.FullVersionCode : Version.CoreVersionCode,
                        VersionName = "1.0.3",
                        Bytes = memory.ToArray(),
                        Origin = "built into this tool"
                    };
                }
            }
        }

        // The newest copy this tool can get: its own, unless the server has something newer.
        public static Apk Choose(string flavor, Server server, string overridePath)
        {
            // An override path skips both the embedded copy and the server; its VersionCode is 0
            // because nothing about the file is known.
            if (!string.IsNullOrEmpty(overridePath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(overridePath);
                    Log.Write("apk", "Using " + overridePath + " (--apk), " + bytes.Length + " bytes, SHA-256 " + Sha256(bytes));
                    return new Apk { Flavor = flavor, VersionCode = 0, VersionName = "from file", Bytes = bytes, Origin = overridePath };
                }
                catch (Exception e)
                {
                    throw new SetupException("Can't read the APK", overridePath + ": " + e.Message);
                }
            }

            Apk embedded = Embedded(flavor);
            Log.Write("apk", embedded == null
                ? "No " + flavor + " APK inside this tool."
                : "Inside this tool: " + flavor + " version " + embedded.VersionCode + " (" + embedded.VersionName +
                  "), " + embedded.Bytes.Length + " bytes.");

            Release release = null;
            // A failure asking for a release is only logged, so setup goes on with the embedded
            // copy.
            try { release = server.LatestRelease(flavor); }
            catch (Exception e) { Log.Write("apk", "Couldn't ask the server for a newer release: " + e.Message); }
            if (release != null)
                Log.Write("apk", "Server's latest " + flavor + " release: version " + release.VersionCode + " (" + release.VersionName + ").");

            // With embedded version 12, a release of 13 is downloaded, while a release of 12 keeps
            // the embedded one; with nothing embedded, any returned release qualifies, since
            // LatestRelease only returns code above 0.
            if (release != null && release.VersionCode > (embedded == null ? 0 : embedded.VersionCode))
            {
                try
                {
                    byte[] downloaded = server.Download(release.Url);
                    string sum = Sha256(downloaded);
                    if (string.Equals(sum, release.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("apk", "Download matches its SHA-256 (" + sum + ").");
                        return new Apk { Flavor = flavor, VersionCode = release.VersionCode, VersionName = release.VersionName,
                                         Bytes = downloaded, Origin = "downloaded from " + release.Url };
                    }
                    // A mismatched download is discarded and control falls through to the embedded
                    // copy.
                    Log.Write("apk", "Download's SHA-256 " + sum + " doesn't match " + release.Sha256 + "; not using it.");
                }
                catch (Exception e)
                {
                    Log.Write("apk", "Download failed: " + e.Message);
                }
            }

            if (embedded != null)
                return embedded;
            // Reached only when there is no embedded copy and no verified download.
            throw new SetupException("No Hedge app to install",
                "This copy of Hedge Setup has no " + flavor + " version of the Hedge app inside it, and the Hedge server didn't offer one. " +
                "Download the newest Hedge Setup from " + server.BaseUrl + " and try again.");
        }

        public static string Sha256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
