// Stand-in of EasingCore's Easing: maps t in [0, 1] through an easing curve.
namespace EasingCore
{
    public static class Easing
    {
        public static EasingFunction Get(Ease type)
        {
            switch (type)
            {
                case Ease.InQuad: return t => t * t;
                case Ease.OutQuad: return t => t * (2f - t);
                case Ease.InOutQuad: return t => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case Ease.InCubic: return t => t * t * t;
                case Ease.OutCubic: return t => 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic: return t => t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
                default: return t => t;
            }
        }
    }
}
