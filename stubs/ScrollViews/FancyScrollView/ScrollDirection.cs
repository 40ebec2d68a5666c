// Stand-in of FancyScrollView's ScrollDirection: the axis a Scroller is dragged along.
namespace FancyScrollView
{
    public enum ScrollDirection
    {
        Vertical,
        Horizontal,
    }
}
