/// <summary>
/// Read-only settings for web requests: schemes, host, paths, content type, tokens and timeout.
/// </summary>
public interface IWebRequestOption
{
    string Http { get; }
    string Https { get; }
    string APIHostName { get; }
    string APIBasePath { get; }
    string APIPathName { get; }
    string ContentType { get; }
    string Xtoken { get; }
    string Token { get; }
    int Timeout { get; }
}
