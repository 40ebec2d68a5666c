// Stand-in of Unity's HorizontalLayoutGroup (UI): a row; see HorizontalOrVerticalLayoutGroup.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }

        protected override bool isVertical => false;
    }
}
