namespace WPTcpConnections.Http.Messages
{
    /// <summary>
    /// The states of HttpRequestBase's parser: the parts of the request line, the headers, the body,
    /// and OK once the request is read.
    /// </summary>
    enum RequestParserState { METHOD, URL, URLPARM, URLVALUE, VERSION, HEADERKEY, HEADERVALUE, BODY, OK, HOST };
}
