/*
 * Parses a raw HTTP request string in a single pass with a character-level state machine: method,
 * URL with query arguments, version, headers, then an optional body sized by Content-Length. Each
 * state appends characters to the field it is filling until a delimiter moves it to the next
 * state. A '\r' is skipped and a '\n' ends a line. Any exception stops parsing quietly and leaves
 * the fields filled so far.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace WPTcpConnections.Http.Messages
{
    /// <summary>
    /// For example, "GET /a%20b?x=1&amp;y=2 HTTP/1.1\r\nHost: h\r\n\r\n" gives Method "GET", URL
    /// "/a b", Args {x: "1", y: "2"}, HttpVer "HTTP/1.1" and Headers {Host: "h"}, and it ends in
    /// the OK state with no body.
    /// </summary>
    public class HttpRequestBase
    {
        /// <summary>
        /// Sets the state of the parser.
        /// </summary>
        /// <value>
        /// The state of the parser.
        /// </value>
        private RequestParserState ParserState { get; set; }

        /// <summary>
        /// Method (GET,POST..)
        /// </summary>
        /// <value>
        /// The method.
        /// </value>
        public String Method = "";

        /// <summary>
        /// HTTP Version
        /// </summary>
        /// <value>
        /// The HTTP ver.
        /// </value>
        public String HttpVer = "";

        /// <summary>
        /// Requested resource location (ex. /index.php/news?type=all)
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        public String URL = "";

        /// <summary>
        /// Guess.. URL parameters ( ? ) :)
        /// </summary>
        /// <value>
        /// The arguments.
        /// </value>
        public Dictionary<String, String> Args = new Dictionary<string, string>();

        /// <summary>
        /// HTTP Headers.
        /// </summary>
        /// <value>
        /// The headers.
        /// </value>
        public Dictionary<String, String> Headers = new Dictionary<String, String>();

        /// <summary>
        /// Only for Post (HTTP Body)
        /// </summary>
        /// <value>
        /// The body.
        /// </value>
        public byte[] BodyData;

        /// <summary>
        /// Length of HTTP Body
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        private int BodySize = 0;

        /// <summary>
        /// Host for this Request
        /// </summary>
        public String Host = null;

        public HttpRequestBase(String request)
        {
            // ci is the read position; ValName and Val collect the current name and value; pBody
            // counts the body bytes already copied.
            int ci = 0;
            String Val = "";
            String ValName = "";
            int pBody = 0;
            int len = request.Length;
            // Every exception inside the loop is swallowed by the empty catch, so a malformed
            // request yields a partly filled object rather than an error.
            try
            {
                while (ci < len)
                {
                    switch (ParserState)
                    {
                        case RequestParserState.METHOD:
                            // Everything before the first space becomes the method.
                            if (request[ci] == ' ')
                            {
                                ci++;
                                ParserState = RequestParserState.URL;
                            }
                            else
                                Method += request[ci++];
                            break;

                        case RequestParserState.URL:
                            // A '?' starts the query; the path collected so far stays raw until
                            // the space that ends the URL.
                            if (request[ci] == '?')
                            {
                                ci++;
                                ValName = "";
                                Args = new Dictionary<String, String>();
                                ParserState = RequestParserState.URLPARM;
                            }
                            else
                                if (request[ci] == ' ')
                                {
                                    ci++;
                                    // Percent-decoding happens only when the URL ends, and
                                    // UrlDecode also turns '+' into a space. A request that stops
                                    // before that space keeps its URL encoded.
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RequestParserState.VERSION;
                                }
                                else
                                    URL += request[ci++];
                            break;

                        case RequestParserState.URLPARM:
                            // Inside a name, '=' starts its value. A name that reaches the ending
                            // space without an '=' is dropped and never stored in Args.
                            if (request[ci] == '=')
                            {
                                ci++;
                                Val = "";
                                ParserState = RequestParserState.URLVALUE;
                            }
                            else
                                if (request[ci] == ' ')
                                {
                                    ci++;
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RequestParserState.VERSION;
                                }
                                else
                                    ValName += request[ci++];
                            break;

                        case RequestParserState.URLVALUE:
                            // Both '&' and the ending space store the decoded pair. The indexer is
                            // used, so a repeated name such as "?x=1&x=2" keeps the last value,
                            // "2", instead of throwing.
                            if (request[ci] == '&')
                            {
                                ci++;
                                ValName = HttpUtility.UrlDecode(ValName);
                                Val = HttpUtility.UrlDecode(Val);
                                Args[ValName] = Val;
                                ValName = "";
                                ParserState = RequestParserState.URLPARM;
                            }
                            else
                                if (request[ci] == ' ')
                                {
                                    ci++;
                                    ValName = HttpUtility.UrlDecode(ValName);
                                    Val = HttpUtility.UrlDecode(Val);
                                    Args[ValName] = Val;
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RequestParserState.VERSION;
                                }
                                else
                                    Val += request[ci++];
                            break;

                        case RequestParserState.VERSION:
                            // The version runs to the end of the line, and the skipped '\r' keeps
                            // it out of HttpVer.
                            if (request[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            if (request[ci] == '\n')
                            {
                                ci++;
                                ValName = "";
                                Headers = new Dictionary<String, String>();
                                ParserState = RequestParserState.HEADERKEY;
                            }
                            else
                                HttpVer += request[ci++];
                            break;

                        case RequestParserState.HEADERKEY:
                            // A '\r' or ':' is skipped and the first space switches to the value,
                            // so "Host: h" yields the key "Host".
                            if (request[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            // An empty line ends the headers. The Content-Length lookup is exact
                            // and case-sensitive; without that key, parsing finishes in OK and
                            // BodyData stays null.
                            if (request[ci] == '\n')
                            {
                                ci++;
                                if (Headers.ContainsKey("Content-Length"))
                                {
                                    // A non-numeric length throws here and the catch ends parsing.
                                    // The array is cut to the characters actually present: with
                                    // Content-Length 10 and 4 characters left, it is 4 bytes long.
                                    BodySize = Convert.ToInt32(Headers["Content-Length"]);
                                    BodyData = new byte[Math.Min(BodySize, len - ci)];
                                    ParserState = RequestParserState.BODY;
                                }
                                else
                                    ParserState = RequestParserState.OK;
                                continue;
                            }
                            if (request[ci] == ':')
                            {
                                ci++;
                                continue;
                            }
                            if (request[ci] == ' ')
                            {
                                ci++;
                                Val = "";
                                ParserState = RequestParserState.HEADERVALUE;
                            }
                            else
                                ValName += request[ci++];
                            break;

                        case RequestParserState.HEADERVALUE:
                            if (request[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            // Spaces inside a value are kept. Headers.Add throws on a repeated
                            // name, so the catch stops parsing there, leaving later headers and
                            // the body unread.
                            if (request[ci] == '\n')
                            {
                                ci++;
                                Headers.Add(ValName, Val);
                                ValName = "";
                                ParserState = RequestParserState.HEADERKEY;
                            }
                            else
                                Val += request[ci++];
                            break;

                        case RequestParserState.BODY:
                            // Each char of the body is one byte (the server decodes a request as
                            // Latin-1).
                            Array.Copy(Array.ConvertAll(request.ToCharArray(), c => (byte)c), ci, BodyData, pBody, len - ci);
                            // The whole remainder is copied in one step, and the loop then ends.
                            // In the example with Content-Length 10 and 4 characters left, pBody
                            // becomes 4, which is below BodySize, so the state stays BODY rather
                            // than OK.
                            pBody += len - ci;
                            ci = len;
                            if (BodySize <= pBody)
                                ParserState = RequestParserState.OK;
                            break;
                    }
                }
            }
            catch
            { }
        }
    }
}
