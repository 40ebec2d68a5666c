// Stand-in of FancyScrollView's MovementType: how the Scroller treats the ends of the list.
namespace FancyScrollView
{
    public enum MovementType
    {
        Unrestricted,
        Elastic,
        Clamped,
    }
}
