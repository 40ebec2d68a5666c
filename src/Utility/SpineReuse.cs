using Spine.Unity;

namespace Utility
{
    /// <summary>
    /// Reuses a built SkeletonGraphic instead of a full Initialize: when it already holds the
    /// same data, its tracks are cleared and the skeleton goes back to the setup pose.
    /// </summary>
    public static class SpineReuse
    {
        /// <summary>True when the graphic already runs dataAsset and was reset for reuse; false when the caller must assign and Initialize.</summary>
        public static bool TryReuse(SkeletonGraphic graphic, SkeletonDataAsset dataAsset)
        {
            if (graphic == null || dataAsset == null || !graphic.IsValid || graphic.skeletonDataAsset != dataAsset)
                return false;
            return ResetPose(graphic, false);
        }

        /// <summary>
        /// Clears the tracks and puts the skeleton in its setup pose. applyNow also updates the
        /// bones at once; otherwise the next update applies them. False when the graphic has no
        /// built skeleton (the caller then initializes it).
        /// </summary>
        public static bool ResetPose(SkeletonGraphic graphic, bool applyNow)
        {
            // IsValid first: reading Skeleton would build one.
            if (graphic == null || !graphic.IsValid)
                return false;
            graphic.AnimationState.ClearTracks();
            graphic.Skeleton.SetToSetupPose();
            if (applyNow)
                RequestApplyBeforeMesh(graphic);
            return true;
        }

        /// <summary>Brings the bones up to a pose set outside the animation update, before the graphic is drawn.</summary>
        public static void RequestApplyBeforeMesh(SkeletonGraphic graphic)
        {
            if (graphic == null || !graphic.IsValid)
                return;
            graphic.Skeleton.UpdateWorldTransform();
        }
    }
}
