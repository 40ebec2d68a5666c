/*
 * Holds one entry of an appearance list; Id 0 (DefaultId) marks the default or unequipped choice
 * that each list puts first.
 */
namespace Utility
{
    public class AppearanceItemData
    {
        public const int DefaultId = 0;

        public int Id;
        public string Name;
        public bool Owned;
        public string ObtainText;
        public string PreviewAnimation;
        public string PreviewLoopAnimation;

        public bool IsDefault => Id == DefaultId;
    }
}
