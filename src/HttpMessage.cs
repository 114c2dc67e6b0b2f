/*
 * Plain data holders for what AgentApi.Handle receives and returns, with empty strings and status
 * 200 as defaults.
 */
using System;
using System.Collections.Generic;

namespace PelveNo
{
    /// <summary>Request as read off the wire.</summary>
    internal sealed class HttpRequest
    {
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Method = "";
        public string Path = "";
        public string Body = "";

        public string Header(string name)
        {
            string value;
            // Header names match case-insensitively, and a missing header reads as an empty string
            // rather than null.
            return Headers.TryGetValue(name, out value) ? value : "";
        }
    }

    /// <summary>Response handed back to the listener for writing.</summary>
    internal sealed class HttpResponse
    {
        public int Status = 200;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";
    }
}
