/// <summary>
/// Contract for setting an API host name and a platform token.
/// </summary>
public interface IConfigSetting
{
    void SetAPIHostName(string host);
    void SetPlatformToken(string token);
}
