// Stand-in of the Facebook SDK's AuthenticationToken (Limited Login); never issued here.
namespace Facebook.Unity
{
    public class AuthenticationToken
    {
        public string TokenString { get; }

        public AuthenticationToken(string tokenString)
        {
            TokenString = tokenString;
        }
    }
}
