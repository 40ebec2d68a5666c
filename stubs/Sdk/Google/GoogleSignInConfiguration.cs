// Stand-in of Google Sign-In's GoogleSignInConfiguration: the options the code sets.
namespace Google
{
    public class GoogleSignInConfiguration
    {
        public string WebClientId;
        public bool UseGameSignIn;
        public bool RequestIdToken;
        public bool RequestEmail;
        public bool RequestProfile;
        public bool RequestAuthCode;
    }
}
