// Stand-in of the Facebook SDK's FacebookSettings: the client token of the local app.
namespace Facebook.Unity.Settings
{
    public class FacebookSettings
    {
        public static string ClientToken => "local";
    }
}
