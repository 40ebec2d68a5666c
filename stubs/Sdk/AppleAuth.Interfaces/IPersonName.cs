// Stand-in of Sign in with Apple's IPersonName.
namespace AppleAuth.Interfaces
{
    public interface IPersonName
    {
        string GivenName { get; }
        string FamilyName { get; }
    }
}
