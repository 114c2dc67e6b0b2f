/*
 * Turns each parsed local HTTP request into a JSON response. Handle checks the Host header,
 * answers the status query, rejects requests without an http or https Origin, answers preflights,
 * and passes everything else to HandleDeviceRequest. That method runs Route under one shared lock,
 * so selection and signing happen one request at a time, and turns any exception into a JSON
 * error. WithCors adds CORS headers only when the Origin parses as a web origin.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PelveNo
{
    /// <summary>Local API failure with the HTTP status it should map to.</summary>
    internal sealed class AgentException : Exception
    {
        /// <summary>
        /// Status is the HTTP code HandleDeviceRequest sends back with the message as the error
        /// field, for example 400 for bad input.
        /// </summary>
        public AgentException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    /// <summary>
    /// Routing and policy for the agent's local HTTP API. Has no knowledge of sockets or UI:
    /// the listener feeds it requests and the signing service supplies the certificate work.
    ///
    /// POST /certificate/select  -> {"thumbprint","subject","issuer","validTo","cert","chain":[...]}
    /// POST /sign                -> body {"thumbprint":"...","hash":"<base64 sha256>"} -> {"signature":"<base64>"}
    /// GET  /status              -> {"name","version","port"}
    ///
    /// Requests only arrive from 127.0.0.1/localhost:{port} (DNS-rebinding guard) with a
    /// web-page Origin (CORS guard). Attacker pages must cause nothing.
    /// </summary>
    internal sealed class AgentApi
    {
        private readonly int port;
        private readonly CertificateService certificates;
        private readonly OriginConsent consent;
        /// <summary>
        /// Held for the whole of Route, so a second request waits until the first one's certificate
        /// dialogs and signing finish.
        /// </summary>
        private readonly object deviceLock = new object();

        public AgentApi(int port, CertificateService certificates, OriginConsent consent)
        {
            this.port = port;
            this.certificates = certificates;
            this.consent = consent;
        }

        public HttpResponse Handle(HttpRequest request)
        {
            // This runs before anything else, including the status query. A Host that is not this
            // agent's loopback address and port gets a 403 with no CORS headers.
            if (!IsLoopbackHost(request.Header("Host")))
                return Json(403, Error("Invalid host"));
            String origin = request.Header("Origin");
            // The status query skips the Origin check, and WithCors still adds CORS headers only
            // for a web origin.
            if (request.Method == "GET" && request.Path == "/status")
                return WithCors(Json(200, Status()), origin);
            if (!IsWebOrigin(origin))
                return Json(403, Error("Requests must come from a web page"));
            // A preflight gets an empty 204 carrying the allowed methods and headers, and it never
            // reaches the lock.
            if (request.Method == "OPTIONS")
                return WithCors(new HttpResponse { Status = 204 }, origin);
            return WithCors(HandleDeviceRequest(request, origin), origin);
        }

        /// <summary>
        /// Token and store work is serialized: signing panels could stack if two pages (for
        /// example two tabs) request signatures at the same instant.
        /// </summary>
        private HttpResponse HandleDeviceRequest(HttpRequest request, String origin)
        {
            try
            {
                lock (deviceLock)
                {
                    return Route(request, origin);
                }
            }
            catch (AgentException error)
            {
                // An AgentException keeps its own status and message. Any other exception is
                // logged in full, and the page gets a fixed 500 message.
                AgentLog.Write(origin + " " + request.Path + ": " + error.Message);
                return Json(error.Status, Error(error.Message));
            }
            catch (Exception error)
            {
                AgentLog.Write(origin + " " + request.Path + ": unexpected " + error);
                return Json(500, Error("Digital signature failed. Check that the USB token is plugged in and try again. If it keeps failing, restart LanvoNo Sign Agent (details are in its log: tray icon > Open log folder)."));
            }
        }

        private HttpResponse Route(HttpRequest request, String origin)
        {
            // Any other GET also ends here with a 404, since only the status GET and OPTIONS are
            // handled earlier.
            if (request.Method != "POST")
                throw new AgentException(404, "Unknown endpoint");
            if (request.Path == "/certificate/select")
            {
                // Certificate work starts only once the consent check for this origin returns.
                consent.Require(origin);
                Dictionary<string, object> selection = certificates.Select();
                AgentLog.Write(origin + " selected certificate " + selection["subject"]);
                return Json(200, selection);
            }
            if (request.Path == "/sign")
            {
                consent.Require(origin);
                Dictionary<string, object> body = ParseBody(request.Body);
                // A missing field reads as an empty string. SignHash decodes the hash first, so an
                // empty hash (zero bytes, not 32) fails with 400, and an empty thumbprint matches
                // no certificate and gives 404.
                String signature = certificates.SignHash(Field(body, "thumbprint"), Field(body, "hash"));
                AgentLog.Write(origin + " signed with " + Field(body, "thumbprint"));
                return Json(200, new Dictionary<string, object> { { "signature", signature } });
            }
            throw new AgentException(404, "Unknown endpoint");
        }

        private Dictionary<string, object> Status()
        {
            return new Dictionary<string, object>
            {
                { "name", Program.Name },
                { "version", Program.Version },
                { "port", port }
            };
        }

        private Dictionary<string, object> ParseBody(String body)
        {
            try
            {
                Dictionary<string, object> parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                // A null result becomes an empty dictionary, so Field treats every key as missing.
                return parsed ?? new Dictionary<string, object>();
            }
            catch (ArgumentException)
            {
                // Both parse failures map to 400 instead of falling through to the generic 500
                // handler.
                throw new AgentException(400, "Invalid JSON request");
            }
            catch (InvalidOperationException)
            {
                throw new AgentException(400, "Invalid JSON request");
            }
        }

        private static String Field(Dictionary<string, object> body, string name)
        {
            object value;
            if (!body.TryGetValue(name, out value) || value == null)
                return "";
            return value.ToString();
        }

        private bool IsLoopbackHost(String host)
        {
            String authority = ":" + port;
            return String.Equals(host, "127.0.0.1" + authority, StringComparison.OrdinalIgnoreCase)
                || String.Equals(host, "localhost" + authority, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWebOrigin(String origin)
        {
            Uri uri;
            // An empty or relative Origin fails to parse, and an absolute URI with any scheme
            // besides http or https is rejected.
            return Uri.TryCreate(origin, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static HttpResponse WithCors(HttpResponse response, String origin)
        {
            if (IsWebOrigin(origin))
            {
                // The request's own origin is echoed rather than a wildcard, and Vary: Origin
                // stops caches from reusing the response for another origin.
                response.Headers["Access-Control-Allow-Origin"] = origin;
                response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                response.Headers["Access-Control-Allow-Private-Network"] = "true";
                response.Headers["Access-Control-Max-Age"] = "600";
                response.Headers["Vary"] = "Origin";
            }
            return response;
        }

        private static Dictionary<string, object> Error(String message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        private HttpResponse Json(int status, Dictionary<string, object> data)
        {
            HttpResponse response = new HttpResponse();
            response.Status = status;
            // Every response, including errors, is a JSON object marked no-store, so certificates
            // and signatures are not cached.
            response.Body = new JavaScriptSerializer().Serialize(data);
            response.Headers["Content-Type"] = "application/json; charset=utf-8";
            response.Headers["Cache-Control"] = "no-store";
            return response;
        }
    }
}
