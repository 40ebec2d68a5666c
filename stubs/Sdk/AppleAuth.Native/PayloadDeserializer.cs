// Stand-in of Sign in with Apple's PayloadDeserializer.
using AppleAuth.Interfaces;

namespace AppleAuth.Native
{
    public class PayloadDeserializer : IPayloadDeserializer
    {
    }
}
