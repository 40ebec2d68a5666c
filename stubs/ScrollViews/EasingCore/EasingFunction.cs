// Stand-in of EasingCore's EasingFunction.
namespace EasingCore
{
    public delegate float EasingFunction(float t);
}
