// Stand-in of the Facebook SDK's ILoginResult.
namespace Facebook.Unity
{
    public interface ILoginResult
    {
        string Error { get; }
        bool Cancelled { get; }
        AccessToken AccessToken { get; }
        AuthenticationToken AuthenticationToken { get; }
    }
}
