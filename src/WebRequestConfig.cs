using System.ComponentModel;
using Utility.Extensions;
using Utility.Tool;

public class WebRequestConfig : JsonSerializationOption, IWebRequestOption
{
    private string apiHost;
    private BasePath apiType = BasePath.api2;
    private string apiPath;
    private string token;
    private string contentType = "application/json";
    /// <summary>
    /// The trailing space matters: Authorization is built as Xtoken + Token, so the token follows
    /// "Bearer " directly.
    /// </summary>
    private string xtoken = "Bearer ";
    private int timeout = 20;
    private string language = "zh-TW";

    public string Http => "http://";

    public string Https => "https://";

    public string URL
    {
        get { return Https + APIHostName + APIBasePath + APIPathName; }
    }

    public string APIHostName
    {
        get { return apiHost; }
        set { apiHost = value; }
    }

    public BasePath APIType
    {
        get { return apiType; }
        set { apiType = value; }
    }
    
    /// <summary>
    /// This has no setter; it follows APIType, whose members carry "/api2" and "/api" as
    /// Description attributes.
    /// </summary>
    public string APIBasePath
    {
        get { return apiType.GetDescription(); }
    }

    public string APIPathName
    {
        get { return apiPath; }
        set { apiPath = value; }
    }

    public enum BasePath
    {
        [Description("/api2")] api2,
        [Description("/api")] api
    }

    public string ContentType
    {
        get { return contentType; }
        set { contentType = value; }
    }

    public string Xtoken
    {
        get { return xtoken; }
        set { xtoken = value; }
    }

    public string Token
    {
        get { return token; }
        set { token = value; }
    }

    public int Timeout
    {
        get { return timeout; }
        set { timeout = value; }
    }

    public string Language
    {
        get { return language; }
        set { language = value; }
    }
}
