/*
 * Plays one-shot Spine animations on three SkeletonGraphic components of one board slot and hides
 * each graphic when its animation completes. DoHole, DoDestory and DoDebuffFinish choose the
 * graphic, asset and animation name, then all go through PlayOnce.
 */
using Utility;
using Spine.Unity;
using UnityEngine;
using Utility.Singleton;

public class SpineCardActor : MonoBehaviour
{
    public SkeletonGraphic spineHole,spineDestory,spineDebuff;
    [SerializeField] private CanvasGroup _canvasGroup;

    public void InitializeUI()
    {
        spineHole.Initialize(false);
    }
    public void DoHole()
    {
        spineHole.timeScale = 1.5f;
        PlayOnce(spineHole,null,"black_hole");
    }

    public void DoDestory(int attributesType)
    {
        var animationName = "destroy";
        var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);
        var currSpine = skinInfo?.SpineAreaDestory;
        // A null skin info or a missing destroy asset means nothing plays, not even the default
        // "destroy" animation.
        if (currSpine == null) return;

        // Example: attributesType 2 plays "def_destroy"; any value outside 0–3, such as 5, keeps
        // "destroy".
        animationName = attributesType switch
        {
            0 => "atk_destroy",
            1 => "def_destroy",
            2 => "def_destroy",
            3 => "def_destroy",
            _ => animationName
        };

        PlayOnce(spineDestory,currSpine, animationName);
    }
    
    public void DoDebuffFinish(SkeletonDataAsset dataAsset,string animationName)
    {
        PlayOnce(spineDebuff,dataAsset, animationName);
    }
    
    private static void PlayOnce(SkeletonGraphic graphic, SkeletonDataAsset dataAsset, string animationName)
    {
        // The skeleton is rebuilt only for a different non-null asset; DoHole passes null and
        // keeps its current skeleton.
        if (dataAsset != null && graphic.skeletonDataAsset != dataAsset)
        {
            graphic.skeletonDataAsset = dataAsset;
            graphic.Initialize(true);
        }

        graphic.gameObject.SetActive(true);

        graphic.AnimationState.SetAnimation(0, animationName, false).Complete += (track)  =>
        {
            graphic.gameObject.SetActive(false);
        };

        // Applies the first frame now, so the newly activated graphic does not wait a frame to
        // show the new pose.
        graphic.Update(0);
        graphic.LateUpdate();
    }
}
