/*
 * Event payload that tells the board spine pool which slot to animate; Trigger fills one shared
 * static instance and sends it through EventMGR.
 */
using System;
using Utility;
using Utility.Event;

public struct SpineCardEvent
{
    public SpineCardEventType Type;
    public int Index;
    public int attributesType;
    public string Target;
    public CardInfo CardInfo;

    static SpineCardEvent s_event;

    public static void Trigger(SpineCardEventType type, int index = default, int attributesType = default,string target = null,CardInfo cardInfo = default)
    {
        s_event.Type = type;
        s_event.Index = index;
        s_event.attributesType = attributesType;
        s_event.Target = target;
        s_event.CardInfo = cardInfo;
        EventMGR.SendNotify(s_event);
    }
}
