// Stand-in of Sign in with Apple's IPayloadDeserializer (nothing native to decode here).
namespace AppleAuth.Interfaces
{
    public interface IPayloadDeserializer
    {
    }
}
