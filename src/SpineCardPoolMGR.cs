/*
 * Receives SpineCardEvent notifications and routes each one to the SpineCardActor at the event's
 * index in spineCardActors. Subscription follows the controller's RegisterEvent and
 * UnregisterEvent hooks, and InitializeUI prepares every actor. Hole events play only when their
 * Target equals this controller's target string. Destory events play either a buff finish
 * animation or a destroy animation.
 */
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using Utility;
using Utility.Event;
using Utility.Singleton;

/// <summary>
/// 棋盘spine生成处
/// </summary>
public class SpineCardPoolMGR : BaseUIController,IEventListener<SpineCardEvent>
{
    public List<SpineCardActor> spineCardActors = new List<SpineCardActor>();
    /// <summary>
    /// Compared with SpineCardEvent.Target; with this empty default, Hole events sent with a null
    /// target are ignored.
    /// </summary>
    public string target = "";
    
    protected override void InitializeUI()
    {
        base.InitializeUI();
        foreach (var spineCardActor in spineCardActors)
        {
            spineCardActor.InitializeUI();
        }
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<SpineCardEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<SpineCardEvent>(this);
    }

    private bool TryGetActor(int index, out SpineCardActor actor)
    {
        // Negative or out-of-range indices and null list entries all return false, so the event is
        // dropped.
        actor = index >= 0 && index < spineCardActors.Count ? spineCardActors[index] : null;
        return actor != null;
    }

    public void OnEventTrigger(SpineCardEvent events)
    {
        if (!TryGetActor(events.Index, out var actor)) return;
    
        switch (events.Type)
        {
            case SpineCardEventType.Hole:
                if (events.Target == target) actor.DoHole();
                break;
            
            case SpineCardEventType.Destory:
                // When a card info is supplied, it takes priority over the event's attributesType.
                if (events.CardInfo != null)
                    Debuff(events.CardInfo, actor);
                else
                    actor.DoDestory(events.attributesType);
                break;
        }
    }

    private void Debuff(CardInfo cardInfo, SpineCardActor actor)
    {
        // The buff finish animation plays only when the release buff ID is nonzero, GameData knows
        // that buff, the buff has a skeleton asset and BuffTable reports 902 for it. Otherwise the
        // card's own AttributesType picks the destroy animation.
        if (cardInfo.ReleaseBuffID != 0 && 
            Singleton<GameData>.Inst.BuffInfo.TryGetValue(cardInfo.ReleaseBuffID, out var buffInfo) &&
            buffInfo.SkeletonDataAsset != null && 
            Singleton<BuffTable>.Inst.FindAttributes(cardInfo.ReleaseBuffID) == 902)
        {
            actor.DoDebuffFinish(buffInfo.SkeletonDataAsset, "board_obstacle_top_finish");
        }
        else
        {
            actor.DoDestory(cardInfo.AttributesType);
        }
    }
}
