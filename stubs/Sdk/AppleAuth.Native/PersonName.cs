// Stand-in of Sign in with Apple's native person name.
using AppleAuth.Interfaces;

namespace AppleAuth.Native
{
    internal class PersonName : IPersonName
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }
}
