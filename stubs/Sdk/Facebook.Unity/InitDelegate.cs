// Stand-in of the Facebook SDK's InitDelegate.
namespace Facebook.Unity
{
    public delegate void InitDelegate();
}
