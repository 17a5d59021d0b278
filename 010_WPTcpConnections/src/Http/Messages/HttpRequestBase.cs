using System;
using System.Collections.Generic;
using System.Web;

namespace WPTcpConnections.Http.Messages
{
    /// <summary>
    /// Parses the text of a request with a one-pass state machine: request line, then headers, then
    /// an optional body. Parsing starts in the METHOD state.
    /// </summary>
    public class HttpRequestBase
    {
        /// <summary>
        /// Sets the state of the parser.
        /// </summary>
        /// <value>
        /// The state of the parser.
        /// </value>
        private RState ParserState { get; set; }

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

        /// <summary>
        /// Any exception stops parsing quietly and keeps the fields filled so far, so a bad request
        /// gives a partly filled object, not an error.
        /// </summary>
        public HttpRequestBase(String request)
        {
            String sTmpParam = request;
            int ci = 0;
            String Val = "";
            String ValName = "";
            int pBody = 0;
            int len = request.Length;
            try
            {
                while (ci < len)
                {
                    switch (ParserState)
                    {
                        case RState.METHOD:
                            if (sTmpParam[ci] == ' ')
                            {
                                ci++;
                                ParserState = RState.URL;
                            }
                            else
                                Method += sTmpParam[ci++];
                            break;

                        case RState.URL:
                            if (sTmpParam[ci] == '?')
                            {
                                ci++;
                                ValName = "";
                                Args = new Dictionary<String, String>();
                                ParserState = RState.URLPARM;
                            }
                            else
                                if (sTmpParam[ci] == ' ')
                                {
                                    ci++;
                                    // Decoded only when the space ends the path; a query string is
                                    // split out before decoding, so an encoded '?' in the path
                                    // stays part of the path.
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RState.VERSION;
                                }
                                else
                                    URL += sTmpParam[ci++];
                            break;

                        // A parameter name with no '=' before the space is thrown away and not
                        // added to Args.
                        case RState.URLPARM:
                            if (sTmpParam[ci] == '=')
                            {
                                ci++;
                                Val = "";
                                ParserState = RState.URLVALUE;
                            }
                            else
                                if (sTmpParam[ci] == ' ')
                                {
                                    ci++;
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RState.VERSION;
                                }
                                else
                                    ValName += sTmpParam[ci++];
                            break;

                        case RState.URLVALUE:
                            if (sTmpParam[ci] == '&')
                            {
                                ci++;
                                ValName = HttpUtility.UrlDecode(ValName);
                                Val = HttpUtility.UrlDecode(Val);
                                // Indexer assignment: a repeated parameter keeps the last value.
                                // Example: "?a=1&a=2" gives a = "2".
                                Args[ValName] = Val;
                                ValName = "";
                                ParserState = RState.URLPARM;
                            }
                            else
                                if (sTmpParam[ci] == ' ')
                                {
                                    ci++;
                                    ValName = HttpUtility.UrlDecode(ValName);
                                    Val = HttpUtility.UrlDecode(Val);
                                    Args[ValName] = Val;
                                    URL = HttpUtility.UrlDecode(URL);
                                    ParserState = RState.VERSION;
                                }
                                else
                                    Val += sTmpParam[ci++];
                            break;

                        // CR is skipped, so lines may end in CRLF or just LF.
                        case RState.VERSION:
                            if (sTmpParam[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            if (sTmpParam[ci] == '\n')
                            {
                                ci++;
                                ValName = "";
                                Headers = new Dictionary<String, String>();
                                ParserState = RState.HEADERKEY;
                            }
                            else
                                HttpVer += sTmpParam[ci++];
                            break;

                        case RState.HEADERKEY:
                            if (sTmpParam[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            // A blank line ends the headers. Content-Length is then read, and a
                            // non-numeric value throws and stops parsing.
                            if (sTmpParam[ci] == '\n')
                            {
                                ci++;
                                if (Headers.ContainsKey("Content-Length"))
                                {
                                    BodySize = Convert.ToInt32(Headers["Content-Length"]);
                                    // The buffer is capped at the characters left, so a short read
                                    // never overflows. Example: Content-Length 500 with 120
                                    // characters left gives a 120-slot buffer.
                                    BodyData = new byte[Math.Min(BodySize, len - ci)];
                                    ParserState = RState.BODY;
                                }
                                else
                                    ParserState = RState.OK;
                                continue;
                            }
                            // Every colon in the name part is dropped, and the name ends at the
                            // first space.
                            if (sTmpParam[ci] == ':')
                            {
                                ci++;
                                continue;
                            }
                            if (sTmpParam[ci] == ' ')
                            {
                                ci++;
                                Val = "";
                                ParserState = RState.HEADERVALUE;
                            }
                            else
                                ValName += sTmpParam[ci++];
                            break;

                        case RState.HEADERVALUE:
                            if (sTmpParam[ci] == '\r')
                            {
                                ci++;
                                continue;
                            }
                            if (sTmpParam[ci] == '\n')
                            {
                                ci++;
                                // Add throws on a repeated header name, which stops parsing at
                                // that point.
                                Headers.Add(ValName, Val);
                                ValName = "";
                                ParserState = RState.HEADERKEY;
                            }
                            else
                                Val += sTmpParam[ci++];
                            break;

                        case RState.BODY:
                            // Each char of the body is one byte (the server decodes a request as
                            // Latin-1).
                            Array.Copy(Array.ConvertAll(request.ToCharArray(), c => (byte)c), ci, BodyData, pBody, len - ci);
                            pBody += len - ci;
                            ci = len;
                            // When fewer bytes have come than Content-Length says, the state stays
                            // BODY, but the loop ends anyway since all input is used.
                            if (BodySize <= pBody)
                                ParserState = RState.OK;
                            break;
                    }
                }
            }
            catch
            { }
        }
    }
}
