// Stand-in of the Facebook SDK's FacebookDelegate.
namespace Facebook.Unity
{
    public delegate void FacebookDelegate<T>(T result);
}
