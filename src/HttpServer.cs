/*
 * Serves HTTP/1.1 on the loopback address. Start opens the listener and runs AcceptLoop on a
 * background thread, which hands each accepted connection to a thread-pool work item running
 * Serve. Serve reads one request with ReadRequest: the header block up to the blank line, then a
 * Content-Length body. It passes the request to the constructor's handler, or answers 400 when
 * reading fails, and writes the response with Connection: close, so each connection carries one
 * exchange. Stop clears the shared running flag and stops the listener, which breaks the blocked
 * accept and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelveNo
{
    /// <summary>
    /// Turns one parsed request into the response to write; called on a thread-pool thread, once
    /// per connection.
    /// </summary>
    internal delegate HttpResponse RequestHandler(HttpRequest request);

    // Minimal HTTP/1.1 server on 127.0.0.1. Each request is handled
    // synchronously on a threadpool thread: the agent talks to one user who
    // signs one document at a time, so there is no need for async handling.
    internal sealed class HttpServer
    {
        /// <summary>
        /// Header limit: ReadRequest gives up with null if 16384 bytes arrive without a blank line.
        /// </summary>
        private const int MaxHeaderBytes = 16 * 1024;
        /// <summary>
        /// A Content-Length above this makes ReadRequest return null, which Serve answers with 400.
        /// </summary>
        private const int MaxBodyBytes = 64 * 1024;
        /// <summary>
        /// Receive and send timeout per connection, so a stalled read or write throws and is logged
        /// by Serve instead of holding a pool thread.
        /// </summary>
        private const int TimeoutMs = 15000;

        private readonly TcpListener listener;
        private readonly RequestHandler handler;
        /// <summary>
        /// Volatile because Stop writes it on a different thread from the accept loop that reads
        /// it.
        /// </summary>
        private volatile bool running;

        public HttpServer(int port, RequestHandler handler)
        {
            // Loopback only, so other machines cannot connect; the port is bound in Start, not
            // here.
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.handler = handler;
        }

        public void Start()
        {
            // Binding happens here and throws SocketException if the port is taken, which Program
            // reports; running is set before the thread starts so the loop does not exit at once.
            listener.Start();
            running = true;
            Thread accept = new Thread(AcceptLoop);
            // Background thread, so it does not keep the process alive after the message loop
            // ends.
            accept.IsBackground = true;
            accept.Name = "ralrevel-agent-http";
            accept.Start();
        }

        public void Stop()
        {
            running = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw, which the loop treats
            // as its exit signal.
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // Raised when Stop closes the listener during a blocking accept; any other
                    // socket error here also ends the loop, after which no more connections are
                    // accepted.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                // Ownership of the client passes to Serve, which disposes it.
                ThreadPool.QueueUserWorkItem(Serve, client);
            }
        }

        private void Serve(object state)
        {
            // Disposing the client closes the connection after one response, matching the
            // Connection: close header.
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    client.ReceiveTimeout = TimeoutMs;
                    client.SendTimeout = TimeoutMs;
                    NetworkStream stream = client.GetStream();
                    HttpRequest request = ReadRequest(stream);
                    // A null request means the head, length or body was malformed, over a limit or
                    // cut off; the handler is not called then.
                    HttpResponse response = request == null ? BadRequest() : handler(request);
                    WriteResponse(stream, response);
                }
                catch (Exception ex)
                {
                    // Covers timeouts, resets and handler exceptions; in these cases the
                    // connection closes without any response written.
                    AgentLog.Write("HTTP error: " + ex.Message);
                }
            }
        }

        private static HttpResponse BadRequest()
        {
            HttpResponse response = new HttpResponse();
            response.Status = 400;
            response.Body = "{\"error\":\"Bad request\"}";
            response.Headers["Content-Type"] = "application/json";
            return response;
        }

        private static HttpRequest ReadRequest(Stream stream)
        {
            // Read until the end of the header block, then read exactly
            // Content-Length bytes of body. Anything longer than the limits
            // defined above is rejected.
            byte[] buffer = new byte[MaxHeaderBytes + MaxBodyBytes + 4];
            // Header reads never go past MaxHeaderBytes, so bodyOffset is at most 16384 and needed
            // at most 16384 + 65536, which fits the buffer.
            int filled = 0;
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                if (filled >= MaxHeaderBytes) return null;
                int read = stream.Read(buffer, filled, MaxHeaderBytes - filled);
                if (read <= 0) return null;
                filled += read;
                // Rescans from the start after each read, so a CR LF CR LF split across two reads
                // is still found.
                headerEnd = IndexOfHeaderEnd(buffer, filled);
            }

            // ASCII decoding turns any non-ASCII header byte into '?'.
            string head = Encoding.ASCII.GetString(buffer, 0, headerEnd);
            HttpRequest request = ParseHead(head);
            if (request == null) return null;

            int length = ParseContentLength(request);
            // Example: an empty value gives 0 and no body; "-5" or "abc" gives a negative length
            // and is rejected, as is 70000 for exceeding 65536.
            if (length < 0 || length > MaxBodyBytes) return null;

            // bodyOffset is the body start; any body bytes that arrived in
            // the same TCP segment as the headers are already in the buffer.
            int bodyOffset = headerEnd + 4;
            // Example: headerEnd 100 and Content-Length 20 give bodyOffset 104 and needed 124; if
            // 110 bytes are already filled, only 14 more are read, and bytes beyond needed that
            // arrived early are ignored.
            int needed = bodyOffset + length;
            while (filled < needed)
            {
                int read = stream.Read(buffer, filled, needed - filled);
                if (read <= 0) return null;
                filled += read;
            }

            // Only the body is decoded as UTF-8; the head was ASCII.
            request.Body = Encoding.UTF8.GetString(buffer, bodyOffset, length);
            return request;
        }

        private static int IndexOfHeaderEnd(byte[] buffer, int length)
        {
            // Returns the index of the first CR LF CR LF, which equals the header length without
            // the blank line, or -1 if none is present yet.
            for (int i = 0; i + 3 < length; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        private static HttpRequest ParseHead(string head)
        {
            string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // lines[0] is the request line, e.g. "POST /sign?x=1 HTTP/1.1"; fewer than three
            // space-separated parts is rejected, and the version part is not checked.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3) return null;

            HttpRequest request = new HttpRequest();
            request.Method = requestLine[0].ToUpperInvariant();
            // Drop any query string.
            int query = requestLine[1].IndexOf('?');
            // "/sign?x=1" becomes "/sign"; the query string is not stored anywhere.
            request.Path = query < 0 ? requestLine[1] : requestLine[1].Substring(0, query);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines without a colon, or starting with one, are skipped; a repeated header name
                // keeps only its last value, with name and value trimmed.
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            return request;
        }

        private static int ParseContentLength(HttpRequest request)
        {
            string value = request.Header("Content-Length");
            // An empty Content-Length value counts as a zero-length body.
            if (value.Length == 0) return 0;
            int length;
            return int.TryParse(value, out length) ? length : -1;
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            byte[] body = Encoding.UTF8.GetBytes(response.Body ?? "");
            StringBuilder head = new StringBuilder();
            // Status line, e.g. "HTTP/1.1 403 Forbidden"; codes not listed in ReasonPhrase get
            // "Error".
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(ReasonPhrase(response.Status)).Append("\r\n");
            foreach (KeyValuePair<string, string> header in response.Headers)
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            // Length is the UTF-8 byte count, not the string length, and is written after the
            // handler's headers.
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // The blank line ends the head; the connection is closed after every response, so
            // clients cannot reuse it.
            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string ReasonPhrase(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                default: return "Error";
            }
        }
    }
}
