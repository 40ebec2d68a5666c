// Stand-in of LoopScrollRect's LoopVerticalScrollRect: a LoopScrollRect along the vertical axis.
namespace UnityEngine.UI
{
    public class LoopVerticalScrollRect : LoopScrollRect
    {
        protected LoopVerticalScrollRect()
        {
            vertical = true;
            horizontal = false;
        }
    }
}
