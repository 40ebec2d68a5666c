// Stand-in of Unity's VerticalLayoutGroup (UI): a column; see HorizontalOrVerticalLayoutGroup.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }

        protected override bool isVertical => true;
    }
}
