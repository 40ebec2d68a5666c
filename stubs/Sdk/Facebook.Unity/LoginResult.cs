// Stand-in of the Facebook SDK's login result.
namespace Facebook.Unity
{
    internal class LoginResult : ILoginResult
    {
        public string Error { get; set; }
        public bool Cancelled { get; set; }
        public AccessToken AccessToken { get; set; }
        public AuthenticationToken AuthenticationToken { get; set; }
    }
}
